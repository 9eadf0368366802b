/*
 * Draws the Atlas-style screens in immediate-mode GUI: the main menu, the team list modal and the
 * match report or victory overview. Menu clicks come back from AtlasMenuCard or AtlasAction and
 * are passed to trigger and open methods. The screens read the shared model and modal, screenState
 * and save-cache fields, and change them when a button is clicked. The file also plays feedback
 * sounds and decides who may resolve a capture advance. RunAtlasPresentationQA is a scripted
 * coroutine that sets up fixed board positions and drives placement, attack, dice rendering, a
 * simulated phone layout and a human defense through the same handlers. It throws on the first
 * failed check, and when all checks pass it writes RESULT.json and quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Draws one card per player, starting at y 90 with a 92 px step, so the 82 px cards leave
        /// a 10 px gap. For example, player 2's card starts at y 274. The header and every row use
        /// sizes derived from the same clamped body size.
        /// </summary>
        private void DrawAtlasTeams()
        {
            float width = atlasModalSize.x, height = atlasModalSize.y;
            // The scale-adjusted size is clamped to 24–32 px, so at any scale body text stays
            // readable but never outgrows the 82 px rows.
            int pxBody = Mathf.Clamp(GameplayLayout.EnsureMinPhysicalFontSize(24, GameplayLayout.CurrentScale, 14f), 24, 32);
            AtlasGraphics.Label(new Rect(28f, 14f, width - 56f, 60f), "Takımlar ve oyuncular", AtlasText(pxBody + 14, true, TextAnchor.MiddleLeft));
            for (int p = 0; p < model.PlayerCount; p++)
            {
                Rect row = new Rect(28f, 90f + p * 92f, width - 56f, 82f);
                Fill(row, V1Theme.CardBg);
                GUI.DrawTexture(new Rect(row.x + 14f, row.y + 10f, 60f, 60f), AtlasGraphics.Identity(PlayerColorIndex(p)), ScaleMode.ScaleToFit, true);
                // The name and team labels use the left 45% of the row. Eliminated players keep
                // their row, and a suffix is added to the name.
                AtlasGraphics.Label(new Rect(row.x + 96f, row.y + 4f, row.width * 0.45f, 36f), model.PlayerName(p) + (model.IsEliminated(p) ? " · Elendi" : ""), AtlasText(pxBody, true, TextAnchor.MiddleLeft));
                AtlasGraphics.Label(new Rect(row.x + 96f, row.y + 40f, row.width * 0.45f, 36f), model.TeamName(model.Team(p)), AtlasText(pxBody, false, TextAnchor.MiddleLeft));
                // The stats label starts at 55% of the row and is 40% wide, so it ends 5% short of
                // the right edge, and it is right-aligned.
                AtlasGraphics.Label(new Rect(row.x + row.width * 0.55f, row.y + 12f, row.width * 0.4f, 56f), (model.Owned(p).ToString() + " bölge · " + PlayerTotalTroops(p).ToString() + " asker"), AtlasText(pxBody, false, TextAnchor.MiddleRight));
            }
            // The button is anchored to the modal's bottom edge, so it stays below the rows
            // whatever the height.
            if (AtlasAction(new Rect(28f, height - 110f, width - 56f, 84f), "Haritaya dön", true, true, pxBody + 2)) CloseModal();
        }

        /// <summary>
        /// Throws on failure, so the calling coroutine stops at the first failed check and never
        /// reaches the RESULT.json write. Only passing checks are logged.
        /// </summary>
        void AtlasQaRequire(bool value, string message)
        {
            if (!value) throw new InvalidOperationException("ATLAS_PLAYER_QA_FAILED: " + message);
            Debug.Log("ATLAS_PLAYER_QA_PASS " + message);
        }

        /// <summary>
        /// In no-screens mode it still yields one frame, so callers keep the same step-by-step
        /// timing without writing files.
        /// </summary>
        IEnumerator AtlasQaShot(string directory, string name)
        {
            if (atlasQaNoScreens) { yield return null; yield break; }
            // Waits for end of frame so the capture includes the GUI drawn in this frame.
            yield return new WaitForEndOfFrame();
            string path = Path.Combine(directory, name + ".png");
            ScreenCapture.CaptureScreenshot(path);
            // Real-time wait, unaffected by timeScale, so the screenshot file has time to be
            // written before its existence is checked.
            yield return new WaitForSecondsRealtime(0.35f);
            AtlasQaRequire(File.Exists(path), "screenshot " + name);
        }

        IEnumerator RunAtlasPresentationQA(string[] args)
        {
            atlasQaNoScreens = Array.IndexOf(args, "-qaAtlasNoScreens") >= 0;
            string directory = Path.Combine(ActiveDataDirectory, "Evidence");
            Directory.CreateDirectory(directory);
            MatchConfig config = MatchConfig.CreateDefault("2v2", "Ayşe");
            config.allowSkillDice = true;
            config.teamAName = "Çanakkale Muhafızları";
            config.teamBName = "Doğu Ekspresi";
            // The random source depends only on its bound: each call with the same n seeds a new
            // generator with 732 + n, so it returns the same value every time and every run.
            model = new WorldModel(map, n => new System.Random(732 + n).Next(n));
            model.NewTeamMatch(config);
            model.State.player = 0;
            // Picks the first player on a different team from player 0. LINQ First throws if none
            // exists, which stops the run.
            int enemy = Enumerable.Range(0, model.PlayerCount).First(p => model.Team(p) != model.Team(0));
            // Forces a known duel: player 0 holds region 27 with 12 troops, an enemy holds region
            // 22 with 8, and it is Draft with 3 in reserve.
            model.State.owners[27] = 0; model.State.owners[22] = enemy;
            model.State.troops[27] = 12; model.State.troops[22] = 8;
            model.State.phase = Phase.Draft; model.State.reserve = 3;
            screenState = ScreenState.Gameplay; modal = ""; selected = 27; target = -1; amount = 1;
            // Skips the freshness check and marks the mandatory update as cleared, so those gates
            // cannot block the triggers below.
            skipFreshCheckForTest = true; mandatoryUpdateState = MandatoryUpdateState.UpToDate;
            yield return new WaitForSecondsRealtime(0.3f);
            int before = model.State.troops[27];
            // With amount 1, one placement must take region 27 from 12 to 13 troops and the
            // reserve from 3 to 2.
            AtlasQaRequire(TryTriggerPlace() && model.State.troops[27] == before + 1 && model.State.reserve == 2, "placement through production trigger");
            amount = 2;
            // Amount 2 uses up the last two reserve troops, leaving 0, which the phase transition
            // that follows depends on.
            AtlasQaRequire(TryTriggerPlace() && model.State.reserve == 0, "remaining placement");
            AtlasQaRequire(TryTriggerAdvancePhase() && model.State.phase == Phase.Attack, "phase transition");
            selected = 27; target = 22;
            // A human attack must not resolve at once. It must open the battle modal and wait at
            // the pre-roll timing stage.
            AtlasQaRequire(TryTriggerAttack() && modal == "battle" && battleFlow == BattleFlowState.PreRoll, "human attack opens timing stage");
            yield return new WaitForSecondsRealtime(0.25f);
            yield return AtlasQaShot(directory, "01-desktop-preparation");
            // Stands in for the player stopping the timing meter at its midpoint, then rolls
            // through the normal roll handler.
            timingMeterStopped = true; timingMeterValue = 0.5f; ExecuteBattleRoll();
            AtlasQaRequire(battle != null, "attack resolves through existing rules");
            // Serializes the state right after resolution so the dice rendering below can be
            // checked for side effects.
            string stateAfterAttack = JsonUtility.ToJson(model.State);
            yield return new WaitForSecondsRealtime(0.2f);
            yield return AtlasQaShot(directory, "02-desktop-rolling");
            yield return new WaitForSecondsRealtime(0.8f);
            yield return AtlasQaShot(directory, "03-desktop-result");
            // The dice stage is created lazily. It is requested, ticked once, then requested
            // again, and that second result is cast to RenderTexture. A null cast or the failure
            // flag fails the check.
            if (atlasDiceStage == null) atlasDiceStage = new AtlasDiceStage();
            atlasDiceStage.Request(0, true, 4, false, true, Time.unscaledTime);
            atlasDiceStage.Tick(Time.unscaledTime);
            RenderTexture renderTexture = atlasDiceStage.Request(0, true, 4, false, true, Time.unscaledTime) as RenderTexture;
            AtlasQaRequire(!atlasDiceFailed && renderTexture != null, "actual 3D renderer active");
            // ReadPixels reads from the active render texture, so the target is made active for
            // the copy and the previous one is restored, or later rendering would go to the dice
            // texture.
            RenderTexture previous = RenderTexture.active;
            Texture2D readback = new Texture2D(renderTexture.width, renderTexture.height, TextureFormat.RGBA32, false);
            RenderTexture.active = renderTexture;
            readback.ReadPixels(new Rect(0, 0, renderTexture.width, renderTexture.height), 0, 0);
            readback.Apply();
            RenderTexture.active = previous;
            // More than 100 pixels with alpha above 200 count as proof that a model was drawn
            // rather than an empty transparent target.
            AtlasQaRequire(readback.GetPixels32().Count(pixel => pixel.a > 200) > 100, "3D render target contains opaque model pixels");
            Destroy(readback);
            AtlasQaRequire(JsonUtility.ToJson(model.State) == stateAfterAttack, "dice presentation does not mutate resolved game state");
            // Each attack and defense die face must lie between 1 and 6.
            foreach (int face in battle.attackDice.Concat(battle.defenseDice)) AtlasQaRequire(face >= 1 && face <= 6, "authoritative die in range");
            // The 4 s wait lets the result presentation finish. If a conquest opened the advance
            // modal, the human must own it, and it is completed with 0 before the modal has to be
            // closed.
            yield return new WaitForSecondsRealtime(4.0f);
            if (modal == "advance")
            {
                AtlasQaRequire(OwnsCaptureAdvance, "conquest advance opens for human conqueror");
                CompleteCaptureAdvance(0);
            }
            AtlasQaRequire(modal == "", "battle result returns to board after advance resolution");

            // Simulates the Android layout on this machine, and the remaining shots are taken in
            // that layout.
            s_ForceAndroidLayoutForTest = true;
            yield return new WaitForSecondsRealtime(0.2f);
            yield return AtlasQaShot(directory, "04-phone-board");
            // Returns to Draft and gives player 0 exactly the cards 0, 1 and 2, so the cards modal
            // has a known hand to show.
            model.State.phase = Phase.Draft; model.Hand(0).Clear(); model.Hand(0).AddRange(new[] { 0, 1, 2 });
            OpenCards();
            yield return AtlasQaShot(directory, "05-phone-cards");
            CloseModal();
            // Starts a fresh match and reverses the roles. Player 1 attacks the human's region 22
            // from region 27 with 12 against 8.
            model.NewMatch(true, false, 0, 0);
            model.State.allowSkillDice = true;
            model.State.player = 1; model.State.phase = Phase.Attack; model.State.reserve = 0;
            model.State.owners[27] = 1; model.State.owners[22] = 0;
            model.State.troops[27] = 12; model.State.troops[22] = 8;
            selected = 27; target = 22;
            StartBotAttackAgainstHuman(27, 22);
            // Against a human defender the battle stops at the defender pre-roll with no result
            // yet, so the defender's own roll decides it.
            AtlasQaRequire(modal == "battle" && battleFlow == BattleFlowState.DefenderPreRoll && battle == null, "1v1 human defense remains interactive");
            yield return AtlasQaShot(directory, "06-phone-human-defense");
            timingMeterStopped = true; timingMeterValue = 0.5f; ExecuteBattleRoll();
            AtlasQaRequire(battle != null, "human defense commits through production handler");
            // Built by hand as a string. Its flags state that the 3D renderer ran, that the mobile
            // layout was simulated, and that no physical device or OS input was used.
            File.WriteAllText(Path.Combine(directory, "RESULT.json"), "{\"passed\":true,\"version\":\"" + AppVersionConfig.Version + "\",\"build\":" + AppVersionConfig.BuildCode.ToString() + ",\"renderer3D\":true,\"mobileLayoutSimulatedOnWindows\":true,\"physicalAndroidTest\":false,\"osMouseTouchInput\":false}");
            Debug.Log("ATLAS_PLAYER_QA_OK " + directory);
            // Exit code 0 marks success. Any failed check throws earlier, so this line is never
            // reached.
            Application.Quit(0);
        }

        /// <summary>
        /// Loads the texture "Icons/ic_" plus the name. A missing texture draws nothing instead of
        /// failing. The tint is applied through GUI.color and restored, so later drawing is not
        /// tinted.
        /// </summary>
        void AtlasIcon(Rect rect, string name, Color tint)
        {
            Texture2D texture = AtlasGraphics.Texture("Icons/ic_" + name);
            if (texture == null) return;
            Color previous = GUI.color;
            GUI.color = tint;
            GUI.DrawTexture(rect, texture, ScaleMode.ScaleToFit, true);
            GUI.color = previous;
        }

        /// <summary>
        /// The invisible button is laid down first with GUIStyle.none, and the card is painted over
        /// it in this order: offset shadow, surface, 5 px accent stripe, outline, icon, title,
        /// detail and arrow. Hover needs both GUI.enabled and the card's own flag, so a card
        /// blocked by a modal never highlights.
        /// </summary>
        bool AtlasMenuCard(Rect rect, string titleText, string detail, string icon, bool primary = false, bool enabled = true)
        {
            bool clicked = V1Button(rect, "", GUIStyle.none, enabled);
            bool hover = GUI.enabled && enabled && rect.Contains(Event.current.mousePosition);
            // Primary cards invert the scheme, with a light surface under a dark title. Other
            // cards lighten on hover.
            Color surface = primary ? V1Theme.TextPrimary : hover ? new Color32(38, 47, 62, 255) : V1Theme.CardBg;
            Color title = primary ? V1Theme.InsetDark : V1Theme.TextPrimary;
            Fill(new Rect(rect.x + 3f, rect.y + 6f, rect.width, rect.height), new Color(0f, 0f, 0f, 0.25f));
            Fill(rect, surface);
            // The left stripe shows whether the card is enabled, with its own color for primary
            // cards.
            Fill(new Rect(rect.x, rect.y, 5f, rect.height), enabled ? (primary ? AtlasAccent : new Color32(91, 111, 194, 255)) : V1Theme.BrassEdge);
            DrawRectOutline(rect, hover ? AtlasAccent : V1Theme.BrassEdge, hover ? 2 : 1);
            AtlasIcon(new Rect(rect.x + 22f, rect.center.y - 24f, 48f, 48f), icon, enabled ? title : V1Theme.TextMuted);
            var titleStyle = AtlasText(IsMobilePlatform ? 34 : 32, true, TextAnchor.MiddleLeft);
            // A disabled card shows its icon and title in the muted color.
            titleStyle.normal.textColor = enabled ? title : V1Theme.TextMuted;
            AtlasGraphics.Label(new Rect(rect.x + 94f, rect.y + 10f, rect.width - 150f, 48f), titleText, titleStyle);
            var detailStyle = AtlasText(IsMobilePlatform ? 25 : 23, false, TextAnchor.MiddleLeft);
            detailStyle.normal.textColor = primary ? new Color32(65, 73, 86, 255) : V1Theme.TextSecondary;
            AtlasGraphics.Label(new Rect(rect.x + 94f, rect.y + 60f, rect.width - 126f, rect.height - 64f), detail, detailStyle);
            AtlasIcon(new Rect(rect.xMax - 44f, rect.center.y - 15f, 26f, 30f), "arrow_right", primary ? V1Theme.InsetDark : V1Theme.TextMuted);
            return clicked;
        }

        void DrawAtlasMainMenu(float w, float h)
        {
            // Left column: a 740 px panel at x 36. All menu content sits between x 84 and 728.
            GUI.DrawTexture(new Rect(0, 0, w, h), V1Theme.MenuBackground, ScaleMode.ScaleAndCrop, false);
            Fill(new Rect(36f, 24f, 740f, h - 48f), new Color(0.045f, 0.060f, 0.085f, 0.94f));
            DrawRectOutline(new Rect(36f, 24f, 740f, h - 48f), V1Theme.BrassEdge, 1f);
            Fill(new Rect(36f, 24f, 740f, 4f), AtlasAccent);
            AtlasIcon(new Rect(74f, 72f, 82f, 82f), "globe", V1Theme.TextPrimary);
            var kicker = AtlasText(23, true, TextAnchor.MiddleLeft); kicker.normal.textColor = AtlasAccent;
            AtlasGraphics.Label(new Rect(184f, 38f, 560f, 40f), "OPERASYON ATLASI", kicker);
            var shadow = AtlasText(80, true, TextAnchor.MiddleLeft); shadow.normal.textColor = new Color(0, 0, 0, 0.60f);
            AtlasGraphics.Label(new Rect(184f, 80f, 560f, 104f), "Dünya Klasik", shadow);
            AtlasGraphics.Label(new Rect(182f, 76f, 560f, 104f), "Dünya Klasik", AtlasText(80, true, TextAnchor.MiddleLeft));
            AtlasGraphics.Label(new Rect(84f, 184f, 640f, 46f), "Takımını kur. Dünyaya hükmet.", AtlasText(30, false, TextAnchor.MiddleLeft));
            Fill(new Rect(84f, 244f, 644f, 1f), V1Theme.BrassEdge);

            bool oldEnabled = GUI.enabled;
            bool blocked = modal != "";
            // All controls are disabled while any modal is open or while a mandatory update is not
            // cleared. The previous value is restored after the buttons, so later labels and the
            // modal are unaffected.
            GUI.enabled = oldEnabled && !blocked && IsMandatoryUpdateCleared();
            // Play options replace the main buttons in the same area. Back to main clears that
            // mode.
            if (showPlayOptions)
            {
                AtlasGraphics.Label(new Rect(84f, 260f, 644f, 44f), "Seferini seç", AtlasText(36, true, TextAnchor.MiddleLeft));
                if (AtlasMenuCard(new Rect(84f, 310f, 644f, 116f), "Arkadaşlarınla çevrimiçi", "PC ve Android · oda koduyla birlikte oyna", "wifi", true, true)) TriggerMenuOptionOnline();
                if (AtlasMenuCard(new Rect(84f, 436f, 644f, 116f), "Aynı cihazda oyna", "1v1 · 2v2 · 3v3 · bilgisayar veya arkadaşların", "users", false, true)) TriggerMenuOptionSameDevice();
                if (AtlasMenuCard(new Rect(84f, 562f, 644f, 116f), "Taktik Birlikler (Deneysel · Yerel 1v1)", "Dünya haritasında birlik savaşı (Yerel 1v1)", "swords")) TriggerMenuOptionTacticalBattle();
                if (AtlasAction(new Rect(84f, 692f, 644f, 80f), "Ana menüye dön", false, true, 30)) TriggerMenuBackToMain();
            }
            else
            {
                if (AtlasMenuCard(new Rect(84f, 268f, 644f, 120f), "Oyna", "Yeni bir sefer başlat", "play", true, true)) TriggerMenuOynaChoice();
                bool hasOnline = BraleMex.Online.OnlineSessionStorage.HasPendingSession(out BraleMex.Online.OnlineSavedSession onlineSession, out int onlineRemaining);
                bool hasLocal = cachedSaveExists;
                bool hasBoth = cachedClassicExists && cachedTacticalExists;
                // An online session that can be resumed wins over a local save. With neither, the
                // card shows a placeholder and is disabled.
                string continueTitle = hasOnline ? "Çevrimiçi maçına dön" : hasLocal ? "Maçına devam et" : "Henüz kayıtlı maç yok";
                // A positive remaining time shows a seconds countdown. Zero or less shows that a
                // bot has taken over.
                string continueDetail = hasOnline ? "Oda " + onlineSession.roomCode + " · " + (onlineRemaining > 0 ? onlineRemaining + " sn" : "Bot devraldı") : hasLocal ? cachedSaveCaption : "İlk maçını Oyna ile başlatabilirsin.";
                if (AtlasMenuCard(new Rect(84f, 408f, 644f, 120f), continueTitle, continueDetail, "history", false, hasOnline || hasLocal))
                {
                    // Storage is checked again at click time, and the game resumes only if the
                    // same room is still pending. Otherwise the local save loads, if one exists.
                    if (hasOnline && BraleMex.Online.OnlineSessionStorage.HasPendingSession(out BraleMex.Online.OnlineSavedSession resumable, out _) && resumable.roomCode == onlineSession.roomCode) ResumeSavedOnlineSession(resumable);
                    else if (hasLocal) LoadLocalSaveFromMenu();
                }
                // The secondary row at y 542 either offers the local save when an online session
                // is shown on the card, or, with no online session and both local modes saved,
                // offers a switch to the other mode.
                if (hasOnline && hasLocal && AtlasAction(new Rect(84f, 542f, 644f, 54f), "Aynı cihazdaki kayıtlı maçı aç", false, true, 26)) LoadLocalSaveFromMenu();
                else if (!hasOnline && hasLocal && hasBoth)
                {
                    // For example, with tactical active the button switches to classic and shows
                    // the classic save's caption.
                    string targetMode = ActiveLocalMode == "tactical" ? "classic" : "tactical";
                    string switchLabel = ActiveLocalMode == "tactical" ? "Klasik kayıtlı maça geç (" + cachedClassicCaption + ")" : "Taktik Birlikler maçına geç (" + cachedTacticalCaption + ")";
                    if (AtlasAction(new Rect(84f, 542f, 644f, 54f), switchLabel, false, true, 22)) LoadLocalSaveFromMenu(targetMode);
                }
                if (AtlasAction(new Rect(84f, 610f, 310f, 90f), "Nasıl oynanır", false, true, 30)) OpenHelp();
                if (AtlasAction(new Rect(414f, 610f, 314f, 90f), "Ayarlar", false, true, 32)) OpenSettings();
                // On mobile, where there is no exit button, the version button takes the full 644
                // px. On desktop it is 438 px, ending at 522, and exit sits at 542 to 728, the
                // column's right edge.
                float versionWidth = IsMobilePlatform ? 644 : 438;
                if (AtlasAction(new Rect(84f, 722f, versionWidth, 86f), "Sürümü denetle", false, true, 30)) TriggerVersionCheck(null);
                if (!IsMobilePlatform && AtlasAction(new Rect(542f, 722f, 186f, 86f), "Çıkış", false, true, 28)) RequestExit();
            }
            GUI.enabled = oldEnabled;
            AtlasGraphics.Label(new Rect(84f, h - 68f, 644f, 40f), AppVersionConfig.FullVersionString, AtlasText(23, false, TextAnchor.MiddleLeft));

            Rect board = new Rect(w - 438f, 44f, 394f, 58f);
            Fill(board, new Color(0.045f, 0.060f, 0.085f, 0.88f));
            AtlasGraphics.Label(board, "1v1   /   2v2   /   3v3", AtlasText(30, true, TextAnchor.MiddleCenter));
            // The right-side panels start at x 824, past the menu panel's end at 776, and leave a
            // 56 px right margin. For example, at w 1920 they are 1040 wide.
            Rect insight = new Rect(824f, h - 276f, w - 880f, 196f);
            Fill(insight, new Color(0.045f, 0.060f, 0.085f, 0.90f));
            Fill(new Rect(insight.x, insight.y, 4f, insight.height), AtlasAccent);
            AtlasIcon(new Rect(insight.x + 24f, insight.y + 30f, 52f, 52f), "swords", V1Theme.TextPrimary);
            AtlasGraphics.Label(new Rect(insight.x + 96f, insight.y + 18f, insight.width - 118f, 58f), "Her bölge bir karar.", AtlasText(38, true, TextAnchor.MiddleLeft));
            AtlasGraphics.Label(new Rect(insight.x + 24f, insight.y + 92f, insight.width - 48f, 76f), "Cephe kur. Müttefikini destekle.\nDoğru anda hamleni yap.", new GUIStyle(AtlasText(28, false, TextAnchor.MiddleLeft)) { wordWrap = true });
            // The notice shows only while its time has not run out, its text is non-empty and no
            // modal covers the menu.
            if (messageUntil > Time.realtimeSinceStartup && !string.IsNullOrEmpty(message) && !blocked)
            {
                Rect notice = new Rect(824f, h - 408f, w - 880f, 110f);
                Fill(notice, V1Theme.InsetDark);
                AtlasGraphics.Label(new Rect(notice.x + 18f, notice.y + 8f, notice.width - 36f, 94f), message, new GUIStyle(AtlasText(27, false, TextAnchor.MiddleLeft)) { wordWrap = true });
            }
            if (blocked)
            {
                float modalWidth = 800f, modalHeight = 650f;
                // The modal is 800×650, centered. For example, at 1920×1080 it is placed at (560,
                // 215).
                DrawModal(new Rect((w - modalWidth) / 2f, (h - modalHeight) / 2f, modalWidth, modalHeight), w, h);
            }
        }

        /// <summary>
        /// Two side-by-side panels. In team mode each panel sums all players on team 0 or 1.
        /// Otherwise panel i shows only player i. For example, with a 1600 px modal each panel is
        /// (1600 − 56 − 28) / 2 = 758 px wide.
        /// </summary>
        void DrawAtlasOverview(bool victory)
        {
            float dw = atlasModalSize.x, dh = atlasModalSize.y, m = 28f, gap = 28f;
            float halfW = (dw - m * 2f - gap) / 2f;
            int px = IsMobilePlatform ? 28 : 25;
            int winner = model.State.winner;
            // The winner index is read as a team in team mode and as a player otherwise, matching
            // how the panels are grouped.
            string outcome = victory ? (model.IsTeamMode ? model.TeamName(winner) : model.PlayerName(winner)) + " kazandı" : "Cephelerin durumu";

            AtlasIcon(new Rect(m, 20f, 100f, 100f), victory ? "trophy" : "globe", victory ? BattleLayout.SkillBonusGold : AtlasAccent);
            var kicker = AtlasText(px - 2, true, TextAnchor.MiddleLeft); kicker.normal.textColor = AtlasAccent;
            AtlasGraphics.Label(new Rect(152f, 14f, dw - 180f, 40f), victory ? "SEFER TAMAMLANDI" : "MAÇ RAPORU", kicker);
            AtlasGraphics.Label(new Rect(150f, 54f, dw - 178f, 74f), outcome, AtlasText(px + 29, true, TextAnchor.MiddleLeft));
            Rect stats = new Rect(m, 142f, dw - m * 2f, 56f);
            AtlasGraphics.Label(stats, "Tur " + model.State.turn + "  ·  " + model.PlayerCount + " oyuncu  ·  " + model.Map.regions.Length + " bölge", AtlasText(px, false, TextAnchor.MiddleLeft));

            for (int team = 0; team < 2; team++)
            {
                int[] members = Enumerable.Range(0, model.PlayerCount).Where(p => model.IsTeamMode ? model.Team(p) == team : p == team).ToArray();
                int regions = members.Sum(p => model.Owned(p)), troops = members.Sum(p => PlayerTotalTroops(p)), cards = members.Sum(p => model.Hand(p).Count);
                // Panel 1 starts at 28 + halfW + 28. The height leaves 356 px for the header and
                // action row.
                Rect panel = new Rect(m + team * (halfW + m), 218f, halfW, dh - 356f);
                // The winning panel gets a gold 3 px outline, a gold top bar and a crown.
                bool championTeam = victory && winner == team;
                Fill(panel, V1Theme.CardBg);
                DrawRectOutline(panel, championTeam ? BattleLayout.SkillBonusGold : V1Theme.BrassEdge, championTeam ? 3 : 1);
                Fill(new Rect(panel.x, panel.y, halfW, 5f), championTeam ? BattleLayout.SkillBonusGold : AtlasAccent);
                string title = model.IsTeamMode ? model.TeamName(team) : model.PlayerName(team);
                AtlasGraphics.Label(new Rect(panel.x + 22f, panel.y + 14f, halfW - 44f, 56f), title, AtlasText(px + 9, true, TextAnchor.MiddleLeft));
                if (championTeam) AtlasIcon(new Rect(panel.xMax - 66f, panel.y + 18f, 42f, 42f), "crown", BattleLayout.SkillBonusGold);
                string[] numbers = { regions.ToString(), troops.ToString(), cards.ToString() };
                string[] labels = { "BÖLGE", "ASKER", "KART" };
                for (int i = 0; i < 3; i++)
                {
                    // Regions, troops and cards share three equal columns in the panel width minus
                    // 44 px of padding.
                    float x = panel.x + 22f + i * (halfW - 44f) / 3f;
                    AtlasGraphics.Label(new Rect(x, panel.y + 82f, (halfW - 44f) / 3f, 62f), numbers[i], AtlasText(px + 25, true, TextAnchor.MiddleLeft));
                    AtlasGraphics.Label(new Rect(x, panel.y + 140f, (halfW - 44f) / 3f, 36f), labels[i], AtlasText(px - 4, true, TextAnchor.MiddleLeft));
                }
                Fill(new Rect(panel.x + 22f, panel.y + 188f, halfW - 44f, 1f), V1Theme.BrassEdge);
                for (int r = 0; r < members.Length; r++)
                {
                    // Member rows start 208 px below the panel top and are 82 px apart, under the
                    // divider at 188.
                    int player = members[r]; float ry = panel.y + 208f + r * 82f;
                    GUI.DrawTexture(new Rect(panel.x + 22f, ry + 10f, 48f, 48f), AtlasGraphics.Identity(PlayerColorIndex(player)), ScaleMode.ScaleToFit, true);
                    // Bots that took over an online player's seat are labeled apart from ordinary
                    // bots. Without an online manager, every bot gets the plain label.
                    string role = model.IsBot(player) ? ((BraleMex.Online.OnlineManager.Instance != null && BraleMex.Online.OnlineManager.Instance.IsPlayerBotTakeover(player)) ? " · Bot kontrolünde" : " · Bot") : "";
                    AtlasGraphics.Label(new Rect(panel.x + 86f, ry, halfW - 110f, 38f), model.PlayerName(player) + role, AtlasText(px, true, TextAnchor.MiddleLeft));
                    string playerLine = model.IsEliminated(player) ? "Elendi" : model.Owned(player) + " bölge · " + PlayerTotalTroops(player) + " asker";
                    var line = AtlasText(px - 3, false, TextAnchor.MiddleLeft); line.normal.textColor = V1Theme.TextSecondary;
                    AtlasGraphics.Label(new Rect(panel.x + 86f, ry + 38f, halfW - 110f, 36f), playerLine, line);
                }
            }
            // Three buttons with 28 px margins and gaps. For example, at 1600 px each is (1600 −
            // 112) / 3 = 496 px wide.
            float actionW = (dw - m * 4f) / 3f, actionY = dh - 112f;
            if (AtlasAction(new Rect(m, actionY, actionW, 88f), victory ? (isOnlineMatch ? "Odaya dön" : "Yeni maç") : "Kıtalar ve gelir", true, true, px + 2))
            {
                // Before victory this button opens income. After victory, online matches return to
                // the lobby and local ones open a new match.
                if (!victory) OpenIncome();
                else if (isOnlineMatch) BraleMex.Online.OnlineManager.Instance?.RequestReturnToLobby();
                else OpenNewMatch();
            }
            if (AtlasAction(new Rect(m * 2f + actionW, actionY, actionW, 88f), "Maç geçmişi", false, true, px + 2)) OpenHistory();
            // Leaving after victory shuts down the network and clears the stored online session if
            // online, then resets to the main menu with both modal fields cleared, play options
            // closed and the save cache refreshed. Before victory it only closes the modal.
            if (AtlasAction(new Rect(m * 3f + actionW * 2f, actionY, actionW, 88f), victory ? "Ana menü" : "Haritaya dön", false, true, px + 2)) { if (victory) { if (isOnlineMatch) { BraleMex.Online.OnlineManager.Instance?.ShutdownNetwork(); BraleMex.Online.OnlineSessionStorage.ClearSession(); } isOnlineMatch = false; screenState = ScreenState.MainMenu; modal = ""; previousModal = ""; showPlayOptions = false; RefreshSaveCache(); } else CloseModal(); }
        }

        void PlayCue(GameCue cue)
        {
            // Without an audio component cues are skipped. The volume comes from preferences.
            if (gameAudio != null) gameAudio.Play(cue, preferences.soundVolume);
        }

        void PlayMovementCue(FeedbackKind kind)
        {
            // Once a winner exists, the victory cue replaces any movement cue. Otherwise conquest
            // and transfer have their own cues, and every other kind plays the place cue.
            PlayCue(model.State.winner >= 0 ? GameCue.Victory : kind == FeedbackKind.Conquest ? GameCue.Conquest : kind == FeedbackKind.Transfer ? GameCue.Fortify : GameCue.Place);
        }
        /// <summary>
        /// A non-negative override wins. Otherwise the online manager's index is used, and without
        /// a manager it is −1, which matches no player.
        /// </summary>
        private int LocalOnlinePlayer => OnlinePlayerIndexOverride >= 0 ? OnlinePlayerIndexOverride : BraleMex.Online.OnlineManager.Instance != null ? BraleMex.Online.OnlineManager.Instance.MyPlayerIndex : -1;

        /// <summary>
        /// A capture advance needs a live attack phase with both advance regions set above 0 and a
        /// human current player. Online, that player must also be this device's player.
        /// </summary>
        public bool OwnsCaptureAdvance => model?.State != null && model.State.winner < 0 && model.State.phase == Phase.Attack && model.State.advanceSource > 0 && model.State.advanceTarget > 0 && !model.IsBot(model.State.player) && (!isOnlineMatch || LocalOnlinePlayer == model.State.player);
        /// <summary>
        /// Offline this equals ownership. Online it also requires no pending move, no disconnect or
        /// reconnect in progress, and a manager that reports Connected.
        /// </summary>
        public bool CanSubmitCaptureAdvance => OwnsCaptureAdvance && (!isOnlineMatch || (!HasPendingOnlineMove && !isOnlineDisconnected && !isReconnecting && BraleMex.Online.OnlineManager.Instance != null && BraleMex.Online.OnlineManager.Instance.ConnectionStatus == BraleMex.Online.OnlineConnectionStatus.Connected));
    }
}
