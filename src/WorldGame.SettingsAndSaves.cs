/*
 * Draws the settings screen, opens and restores the locked save session, routes the back action
 * and turns touches into map pan, zoom and tap gestures. The settings screen edits a pending copy
 * of the preferences and commits it only through its apply button, which writes the preferences
 * file, updates live state and saves the match. Save access goes through a lock file beside the
 * save. A save can be restored only after EnsureSaveSessionFor has taken that lock. Touch gestures
 * set an ignoreUiClickUntil window, and every V1Button overload drops clicks inside that window,
 * so a finger lifted after a pan or pinch does not press a button.
 */
using System;
using System.IO;
using UnityEngine;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Runs on every GUI pass, so edits live in pendingPreferences and pendingGuide between
        /// frames. The live preferences change only when the apply button succeeds. Cards are
        /// stacked at y 72, 134, 196, 264 and 332, each placed 4 px below the previous one.
        /// </summary>
        private void DrawSettings()
        {
            // Permission status is refreshed before the update-notification toggle reads it
            // further down, so a change made in system settings shows on the next frame.
            UpdateNotificationService.Instance?.UpdatePermissionStatusFromSystem();
            // The snapshot is taken only while pendingPreferences is null, so later frames keep
            // the user's unsaved toggles. With no preferences loaded, defaults are created first.
            if (pendingPreferences == null)
            {
                if (preferences == null)
                {
                    preferences = new GamePreferences();
                }
                // Editing a copy keeps the live preferences untouched until apply. pendingGuide is
                // held apart and written into the copy on apply.
                pendingPreferences = preferences.Copy();
                pendingGuide = preferences.guideEnabled;
            }

            // Styles are cloned so that setting overflow clipping does not change shared styles.
            // The v1 styles fall back to the basic label and small styles when they are null.
            GUIStyle titleStyle = new GUIStyle(v1Body ?? label) { clipping = TextClipping.Overflow };
            GUIStyle hintStyle = new GUIStyle(v1Small ?? small) { clipping = TextClipping.Overflow };
            Color outline = new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.4f);

            Rect guideCard = new Rect(28f, 72f, 744f, 58f);
            Fill(guideCard, V1Theme.InsetDark);
            DrawRectOutline(guideCard, outline, 1f);
            AtlasGraphics.Label(new Rect(guideCard.x + 16f, guideCard.y + 6f, 480f, 24f), "Yönlendirmeler", titleStyle);
            AtlasGraphics.Label(new Rect(guideCard.x + 16f, guideCard.y + 30f, 480f, 24f), "Uygun bölgeleri, hedef seçeneklerini ve hamle adımlarını gösterir.", hintStyle);
            Rect guideToggle = new Rect(guideCard.xMax - 180f, guideCard.y + 9f, 164f, 40f);
            // Gold marks a setting that is on and dark marks one that is off. The same rule is
            // used for every toggle and pace button on this screen.
            GUIStyle guideStyle = pendingGuide ? (v1BtnGold ?? button) : (v1BtnDark ?? button);
            if (V1Button(guideToggle, pendingGuide ? "Açık" : "Kapalı", guideStyle))
            {
                PlayCue(GameCue.Select);
                pendingGuide = !pendingGuide;
            }

            Rect motionCard = new Rect(28f, 134f, 744f, 58f);
            Fill(motionCard, V1Theme.InsetDark);
            DrawRectOutline(motionCard, outline, 1f);
            AtlasGraphics.Label(new Rect(motionCard.x + 16f, motionCard.y + 6f, 480f, 24f), "Hareketi Azalt", titleStyle);
            AtlasGraphics.Label(new Rect(motionCard.x + 16f, motionCard.y + 30f, 480f, 24f), "Zar beklemesini, geçiş gecikmelerini ve kamera efektlerini atlar.", hintStyle);
            Rect motionToggle = new Rect(motionCard.xMax - 180f, motionCard.y + 9f, 164f, 40f);
            GUIStyle motionStyle = pendingPreferences.reducedMotion ? (v1BtnGold ?? button) : (v1BtnDark ?? button);
            if (V1Button(motionToggle, pendingPreferences.reducedMotion ? "Açık" : "Kapalı", motionStyle))
            {
                PlayCue(GameCue.Select);
                pendingPreferences.reducedMotion = !pendingPreferences.reducedMotion;
            }

            Rect paceCard = new Rect(28f, 196f, 744f, 64f);
            Fill(paceCard, V1Theme.InsetDark);
            DrawRectOutline(paceCard, outline, 1f);
            AtlasGraphics.Label(new Rect(paceCard.x + 16f, paceCard.y + 6f, 712f, 22f), "Bilgisayarın Hamle Hızı (Klasik / Taktik Birlikler)", titleStyle);
            // The labels show the classic and tactical delays, but only the index 0 to 2 is stored
            // in aiPace.
            string[] paceLabels = new string[] { "Hızlı (0.25s / 0.5s)", "Normal (0.65s / 1.2s)", "Sakin (1.30s / 2.0s)" };
            // The inner width is 744 − 2×16 = 712. Three buttons with two 10 px gaps give (712 −
            // 20) / 3 ≈ 230.667 each, so the row fills the card exactly.
            float paceWidth = 230.66667f;
            for (int pace = 0; pace < 3; pace++)
            {
                GUIStyle paceBase = pendingPreferences.aiPace == pace ? (v1BtnGold ?? button) : (v1BtnDark ?? button);
                GUIStyle paceStyle = new GUIStyle(paceBase) { padding = new RectOffset(6, 6, 3, 3), clipping = TextClipping.Overflow };
                // For pace 2, x = 28 + 16 + 2×240.667 ≈ 525.33 and the button ends at 756, which
                // is the card's xMax minus its 16 px margin.
                if (V1Button(new Rect(paceCard.x + 16f + pace * (paceWidth + 10f), paceCard.y + 27f, paceWidth, 32f), paceLabels[pace], paceStyle))
                {
                    PlayCue(GameCue.Select);
                    pendingPreferences.aiPace = pace;
                }
            }

            Rect volumeCard = new Rect(28f, 264f, 744f, 64f);
            Fill(volumeCard, V1Theme.InsetDark);
            DrawRectOutline(volumeCard, outline, 1f);
            AtlasGraphics.Label(new Rect(volumeCard.x + 16f, volumeCard.y + 6f, 200f, 24f), "Ses Düzeyi", titleStyle);
            // The volume is shown as a rounded percentage, so a value of 0.426 displays as %43.
            int volumePercent = Mathf.RoundToInt(pendingPreferences.soundVolume * 100f);
            AtlasGraphics.Label(new Rect(volumeCard.x + 16f, volumeCard.y + 32f, 80f, 24f), "%" + volumePercent.ToString(), hintStyle);
            // The slider writes into the pending value every frame, clamped to 0–1.
            pendingPreferences.soundVolume = GUI.HorizontalSlider(new Rect(volumeCard.x + 100f, volumeCard.y + 32f, 460f, 24f), pendingPreferences.soundVolume, 0f, 1f);
            // gameAudio is checked after the button call, so the button is still drawn when there
            // is no audio. The preview uses the unsaved pending volume.
            if (V1Button(new Rect(volumeCard.xMax - 160f, volumeCard.y + 13f, 144f, 38f), "Dinle", v1BtnDark ?? button) && gameAudio != null)
            {
                gameAudio.Play(GameCue.Place, pendingPreferences.soundVolume);
            }

            Rect updateCard = new Rect(28f, 332f, 744f, 58f);
            Fill(updateCard, V1Theme.InsetDark);
            DrawRectOutline(updateCard, outline, 1f);
            AtlasGraphics.Label(new Rect(updateCard.x + 16f, updateCard.y + 6f, 480f, 24f), "Güncelleme Bildirimleri", titleStyle);
            AtlasGraphics.Label(new Rect(updateCard.x + 16f, updateCard.y + 30f, 480f, 24f), "Yeni bir sürüm yayınlandığında bildirim al.", hintStyle);
            Rect updateToggle = new Rect(updateCard.xMax - 180f, updateCard.y + 9f, 164f, 40f);
            GUIStyle updateStyle = pendingPreferences.updateNotificationsEnabled ? (v1BtnGold ?? button) : (v1BtnDark ?? button);
            if (V1Button(updateToggle, pendingPreferences.updateNotificationsEnabled ? "Açık" : "Kapalı", updateStyle))
            {
                PlayCue(GameCue.Select);
                // Turning notifications on depends on the system permission. Denied opens a help
                // modal and not-yet-asked opens an info modal, and neither sets the flag. Any
                // other status, or a missing service, enables the flag directly. Turning it off
                // always takes effect at once.
                if (!pendingPreferences.updateNotificationsEnabled)
                {
                    UpdateNotificationService service = UpdateNotificationService.Instance;
                    if (service != null && service.PermissionStatus == UpdateNotificationService.PermissionState.Denied)
                    {
                        modal = "notificationDeniedHelp";
                    }
                    else if (service != null && service.PermissionStatus == UpdateNotificationService.PermissionState.NotDetermined)
                    {
                        modal = "notificationPermissionInfo";
                    }
                    else
                    {
                        pendingPreferences.updateNotificationsEnabled = true;
                    }
                }
                else
                {
                    pendingPreferences.updateNotificationsEnabled = false;
                }
            }

            Rect versionCard = GetSettingsVersionCardRect();
            Fill(versionCard, V1Theme.InsetDark);
            DrawRectOutline(versionCard, outline, 1f);
            AtlasGraphics.Label(new Rect(versionCard.x + 16f, versionCard.y + 6f, 480f, 24f), "Dunya Klasik v0.11.9 (Derleme 32)", titleStyle);
            AtlasGraphics.Label(new Rect(versionCard.x + 16f, versionCard.y + 30f, 480f, 24f), "Protokol: v5  ·  Platform: " + (IsMobilePlatform ? "Android" : "Windows"), hintStyle);
            // The button style falls back from the small menu style to the dark style to the plain
            // button.
            if (V1Button(GetSettingsVersionButtonRect(versionCard), "Sürümü Denetle", v1MenuBtnSmall ?? v1BtnDark ?? button))
            {
                PlayCue(GameCue.Select);
                TriggerVersionCheck(null);
            }

            // The status line shows one message, in this priority: settings error, then save
            // warning, then the recovery notice, then the default hint.
            string status = !string.IsNullOrEmpty(settingsError) ? settingsError
                : !string.IsNullOrEmpty(saveWarning) ? saveWarning
                : saveRecovered ? "Maç sağlam yedekten kurtarıldı; okunamayan dosyanın kopyası saklandı."
                : "Seçtiğin ayarlar sonraki oyun açılışlarında korunur.";
            GUIStyle statusStyle = new GUIStyle(hintStyle) { alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Overflow };
            // Errors and save warnings are drawn in the red team colour and other messages in the
            // secondary text colour.
            statusStyle.normal.textColor = !string.IsNullOrEmpty(settingsError) || !string.IsNullOrEmpty(saveWarning) ? V1Theme.RedTeam : V1Theme.TextSecondary;
            // When a save warning is shown, the label narrows to 480 px to leave room for the
            // retry button at x 530.
            AtlasGraphics.Label(new Rect(28f, 456f, string.IsNullOrEmpty(saveWarning) ? 744f : 480f, 24f), status, statusStyle);
            if (!string.IsNullOrEmpty(saveWarning))
            {
                if (V1Button(new Rect(530f, 452f, 242f, 30f), "Kaydetmeyi yeniden dene", v1BtnDark ?? button))
                {
                    Save();
                }
            }

            // Apply runs in this order: copy the guide flag in, validate, write the file (skipped
            // in Preview), replace the live preferences, push the guide flag to the match, sync
            // the notification service, save, then close. If Validate or Write throws, the
            // assignment to preferences is never reached, so the earlier preferences stay live.
            if (V1Button(new Rect(28f, 484f, 362f, 50f), "Ayarları Uygula", v1BtnCoral ?? button))
            {
                try
                {
                    pendingPreferences.guideEnabled = pendingGuide;
                    pendingPreferences.Validate();
                    if (!Preview)
                    {
                        PreferencesFile.Write(preferencesPath, pendingPreferences);
                    }
                    // A second Copy keeps the live and pending objects from being the same
                    // instance.
                    preferences = pendingPreferences.Copy();
                    if (model != null && model.State != null)
                    {
                        model.State.guideEnabled = pendingGuide;
                    }
                    if (UpdateNotificationService.Instance != null)
                    {
                        UpdateNotificationService.Instance.SyncPreferences(preferences);
                        UpdateNotificationService.Instance.SetNotificationsEnabled(preferences.updateNotificationsEnabled);
                    }
                    Save();
                    CloseModal();
                    Notify("Oyun ayarları uygulandı.");
                }
                catch (Exception)
                {
                    settingsError = "Ayarlar kaydedilemedi. Önceki tercihler korundu; yeniden deneyebilirsin.";
                }
            }
            if (V1Button(new Rect(410f, 484f, 362f, 50f), "Oyunu Kapat", v1BtnDark ?? button))
            {
                RequestExit();
            }
        }

        public bool UnresolvedSave => unresolvedSave;

        /// <summary>
        /// The mode marker sits in the save file's directory. When savePath is empty it sits in
        /// persistentDataPath instead.
        /// </summary>
        public string ActiveModeFilePath => Path.Combine(!string.IsNullOrEmpty(savePath) ? Path.GetDirectoryName(savePath) : Application.persistentDataPath, "active-local-mode.txt");

        /// <summary>
        /// The getter accepts only "tactical" or "classic" after trimming and lower-casing, so "
        /// Tactical\n" yields "tactical". Read errors are swallowed. With no valid marker, the mode
        /// is inferred from the saves: a tactical save with no classic save gives tactical, and any
        /// other case gives classic.
        /// </summary>
        public string ActiveLocalMode
        {
            get
            {
                try
                {
                    if (File.Exists(ActiveModeFilePath))
                    {
                        string mode = File.ReadAllText(ActiveModeFilePath).Trim().ToLowerInvariant();
                        if (mode == "tactical" || mode == "classic")
                        {
                            return mode;
                        }
                    }
                }
                catch
                {
                }
                if (File.Exists(TacticalSavePath) && !File.Exists(savePath))
                {
                    return "tactical";
                }
                return "classic";
            }
            // The setter writes the value unchanged, and the getter ignores anything other than
            // the two known modes. It creates the directory first. Failures are logged and not
            // thrown.
            set
            {
                try
                {
                    string directory = Path.GetDirectoryName(ActiveModeFilePath);
                    if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }
                    File.WriteAllText(ActiveModeFilePath, value);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("FAILED_WRITE_ACTIVE_MODE " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Takes the lock file targetSavePath + ".lock". If that same lock is already held, it
        /// returns true without reopening it. Otherwise any held session is disposed before the new
        /// one is opened, so at most one lock is held. If opening throws, no session is held,
        /// saveBusy is set, the saveBusy modal opens and the method returns false.
        /// </summary>
        public bool EnsureSaveSessionFor(string targetSavePath)
        {
            string lockPath = targetSavePath + ".lock";
            if (saveSession != null && currentSaveSessionLockPath == lockPath)
            {
                return true;
            }
            try
            {
                if (saveSession != null)
                {
                    saveSession.Dispose();
                    saveSession = null;
                    currentSaveSessionLockPath = null;
                }
                saveSession = new SaveSession(lockPath);
                currentSaveSessionLockPath = lockPath;
                saveBusy = false;
                return true;
            }
            catch (Exception ex)
            {
                saveBusy = true;
                modal = "saveBusy";
                Debug.LogWarning("WORLD_SESSION_UNAVAILABLE " + ex.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// Does nothing when no session is held, so calling it again is harmless.
        /// </summary>
        public void ReleaseSaveSession()
        {
            if (saveSession != null)
            {
                saveSession.Dispose();
                saveSession = null;
                currentSaveSessionLockPath = null;
            }
        }

        /// <summary>
        /// Loads the tactical save only when the mode is tactical and that file exists, and
        /// otherwise loads savePath. The lock is taken before loading, and nothing is loaded if the
        /// lock fails. A loaded state is restored. Files that exist but give no state raise the
        /// saveError modal. No files at all open the welcome modal. It returns true whenever the
        /// lock was obtained, even if loading failed.
        /// </summary>
        private bool OpenSaveSession()
        {
            string path = ActiveLocalMode == "tactical" && File.Exists(TacticalSavePath) ? TacticalSavePath : savePath;
            if (!EnsureSaveSessionFor(path))
            {
                return false;
            }
            saveBusy = false;
            SaveLoadResult result = WorldSave.Load(path, map);
            if (result.state != null)
            {
                RestoreGameSession(result.state, result.recovered);
            }
            else if (result.filesExist)
            {
                unresolvedSave = true;
                modal = "saveError";
            }
            else
            {
                unresolvedSave = false;
                modal = "welcome";
            }
            RefreshSaveCache();
            return true;
        }

        /// <summary>
        /// Puts every tactical battle field back to its starting value. A round of -1 means no
        /// round has run yet.
        /// </summary>
        private void ResetTacticalBattleControllerState()
        {
            tacticalMapEngagement = null;
            tacticalBattleState = null;
            tacticalAttackerRoster = null;
            tacticalDefenderRoster = null;
            tacticalPreviewState = null;
            tacticalSubState = TacticalBattleSubState.Setup;
            tacticalAutoPlay = false;
            tacticalAutoStepTriggered = false;
            tacticalShowDetailsModal = false;
            tacticalErrorMessage = null;
            tacticalAttackerScroll = Vector2.zero;
            tacticalDefenderScroll = Vector2.zero;
            tacticalLogScroll = Vector2.zero;
            tacticalModalScroll = Vector2.zero;
            tacticalLastExecutedRound = -1;
            tacticalBotPresentationPaused = false;
            tacticalInitialWaitElapsed = 0f;
            tacticalResultTimer = 0f;
            ResetVisualAnimationState(true);
        }

        /// <summary>
        /// Resets tactical UI state first so nothing carries over from the previous match. An
        /// unconfirmed tactical engagement with an id and a source region above 0 is rehydrated,
        /// and the method returns early, skipping the screen change, modal choice and notice.
        /// Otherwise the modal is chosen as follows: a winner gives victory; a pending capture
        /// advance opens the advance dialog for humans and no modal for bots; a hot-seat match past
        /// turn 1 gives handoff; anything else gives no modal.
        /// </summary>
        private void RestoreGameSession(MatchState state, bool recovered = false)
        {
            ResetTacticalBattleControllerState();
            model.Restore(state);
            unresolvedSave = false;
            saveRecovered = recovered;
            touchInspectedRegion = -1;
            hovered = -1;
            ClearAttackTrail();
            if (state.isTacticalBirlikMatch && state.activeEngagement != null && !string.IsNullOrEmpty(state.activeEngagement.engagementId) && state.activeEngagement.sourceRegion > 0 && !state.activeEngagement.isConfirmed)
            {
                RehydrateTacticalEngagement(state.activeEngagement);
                return;
            }
            screenState = ScreenState.Gameplay;
            if (model.State.winner >= 0)
            {
                modal = "victory";
            }
            else if (model.State.advanceSource > 0)
            {
                selected = model.State.advanceSource;
                target = model.State.advanceTarget;
                if (model.IsBot(model.State.player))
                {
                    modal = "";
                }
                else
                {
                    OpenCaptureAdvance();
                }
            }
            else if (!model.State.computerOpponent && model.State.turn > 1)
            {
                modal = "handoff";
            }
            else
            {
                modal = "";
            }
            Notify(recovered ? "Ana kayıt okunamadı; sağlam yedekten maça dönüldü." : "Kayıtlı maçına devam ediyorsun.");
        }

        private void DrawSaveBusy()
        {
            AtlasGraphics.Label(new Rect(28f, 112f, 744f, 200f), "Maç kaydı şu an kullanılamıyor.\n\nBaşka bir oyun penceresi açıksa önce onu kapat. Bu pencere mevcut maç dosyasına yazmadı.", v1Body ?? label);
            // OpenSaveSession runs only when the button was clicked. On success the saved random
            // state is prepared and then the match is saved.
            if (Button(new Rect(28f, 342f, 744f, 56f), "Yeniden dene", true) && OpenSaveSession())
            {
                model.PrepareSavedRandom();
                Save();
            }
        }

        /// <summary>
        /// The order of checks matters. A busy save, then an unresolved save, take precedence over
        /// every screen. With an unresolved save, the first back shows saveError and a second back
        /// quits.
        /// </summary>
        public void HandleBack()
        {
            if (modal == "saveBusy")
            {
                Application.Quit();
                return;
            }
            if (unresolvedSave)
            {
                if (modal == "saveError")
                {
                    Application.Quit();
                    return;
                }
                modal = "saveError";
                return;
            }
            if (screenState == ScreenState.OnlineLobby)
            {
                HandleOnlineBack();
                return;
            }
            if (screenState == ScreenState.Setup)
            {
                showPlayOptions = false;
                screenState = ScreenState.MainMenu;
                return;
            }
            if (screenState == ScreenState.MainMenu)
            {
                if (modal != "")
                {
                    // While the mandatory update is not cleared, back on the update dialogs exits
                    // instead of dismissing them.
                    if (!IsMandatoryUpdateCleared() && (modal == "startupUpdateDialog" || modal == "updateCheck"))
                    {
                        RequestExit();
                        return;
                    }
                    CloseModal();
                    return;
                }
                if (showPlayOptions)
                {
                    showPlayOptions = false;
                    return;
                }
                RequestExit();
                return;
            }
            if (screenState == ScreenState.Gameplay)
            {
                if (modal == "pause")
                {
                    CloseModal();
                    return;
                }
                // A back during the battle reveal delay only skips the delay, by zeroing
                // battleRevealAt.
                if (modal == "battle" && Time.unscaledTime < battleRevealAt)
                {
                    battleRevealAt = 0f;
                    return;
                }
                // When a bot defends and no roll has been made yet, back triggers the roll right
                // away.
                if (modal == "battle" && battleFlow == BattleFlowState.DefenderPreRoll && battle == null && model != null && battleSource > 0 && model.IsBot(model.State.owners[battleSource]))
                {
                    timingMeterStopped = false;
                    ExecuteBattleRoll();
                    return;
                }
                // With no modal open, back opens pause and clears previousModal.
                if (modal == "")
                {
                    previousModal = "";
                    modal = "pause";
                    return;
                }
                CloseModal();
                return;
            }
            CloseModal();
        }

        /// <summary>
        /// A started value below 0 means the feedback has not begun yet. Stamping the time means
        /// the cue plays only once per feedback.
        /// </summary>
        private void StartDeferredFeedback()
        {
            if (lastFeedback != null && lastFeedback.started < 0f)
            {
                lastFeedback.started = Time.unscaledTime;
                PlayMovementCue(lastFeedback.kind);
            }
        }

        /// <summary>
        /// Board mouse input is ignored while any touch is active and until ignoreBoardMouseUntil
        /// passes. UpdateMapTouch sets that to 0.2 s after the last touch frame.
        /// </summary>
        private bool SuppressBoardMouse => Input.touchCount > 0 || Time.unscaledTime < ignoreBoardMouseUntil;

        public bool SuppressBoardMouseForTest => SuppressBoardMouse;

        public void SetIgnoreBoardMouseUntilForTest(float time)
        {
            ignoreBoardMouseUntil = time;
        }

        /// <summary>
        /// Maps a screen point onto a 1600×900 canvas fitted into the safe area by the smaller
        /// ratio, with y flipped to point down. For example, a 3200×1800 safe area at the origin
        /// gives scale 2, and screen point (800, 300) becomes (400, 750). The 0.0001 floor avoids
        /// dividing by zero on an empty safe area.
        /// </summary>
        private Vector2 CanvasPoint(Vector2 screenPoint)
        {
            Rect safeArea = Screen.safeArea;
            float scale = Mathf.Max(0.0001f, Mathf.Min(safeArea.width / 1600f, safeArea.height / 900f));
            return new Vector2((screenPoint.x - safeArea.x) / scale, (safeArea.yMax - screenPoint.y) / scale);
        }

        /// <summary>
        /// A gesture may start only on the board. On mobile with atlas graphics, it may not start
        /// over the map controls or the fortify status. It also may not start over the conquest
        /// banner while the banner is shown.
        /// </summary>
        private bool CanStartMapTouch(Vector2 point)
        {
            if (!board.Contains(point))
            {
                return false;
            }
            if (AtlasGraphics.Available && IsMobilePlatform && AtlasMobileLayout.MapControlContains(board.xMax + 16f, point))
            {
                return false;
            }
            if (AtlasGraphics.Available && IsMobilePlatform && AtlasFortifyStatusContains(point))
            {
                return false;
            }
            if (Time.unscaledTime < conquestBannerUntil && BattleLayout.GetConquestBannerRect(board).Contains(point))
            {
                return false;
            }
            return true;
        }

        public bool CanStartMapTouchForTest(Vector2 point)
        {
            return CanStartMapTouch(point);
        }

        /// <summary>
        /// Any touch this frame arms the board mouse suppression and ends a mouse drag. An open
        /// modal, or a board with no width yet, cancels the gesture. Touch positions are converted
        /// to canvas coordinates before stepping.
        /// </summary>
        private void UpdateMapTouch()
        {
            int touchCount = Input.touchCount;
            if (touchCount > 0)
            {
                ignoreBoardMouseUntil = Time.unscaledTime + 0.2f;
                dragging = false;
            }
            if (modal != "" || board.width <= 0f)
            {
                mapTouch.Cancel();
                return;
            }
            MapContact[] contacts = new MapContact[touchCount];
            for (int i = 0; i < touchCount; i++)
            {
                Touch touch = Input.GetTouch(i);
                contacts[i] = new MapContact
                {
                    id = touch.fingerId,
                    position = CanvasPoint(touch.position),
                    began = touch.phase == TouchPhase.Began,
                    ended = touch.phase == TouchPhase.Ended,
                    cancelled = touch.phase == TouchPhase.Canceled
                };
            }
            StepMapTouch(contacts);
        }

        /// <summary>
        /// Repeats the modal and board guard because this method is public and can be called
        /// without UpdateMapTouch.
        /// </summary>
        public void StepMapTouch(MapContact[] contacts)
        {
            if (modal != "" || board.width <= 0f)
            {
                mapTouch.Cancel();
                return;
            }
            MapGestureChange change = mapTouch.Step(contacts, CanStartMapTouch, 7f);
            if (!change.consumed)
            {
                return;
            }
            // Zoom is multiplied around the anchor, taken relative to the board origin. Both zoom
            // and pan then block UI clicks for 0.15 s, and the V1Button helpers honour that
            // window.
            if (!Mathf.Approximately(change.zoomFactor, 1f))
            {
                MapNavigation.ZoomAt(board, change.zoomAnchor - board.position, zoom * change.zoomFactor, ref zoom, ref pan);
                ignoreUiClickUntil = Time.unscaledTime + 0.15f;
            }
            if (change.panDelta != Vector2.zero)
            {
                pan += change.panDelta;
                ClampPan(board);
                ignoreUiClickUntil = Time.unscaledTime + 0.15f;
            }
            // A tap on a region while the computer is playing, or during the opponent's online
            // turn, only inspects and highlights the region. On the player's own turn it selects
            // the region. A tap on no region clears both.
            if (change.tap)
            {
                int region = RegionAt(board, MapRect(board), change.tapPosition, true);
                if (region > 0)
                {
                    if (ComputerTurn || (isOnlineMatch && !IsOnlineMyTurn()))
                    {
                        touchInspectedRegion = region;
                        hovered = region;
                        return;
                    }
                    touchInspectedRegion = -1;
                    SelectRegion(region);
                    return;
                }
                touchInspectedRegion = -1;
                hovered = -1;
            }
        }

        /// <summary>
        /// Shrinks the font one point at a time until the unwrapped text fits maxWidth or minSize
        /// is reached. It may return minSize even when the text is still too wide. Empty text or a
        /// null style returns startSize unchanged.
        /// </summary>
        private int GetAdaptiveFontSize(string text, GUIStyle baseStyle, float maxWidth, int startSize = 18, int minSize = 9)
        {
            if (string.IsNullOrEmpty(text) || baseStyle == null)
            {
                return startSize;
            }
            GUIStyle style = new GUIStyle(baseStyle) { fontSize = startSize, wordWrap = false };
            while (style.fontSize > minSize && style.CalcSize(new GUIContent(text)).x > maxWidth)
            {
                style.fontSize--;
            }
            return style.fontSize;
        }

        /// <summary>
        /// The button is always drawn so it stays visible. A click inside the post-gesture window
        /// is dropped.
        /// </summary>
        private bool V1Button(Rect r, string text, GUIStyle style)
        {
            bool clicked = AtlasGraphics.Button(r, text, style);
            if (Time.unscaledTime < ignoreUiClickUntil)
            {
                return false;
            }
            return clicked;
        }

        /// <summary>
        /// GUI.enabled is combined with the outer value so a disabled scope stays disabled, then
        /// restored afterwards. The result is also ANDed with enabled, so a disabled button never
        /// reports a click.
        /// </summary>
        private bool V1Button(Rect r, string text, GUIStyle style, bool enabled)
        {
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled & enabled;
            bool clicked = V1Button(r, text, style);
            GUI.enabled = wasEnabled;
            return enabled & clicked;
        }

        /// <summary>
        /// Same click filtering as the text overload, for content that carries an image or tooltip.
        /// </summary>
        private bool V1Button(Rect r, GUIContent content, GUIStyle style)
        {
            bool clicked = AtlasGraphics.Button(r, content, style);
            if (Time.unscaledTime < ignoreUiClickUntil)
            {
                return false;
            }
            return clicked;
        }
    }
}
