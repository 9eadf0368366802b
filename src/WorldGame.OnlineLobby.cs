/*
 * Draws the online screen with IMGUI and starts the join flow. DrawV1OnlineLobby lays out a
 * 1600×900 reference area centred in the window, chooses the waiting room or the connection form
 * from OnlineManager state, then paints overlays in a fixed order. PerformStartJoinRoomFlow sets
 * the connecting flags and bumps onlineUiOperationId, so a result from an older attempt can be
 * recognised and dropped. EnsureOdaStyles builds the oda* styles once from the v1* styles, so
 * later changes to the v1* styles are not picked up.
 */
using System;
using System.Collections;
using UnityEngine;
using BraleMex.Online;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// The online screen: the connection form, or the waiting room once a room is joined,
        /// then the overlays in front of it. The page keeps still while an overlay is open.
        /// </summary>
        private void DrawV1OnlineLobby(float w, float h)
        {
            // Runs before any drawing, since the views and overlays below read the oda* styles.
            EnsureOdaStyles();
            if (V1Theme.MenuBackground != null)
            {
                // ScaleAndCrop fills the whole window while keeping the image's aspect, cropping
                // whichever axis overflows.
                GUI.DrawTexture(new Rect(0, 0, w, h), V1Theme.MenuBackground, ScaleMode.ScaleAndCrop, false);
            }
            else
            {
                Fill(new Rect(0, 0, w, h), V1Theme.DeepBg);
            }
            // Offsets that centre the 1600×900 layout; a smaller window makes them negative, e.g.
            // 1280×720 gives refX -160 and refY -90.
            float refX = (w - 1600f) * 0.5f;
            float refY = (h - 900f) * 0.5f;

            // GUI.enabled is saved, turned off for the page while a modal is open, then restored,
            // so the overlays drawn afterwards stay clickable.
            bool oldEnabled = GUI.enabled;
            GUI.enabled = oldEnabled && !IsOnlineModalOpen;
            OnlineManager om = OnlineManager.Instance;
            // The waiting room needs a manager, a live connection and a current lobby; any one
            // missing shows the connection form.
            if (om != null && om.IsConnected && om.CurrentLobby != null) DrawWaitingRoomView(refX, refY);
            else DrawConnectionFormView(refX, refY);
            GUI.enabled = oldEnabled;

            // IMGUI paints later calls on top, so when several overlays are open at once, each one
            // covers those drawn before it.
            if (isOnlineConnecting) DrawConnectingOverlay(w, h, refX, refY);
            if (showLeaveConfirmModal) DrawLeaveConfirmationModal(w, h, refX, refY);
            if (showAdvancedOptionsModal) DrawAdvancedOptionsModal(w, h, refX, refY);
            if (!string.IsNullOrEmpty(onlineErrorMessage)) DrawErrorModal(w, h, refX, refY);
            // This general modal uses a fixed 800×650 box centred on the whole window, not on the
            // reference area.
            if (modal != "") DrawModal(new Rect((w - 800) / 2, (h - 650) / 2, 800, 650), w, h);
        }

        /// <summary>
        /// The join counterpart of PerformStartCreateRoomFlow: a LAN code is "host:port", an
        /// internet code is the 6-character relay code.
        /// </summary>
        private void PerformStartJoinRoomFlow()
        {
            // A second press while an attempt is under way does nothing.
            if (isOnlineConnecting) return;
            onlineErrorMessage = "";
            // Records StartJoinRoomFlow as the action a retry from the error modal runs.
            onlineLastRetryAction = StartJoinRoomFlow;
            isOnlineConnecting = true;
            onlineConnectingMessage = "Odaya bağlanılıyor…";
            screenState = ScreenState.OnlineLobby;
            // Each attempt takes a new id; a result whose id no longer matches belongs to a
            // superseded attempt and is ignored.
            int opId = ++onlineUiOperationId;
            InitOnlineManager();
            if (useLocalNetworkMode)
            {
                // The typed code is stripped of invisible characters; LAN mode also passes the
                // typed host address and port.
                bool ok = OnlineManager.Instance.StartJoining(OnlineManager.CleanInvisibleCharacters(onlineRoomCodeInput), onlinePlayerName, null, onlineHostIp, onlineHostPort);
                // Stops this stale outcome from overwriting the state of a newer attempt that
                // began meanwhile.
                if (opId != onlineUiOperationId) return;
                // On success the connecting overlay stays until the first lobby update or an error.
                if (!ok)
                {
                    // On failure the overlay closes, the manager's ServicesStatus text becomes the
                    // error, and a retry is offered.
                    isOnlineConnecting = false;
                    onlineErrorMessage = OnlineManager.Instance.ServicesStatus;
                    onlineErrorCanRetry = true;
                }
            }
            else
            {
                // The op id travels with the async join, so its later result can be matched
                // against the current attempt.
                StartJoinRoomInternetAsync(opId, OnlineManager.SanitizeRelayRoomCode(onlineRoomCodeInput));
            }
        }

        /// <summary>
        /// -qaOnlineWorkflow. Start has waited for the update gate, so the guarded room and resume
        /// entries run at once.
        /// </summary>
        private IEnumerator RunOnlineQAWorkflow(string[] args)
        {
            // Waits for ExecuteOnlineQATest to finish, so a caller yielding on this coroutine
            // resumes only after the whole test.
            yield return StartCoroutine(ExecuteOnlineQATest());
        }

        /// <summary>
        /// Works on a copy so the shared v1* style stays unchanged; only the normal state's text
        /// colour is set, so hover and active states keep the source's colours.
        /// </summary>
        private static GUIStyle OdaStyle(GUIStyle source, int fontSize, TextAnchor alignment, Color color)
        {
            var style = new GUIStyle(source) { fontSize = fontSize, alignment = alignment };
            style.normal.textColor = color;
            return style;
        }

        /// <summary>
        /// Builds the online screens' styles once, from the V1 styles.
        /// </summary>
        private void EnsureOdaStyles()
        {
            // The flag is set first and never cleared, so the styles are built once per WorldGame
            // instance.
            if (odaStylesReady) return;
            odaStylesReady = true;
            TextAnchor left = TextAnchor.MiddleLeft, center = TextAnchor.MiddleCenter, right = TextAnchor.MiddleRight;
            Color coral = V1Theme.MenuExitText, green = new Color32(96, 196, 120, 255);

            odaBrand = OdaStyle(v1Small, 15, left, V1Theme.BrassLight);
            odaTitle = OdaStyle(v1Title, 48, left, V1Theme.TextPrimary);
            odaSubtitle = OdaStyle(v1Body, 19, left, V1Theme.TextSecondary);
            odaBackBtn = OdaStyle(v1BtnDark, 17, center, V1Theme.TextPrimary);
            // Panels are copied without changes, so each oda panel can be altered without touching
            // v1Panel.
            odaFormPanel = new GUIStyle(v1Panel);
            odaFieldLabel = OdaStyle(v1Small, 14, left, V1Theme.BrassLight);
            odaInputName = OdaStyle(v1InputBox, 22, left, V1Theme.TextPrimary);
            odaTabActive = OdaStyle(v1BtnGold, 18, center, V1Theme.DeepBg);
            odaTabInactive = OdaStyle(v1BtnDark, 18, center, V1Theme.TextSecondary);
            odaInfoTitle = OdaStyle(v1Body, 19, left, V1Theme.TextPrimary);
            odaInfoDesc = OdaStyle(v1Small, 15, left, V1Theme.TextSecondary);
            odaCodeLabel = OdaStyle(v1Small, 14, left, V1Theme.BrassLight);
            odaInputCode = OdaStyle(v1InputBox, 30, center, V1Theme.ActiveGold);
            odaPasteBtn = OdaStyle(v1BtnDark, 16, center, V1Theme.TextPrimary);
            odaTipText = OdaStyle(v1Small, 14, left, V1Theme.TextMuted);
            odaBtnActionCoral = OdaStyle(v1BtnCoral, 22, center, V1Theme.TextPrimary);
            odaBtnActionDisabled = OdaStyle(v1BtnDisabled, 22, center, V1Theme.TextMuted);
            odaFooterNote = OdaStyle(v1Small, 14, center, V1Theme.TextMuted);
            odaFormError = OdaStyle(v1Small, 15, left, coral);
            odaExpPanel = new GUIStyle(v1Panel);
            odaExpTitle = OdaStyle(v1Heading, 26, left, V1Theme.BrassLight);
            odaStepCircle = OdaStyle(v1Counter, 24, center, V1Theme.ActiveGold);
            odaStepTitle = OdaStyle(v1Heading, 21, left, V1Theme.TextPrimary);
            odaStepDesc = OdaStyle(v1Small, 15, left, V1Theme.TextSecondary);
            odaAdvLink = OdaStyle(v1MenuSubLink, 15, center, V1Theme.BrassLight);
            odaBottomSlogan = OdaStyle(v1MenuBottomSlogan, 12, center, V1Theme.MenuTextMuted);

            // Copies of the form's brand and title, so these must be built after odaBrand and
            // odaTitle.
            odaLobbyBrand = new GUIStyle(odaBrand);
            odaLobbyTitle = new GUIStyle(odaTitle);
            odaLeaveBtn = OdaStyle(v1BtnDark, 17, center, coral);
            odaCodePanel = new GUIStyle(v1Panel);
            odaCodeBig = OdaStyle(v1Title, 46, left, V1Theme.ActiveGold);
            odaCodeDesc = OdaStyle(v1Body, 18, left, V1Theme.TextPrimary);
            odaCodeSubline = OdaStyle(v1Small, 14, left, V1Theme.TextSecondary);
            odaCopyBtn = OdaStyle(v1BtnGold, 18, center, V1Theme.DeepBg);
            // Human slots use the red panel style and bot slots the blue one.
            odaHumanPanel = new GUIStyle(v1PanelRed);
            odaBotPanel = new GUIStyle(v1PanelBlue);
            odaTeamHeaderLeft = OdaStyle(v1Heading, 20, left, V1Theme.RedTeam);
            odaTeamHeaderRight = OdaStyle(v1Heading, 20, left, V1Theme.BlueTeam);
            odaCountText = OdaStyle(v1Small, 15, right, V1Theme.TextSecondary);
            odaSlotRow = new GUIStyle(v1Panel);
            odaSlotName = OdaStyle(v1Heading, 20, left, V1Theme.TextPrimary);
            odaSlotRole = OdaStyle(v1Small, 14, left, V1Theme.TextMuted);
            // The badges share one counter style and differ only in colour: green ready, coral not
            // ready, muted empty, gold reconnecting, blue bot.
            odaBadgeReady = OdaStyle(v1Counter, 15, center, green);
            odaBadgeNotReady = OdaStyle(v1Counter, 15, center, coral);
            odaBadgeEmpty = OdaStyle(v1Counter, 15, center, V1Theme.TextMuted);
            odaBadgeReconnecting = OdaStyle(v1Counter, 15, center, V1Theme.ActiveGold);
            odaBadgeBot = OdaStyle(v1Counter, 15, center, V1Theme.BlueTeam);
            odaStatusText = OdaStyle(v1Body, 18, center, V1Theme.TextPrimary);
            odaHelperLine1 = OdaStyle(v1Small, 14, center, V1Theme.TextSecondary);
            odaHelperLine2 = OdaStyle(v1Small, 14, center, V1Theme.TextMuted);
            odaModalPanel = new GUIStyle(v1Panel);
            odaModalTitle = OdaStyle(v1Heading, 22, center, V1Theme.BrassLight);
            odaModalMsg = OdaStyle(v1Body, 17, center, V1Theme.TextPrimary);
            // Only the modal message wraps, so a long message breaks onto several lines inside the
            // modal box.
            odaModalMsg.wordWrap = true;
        }
    }
}
