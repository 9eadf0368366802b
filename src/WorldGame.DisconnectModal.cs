/*
 * Draws the IMGUI modal overlays for the online flow: the leave-room confirmation, the advanced
 * connection settings (internet or LAN with IP and port), a connection error notice with optional
 * retry, and the in-match disconnect panel with its reservation countdown. A coroutine is also
 * included that saves the current frame as a PNG. Each Draw method is immediate mode and redraws
 * every GUI pass. Results are not returned; buttons change shared fields such as
 * useLocalNetworkMode, showAdvancedOptionsModal, onlineErrorMessage, modal and screenState.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.Networking;
using BraleMex.Online;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Panel and button rects come from OdaLayout for the given reference origin. The two
        /// buttons play the select cue and then hand off to ConfirmLeaveRoom or CancelLeaveRoom.
        /// </summary>
        void DrawLeaveConfirmationModal(float w, float h, float refX, float refY)
        {
            // The full-screen dim is filled first so the panel draws over it; alpha 200 of 255
            // leaves the scene faintly visible.
            Fill(new Rect(0, 0, w, h), new Color32(0, 0, 0, 200));
            Rect modalRefRect = BraleMex.Online.OdaLayout.GetLeaveConfirmModalRect(refX, refY);
            GUI.Box(modalRefRect, GUIContent.none, odaModalPanel);
            AtlasGraphics.Label(new Rect(modalRefRect.x + 20, modalRefRect.y + 24, modalRefRect.width - 40, 32), "ODADAN AYRIL", odaModalTitle);
            OnlineManager om = OnlineManager.Instance;
            // With no OnlineManager instance, om is null and the non-host message is shown.
            AtlasGraphics.Label(new Rect(modalRefRect.x + 24, modalRefRect.y + 70, modalRefRect.width - 48, 70), om != null && om.IsHost ? "Odayı kapatırsan herkesin bağlantısı kesilir.\nAyrılmak istiyor musun?" : "Odadan ayrılmak istiyor musun?", odaModalMsg);
            if (AtlasGraphics.Button(BraleMex.Online.OdaLayout.GetLeaveConfirmAyrilButtonRect(refX, refY), "Ayrıl", odaBtnActionCoral)) { PlayCue(GameCue.Select); ConfirmLeaveRoom(); }
            if (AtlasGraphics.Button(BraleMex.Online.OdaLayout.GetLeaveConfirmVazgecButtonRect(refX, refY), "Vazgeç", odaBackBtn)) { PlayCue(GameCue.Select); CancelLeaveRoom(); }
        }

        void DrawAdvancedOptionsModal(float w, float h, float refX, float refY)
        {
            Fill(new Rect(0, 0, w, h), new Color32(0, 0, 0, 200));
            Rect modalRefRect = BraleMex.Online.OdaLayout.GetAdvancedModalRect(refX, refY);
            GUI.Box(modalRefRect, GUIContent.none, odaModalPanel);
            AtlasGraphics.Label(new Rect(modalRefRect.x + 20, modalRefRect.y + 20, modalRefRect.width - 40, 32), "GELİŞMİŞ BAĞLANTI AYARLARI", odaModalTitle);
            // Subtracting 64 leaves a 24 left margin, a 16 gap and a 24 right margin; for a
            // 600-wide panel halfW is 268, so the second tab spans x+308 to x+576.
            float halfW = (modalRefRect.width - 64) * 0.5f;
            // Each tab sets the mode directly, and the styles read the same flag, so the selected
            // tab draws active on the next pass.
            if (AtlasGraphics.Button(new Rect(modalRefRect.x + 24, modalRefRect.y + 70, halfW, 44), "İnternet (Varsayılan)", !useLocalNetworkMode ? odaTabActive : odaTabInactive)) { PlayCue(GameCue.Select); useLocalNetworkMode = false; }
            if (AtlasGraphics.Button(new Rect(modalRefRect.x + 40 + halfW, modalRefRect.y + 70, halfW, 44), "Yerel Ağ (LAN)", useLocalNetworkMode ? odaTabActive : odaTabInactive)) { PlayCue(GameCue.Select); useLocalNetworkMode = true; }
            if (useLocalNetworkMode)
            {
                AtlasGraphics.Label(new Rect(modalRefRect.x + 30, modalRefRect.y + 130, 120, 30), "Sunucu IP:", odaFieldLabel);
                onlineHostIp = GUI.TextField(new Rect(modalRefRect.x + 160, modalRefRect.y + 128, modalRefRect.width - 190, 36), onlineHostIp ?? "127.0.0.1", 30, odaInputName);
                AtlasGraphics.Label(new Rect(modalRefRect.x + 30, modalRefRect.y + 176, 120, 30), "Port:", odaFieldLabel);
                // The field is rebuilt from onlineHostPort every pass. Text that fails ushort
                // parsing is dropped and reverts on the next pass: empty, non-digits, or "70000"
                // above 65535.
                string pStr = GUI.TextField(new Rect(modalRefRect.x + 160, modalRefRect.y + 174, 140, 36), onlineHostPort.ToString(), 6, odaInputName);
                if (ushort.TryParse(pStr, out ushort result)) onlineHostPort = result;
            }
            else
            {
                AtlasGraphics.Label(new Rect(modalRefRect.x + 24, modalRefRect.y + 140, modalRefRect.width - 48, 60), "İnternet modu, Relay sunucuları üzerinden 6 haneli kod ile dünya genelinde bağlantı sağlar.", odaInfoDesc);
            }
            // Only closes the modal. Mode, IP and port were already applied as they were edited.
            if (AtlasGraphics.Button(new Rect(modalRefRect.x + (modalRefRect.width - 180) * 0.5f, modalRefRect.y + 280, 180, 48), "Tamam", odaBackBtn)) { PlayCue(GameCue.Select); showAdvancedOptionsModal = false; }
        }

        /// <summary>
        /// Unlike the other panels, this one is centred on w and h rather than taken from
        /// OdaLayout.
        /// </summary>
        void DrawErrorModal(float w, float h, float refX, float refY)
        {
            Fill(new Rect(0, 0, w, h), new Color32(0, 0, 0, 200));
            float mW = 560, mH = 260;
            Rect modalRect = new Rect((w - mW) * 0.5f, (h - mH) * 0.5f, mW, mH);
            GUI.Box(modalRect, GUIContent.none, odaModalPanel);
            AtlasGraphics.Label(new Rect(modalRect.x + 20, modalRect.y + 22, mW - 40, 32), "BAĞLANTI BİLDİRİMİ", odaModalTitle);
            AtlasGraphics.Label(new Rect(modalRect.x + 24, modalRect.y + 64, mW - 48, 80), onlineErrorMessage, odaModalMsg);
            
            float btnY = modalRect.y + 170;
            // Retry appears only when the flag is set and an action exists; otherwise a single
            // centred button is shown.
            if (onlineErrorCanRetry && onlineLastRetryAction != null)
            {
                if (AtlasGraphics.Button(new Rect(modalRect.x + 70, btnY, 190, 48), "Tekrar Dene", odaBtnActionCoral))
                {
                    PlayCue(GameCue.Select);
                    // The message is cleared before the retry runs, so a new error set by that
                    // action survives.
                    onlineErrorMessage = "";
                    onlineLastRetryAction?.Invoke();
                }
                if (AtlasGraphics.Button(new Rect(modalRect.x + 300, btnY, 190, 48), "Kapat", odaBackBtn))
                {
                    PlayCue(GameCue.Select);
                    onlineErrorMessage = "";
                }
            }
            else
            {
                if (AtlasGraphics.Button(new Rect(modalRect.x + (mW - 180) * 0.5f, btnY, 180, 48), "Tamam", odaBackBtn))
                {
                    PlayCue(GameCue.Select);
                    onlineErrorMessage = "";
                }
            }
        }

        /// <summary>
        /// Gold accents mark a reconnect in progress and red marks a plain disconnect; the badge,
        /// outline and reconnect button all switch on isReconnecting.
        /// </summary>
        public void DrawOnlineDisconnectModal(float w, float h)
        {
            Fill(new Rect(0, 0, w, h), new Color(0f, 0f, 0f, 0.85f));
            float mW = 580f, mH = 310f;
            Rect mRect = new Rect((w - mW) * 0.5f, (h - mH) * 0.5f, mW, mH);
            Fill(mRect, V1Theme.InsetDark);
            DrawRectOutline(mRect, isReconnecting ? V1Theme.ActiveGold : V1Theme.RedTeam, 2.5f);

            // Styles are built fresh from the v1 bases on each draw so size and colour overrides
            // do not alter the shared styles.
            GUIStyle hDot = new GUIStyle(v1Heading) { alignment = TextAnchor.MiddleCenter, fontSize = 21, fontStyle = FontStyle.Bold };
            hDot.normal.textColor = V1Theme.ActiveGold;
            AtlasGraphics.Label(new Rect(mRect.x + 20, mRect.y + 18, mW - 40, 30), "SUNUCU BAĞLANTISI KESİLDİ", hDot);

            Rect badgeRect = new Rect(mRect.x + (mW - 200) * 0.5f, mRect.y + 52, 200, 24);
            Color badgeBg = isReconnecting ? new Color(0.85f, 0.55f, 0.15f, 0.35f) : new Color(0.85f, 0.2f, 0.2f, 0.35f);
            Color badgeOut = isReconnecting ? new Color(0.95f, 0.65f, 0.2f) : V1Theme.RedTeam;
            Fill(badgeRect, badgeBg);
            DrawRectOutline(badgeRect, badgeOut, 1.2f);
            GUIStyle bdgLbl = new GUIStyle(v1Small) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, fontSize = 12 };
            bdgLbl.normal.textColor = isReconnecting ? new Color(0.98f, 0.78f, 0.3f) : new Color(1f, 0.45f, 0.45f);
            AtlasGraphics.Label(badgeRect, isReconnecting ? "● YENİDEN BAĞLANILIYOR…" : "● BAĞLANTI KESİLDİ", bdgLbl);

            GUIStyle msgStyle = new GUIStyle(v1Body) { alignment = TextAnchor.MiddleCenter, fontSize = 14, wordWrap = true };
            msgStyle.normal.textColor = V1Theme.TextPrimary;
            // The countdown is rounded up and floored at 0. A value of 0.2 shows "1s"; once it is
            // at or below 0, the text switches to the bot-control state.
            int secsLeft = Mathf.Max(0, Mathf.CeilToInt(clientDisconnectCountdown));
            string descriptionMsg = secsLeft > 0 
                ? "Oyun sunucusu ile bağlantı koptu.\nSlotun senin için 60 saniye boyunca rezerve tutulacaktır."
                : "60 saniyelik rezervasyon süresi doldu. Kontrolün bota devredildi.\nİstediğin zaman 'Yeniden Bağlan' ile kontrolü geri alabilirsin.";
            AtlasGraphics.Label(new Rect(mRect.x + 24, mRect.y + 82, mW - 48, 44), descriptionMsg, msgStyle);

            GUIStyle tmStyle = new GUIStyle(v1Heading) { alignment = TextAnchor.MiddleCenter, fontSize = 16, fontStyle = FontStyle.Bold };
            tmStyle.normal.textColor = V1Theme.BrassLight;
            string tmStr = secsLeft > 0 ? "Kalan Rezerve Süresi: " + secsLeft.ToString() + "s" : "Durum: Bot Kontrolünde";
            AtlasGraphics.Label(new Rect(mRect.x + 24, mRect.y + 128, mW - 48, 26), tmStr, tmStyle);

            // The error line appears only when reconnectErrorMessage is non-empty.
            if (!string.IsNullOrEmpty(reconnectErrorMessage))
            {
                GUIStyle rErrStyle = new GUIStyle(v1Small) { alignment = TextAnchor.MiddleCenter, fontSize = 12, wordWrap = true };
                rErrStyle.normal.textColor = new Color(1f, 0.55f, 0.55f);
                AtlasGraphics.Label(new Rect(mRect.x + 24, mRect.y + 158, mW - 48, 38), reconnectErrorMessage, rErrStyle);
            }

            float bY = mRect.y + 206;
            float rW = 180f, lW = 160f;
            float gap = 20f;
            // For these widths fW is 360, so fX is mRect.x + 110 and the row is centred in the
            // 580-wide panel.
            float fW = rW + gap + lW;
            float fX = mRect.x + (mW - fW) * 0.5f;

            string rLab = isReconnecting ? "Bağlanılıyor…" : "Yeniden Bağlan";
            GUIStyle rStyle = isReconnecting ? v1BtnDark : v1BtnCoral;
            // Because of short-circuiting, neither button is drawn until unscaled time passes
            // ignoreUiClickUntil. Unscaled time keeps this working when timeScale is 0.
            if (Time.unscaledTime >= ignoreUiClickUntil && AtlasGraphics.Button(new Rect(fX, bY, rW, 50), rLab, rStyle))
            {
                // While reconnecting, the button stays visible but a press does nothing.
                if (!isReconnecting)
                {
                    PlayCue(GameCue.Select);
                    ReconnectOnlineMatch();
                }
            }

            if (Time.unscaledTime >= ignoreUiClickUntil && AtlasGraphics.Button(new Rect(fX + rW + gap, bY, lW, 50), "Odadan Ayrıl", v1BtnDark))
            {
                PlayCue(GameCue.Select);
                // The attempt id is bumped and any running reconnect coroutine is stopped before
                // the manager cancels its pending operation. Flags, stored session and credentials
                // are then cleared, and the player returns to the main menu with no modal open.
                currentReconnectAttemptId++;
                if (reconnectRoutine != null)
                {
                    StopCoroutine(reconnectRoutine);
                    // Nulling the field keeps a later null check from stopping an already stopped
                    // routine.
                    reconnectRoutine = null;
                }
                if (OnlineManager.Instance != null) OnlineManager.Instance.CancelPendingOperation();

                isOnlineDisconnected = false;
                isReconnecting = false;
                isOnlineMatch = false;
                OnlineSessionStorage.ClearSession();
                if (OnlineManager.Instance != null) OnlineManager.Instance.ClearSessionCredentials();
                screenState = ScreenState.MainMenu;
                modal = "";
            }
        }

        IEnumerator CaptureFrameExact(string path)
        {
            // Waiting for end of frame means ReadPixels captures the fully rendered frame.
            yield return new WaitForEndOfFrame();
            // RGB24 drops alpha, and the texture matches the current screen size.
            Texture2D tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
            tex.Apply();
            byte[] bytes = tex.EncodeToPNG();
            File.WriteAllBytes(path, bytes);
            // The texture is destroyed after writing; File.WriteAllBytes replaces any existing
            // file at path.
            Destroy(tex);
        }
    }
}
