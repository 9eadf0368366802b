/*
 * Draws the main menu and the match setup screen with Unity's immediate-mode GUI, and holds the
 * menu actions those screens fire. Each draw method runs on every GUI pass. It paints a
 * background, turns input off while a modal is open or the mandatory update check has not cleared,
 * lays out its controls, and draws the modal last so it sits above the disabled content. Most menu
 * buttons call a Trigger method, which passes the matching Perform method to RequestGuardedEntry.
 * The Perform methods change shared fields such as showPlayOptions, screenState, setupConfig and
 * the online flags, and the next pass reads those fields to decide what to draw. The setup screen
 * edits setupConfig in place, then starts either a local team match or the online room-creation
 * flow.
 */
using System;
using System.Linq;
using BraleMex.Online;
using UnityEngine;
using UnityEngine.Networking;

namespace BraleMex
{
    public partial class WorldGame
    {
        /// <summary>
        /// Fallback main menu drawn with fixed pixel offsets. The w and h arguments are the screen
        /// size in GUI units.
        /// </summary>
        private void DrawV1MainMenu(float w, float h)
        {
            if (AtlasGraphics.Available)
            {
                // When the atlas graphics are available, the whole menu is handed to the atlas
                // versions, chosen by platform, and none of the fallback drawing below runs.
                if (IsMobilePlatform) DrawAtlasMobileMenu(w, h); else DrawAtlasMainMenu(w, h);
                return;
            }

            // The offsets center a 1600×900 reference layout on the screen. On 1920×1080, ox is
            // 160 and oy is 90. On a smaller screen they become negative, so the layout is cropped
            // equally on both sides.
            float ox = (w - 1600f) * 0.5f;
            float oy = (h - 900f) * 0.5f;

            // 1) Tam Ekran Arka Plan
            if (V1Theme.MenuBackground != null)
            {
                // ScaleAndCrop fills the whole screen while keeping the texture's aspect ratio,
                // and crops whatever overflows.
                GUI.DrawTexture(new Rect(0, 0, w, h), V1Theme.MenuBackground, ScaleMode.ScaleAndCrop, false);
            }
            else
            {
                Fill(new Rect(0, 0, w, h), V1Theme.DeepBg);
            }

            // On screens wider than 1600, the margin left of the layout is filled with a dark,
            // almost opaque color. The darkening texture then covers 1000 units starting at ox,
            // behind the left panel.
            if (ox > 0)
                Fill(new Rect(0, 0, ox, h), new Color32(3, 20, 28, 245));

            if (V1Theme.MenuDarkeningTex != null)
            {
                GUI.DrawTexture(new Rect(ox, 0, 1000, h), V1Theme.MenuDarkeningTex, ScaleMode.StretchToFill);
            }

            // Any non-empty modal name counts as an open modal. The empty string means none.
            bool locked = modal != "";
            bool oldEnabled = GUI.enabled;
            // The previous GUI.enabled value is saved and ANDed with the lock and update
            // conditions. Every control drawn after this ignores clicks while a modal is open or
            // the mandatory update has not cleared.
            GUI.enabled = oldEnabled && !locked && IsMandatoryUpdateCleared();

            // 3. Sol Panel (Başlık, slogan ve oyun modu butonları)
            AtlasGraphics.Label(new Rect(ox + 88, oy + 84, 440, 20), "Dünya stratejisi", v1MenuTopTitle);
            AtlasGraphics.Label(new Rect(ox + 88, oy + 116, 660, 86), "Dünya Klasik", v1MenuMainTitle);
            AtlasGraphics.Label(new Rect(ox + 91, oy + 190, 440, 30), "", v1MenuSubtitle);

            // Slogan
            AtlasGraphics.Label(new Rect(ox + 88, oy + 241, 440, 28), "Takımını kur. Dünyaya hükmet.", v1MenuSlogan);

            // The theme's serif font is optional. Without it, the menu cards fall back to the
            // regular font.
            Font serif = V1Theme.SerifFont ?? v1Font;

            // showPlayOptions switches between the main button list and the play choice panel. The
            // Play card sets it, and the back link and both play options clear it.
            if (!showPlayOptions)
            {
                Rect oynaRect = GetMainMenuOynaRect(ox, oy);
                // The action in each card branch runs only when DrawV1MenuCard returns true for
                // that card in this pass.
                if (DrawV1MenuCard(oynaRect, "Oyna", "Arkadaşlarınla veya aynı cihazda",
                    v1MenuBtnOyna, serif, 26, FontStyle.Normal, new Color32(16, 21, 27, 255),
                    v1Font, 14, FontStyle.Normal, new Color32(40, 48, 59, 255), "›", true))
                {
                    TriggerMenuOynaChoice();
                }

                OnlineSavedSession pending;
                int pendingSeconds;
                // Reports whether an online session is still pending, and how many seconds remain
                // for it.
                bool hasOnlinePending = BraleMex.Online.OnlineSessionStorage.HasPendingSession(out pending, out pendingSeconds);
                bool hasLocalSave = cachedSaveExists;
                bool hasBothSaves = cachedClassicExists && cachedTacticalExists;
                // canResume is true when an online session and a local save both exist, or when
                // there is no online session but a local save exists and both mode saves are
                // present. Example: a classic save alone with no online session gives false. The
                // flag is passed to the rect helpers for the buttons below the resume card.
                bool canResume = (hasOnlinePending && hasLocalSave) || (!hasOnlinePending && hasLocalSave && hasBothSaves);

                Rect resumeRect = GetMainMenuResumeRect(ox, oy);
                if (hasOnlinePending)
                {
                    // A positive countdown is shown as seconds left. At zero or below, the caption
                    // says a bot has taken over the seat.
                    string captionPending = pendingSeconds > 0
                        ? string.Format("Oda: {0} · {1} · Kalan: {2}s", pending.roomCode, pending.playerName, pendingSeconds)
                        : "Oda: " + pending.roomCode + " · " + pending.playerName + " · Bot devraldı";
                    if (DrawV1MenuCard(resumeRect, "Çevrimiçi maçına dön", captionPending,
                        v1MenuCardDark, v1Font, 19, FontStyle.Bold, V1Theme.MenuTextPrimary,
                        v1Font, 14, FontStyle.Normal, new Color32(175, 196, 200, 255), null, true))
                    {
                        OnlineSavedSession checkSess;
                        int checkSecs;
                        // The session is queried again when the card is clicked. The match resumes
                        // only if a session still exists with the same room code; otherwise the
                        // player is told it has expired.
                        if (BraleMex.Online.OnlineSessionStorage.HasPendingSession(out checkSess, out checkSecs) && checkSess.roomCode == pending.roomCode)
                        {
                            PlayCue(GameCue.Select);
                            ResumeSavedOnlineSession(checkSess);
                        }
                        else
                        {
                            Notify("Çevrimiçi oturumun süresi doldu. Lütfen yeni bir maç başlatın.");
                        }
                    }

                    // While an online session is pending, a local save is offered only as a
                    // smaller link under the online card.
                    if (hasLocalSave)
                    {
                        Rect linkRect = GetMainMenuLocalLinkRect(ox, oy);
                        if (AtlasGraphics.Button(linkRect, "Aynı cihazdaki kayıtlı maçı aç", v1MenuSubLink))
                        {
                            LoadLocalSaveFromMenu();
                        }
                    }
                }
                else if (hasLocalSave)
                {
                    if (DrawV1MenuCard(resumeRect, "Maçına devam et", cachedSaveCaption,
                        v1MenuCardDark, v1Font, 19, FontStyle.Bold, V1Theme.MenuTextPrimary,
                        v1Font, 14, FontStyle.Normal, new Color32(175, 196, 200, 255), null, true))
                    {
                        LoadLocalSaveFromMenu();
                    }

                    // The link to switch modes appears only when both the classic and the tactical
                    // save exist.
                    if (hasBothSaves)
                    {
                        Rect switchLinkRect = GetMainMenuLocalLinkRect(ox, oy);
                        // Any ActiveLocalMode other than "tactical" counts as classic here, so the
                        // link then switches to tactical.
                        string otherMode = ActiveLocalMode == "tactical" ? "classic" : "tactical";
                        string otherLabel = ActiveLocalMode == "tactical"
                            ? "Klasik kayıtlı maça geç (" + cachedClassicCaption + ")"
                            : "Taktik Birlikler maçına geç (" + cachedTacticalCaption + ")";

                        if (AtlasGraphics.Button(switchLinkRect, otherLabel, v1MenuSubLink))
                        {
                            LoadLocalSaveFromMenu(otherMode);
                        }
                    }
                }
                else
                {
                    // A disabled placeholder card. Its last argument is false and its return value
                    // is ignored, so clicking it does nothing.
                    DrawV1MenuCard(resumeRect, "Henüz kayıtlı maç yok", "İlk maçını Oyna ile başlatabilirsin.",
                        v1MenuCardDisabled, v1Font, 19, FontStyle.Bold, V1Theme.MenuTextDisabled,
                        v1Font, 14, FontStyle.Normal, new Color(V1Theme.MenuTextDisabled.r, V1Theme.MenuTextDisabled.g, V1Theme.MenuTextDisabled.b, 0.8f), null, false);
                }

                Rect helpRect = GetMainMenuHelpRect(ox, oy, canResume);
                if (AtlasGraphics.Button(helpRect, "Nasıl oynanır", v1MenuBtnSmall))
                {
                    PlayCue(GameCue.Select);
                    // previousModal is cleared before Help or Settings opens from the main menu,
                    // so neither panel starts with an earlier modal recorded.
                    previousModal = "";
                    OpenHelp();
                }

                Rect settingsRect = GetMainMenuSettingsRect(ox, oy, canResume);
                if (AtlasGraphics.Button(settingsRect, "Ayarlar", v1MenuBtnSmall))
                {
                    PlayCue(GameCue.Select);
                    previousModal = "";
                    OpenSettings();
                }

                // The Exit button is hidden on Android, or when the test flag forces the Android
                // layout. The same flag goes to the version-check rect helper.
                bool isAndroidMode = (Application.platform == RuntimePlatform.Android || s_ForceAndroidLayoutForTest);
                if (!isAndroidMode)
                {
                    Rect exitRect = GetMainMenuExitRect(ox, oy, canResume);
                    if (AtlasGraphics.Button(exitRect, "Çıkış", v1MenuExitLink))
                    {
                        PlayCue(GameCue.Select);
                        RequestExit();
                    }
                }

                Rect versionCheckRect = GetMainMenuVersionCheckRect(ox, oy, canResume, isAndroidMode);
                if (AtlasGraphics.Button(versionCheckRect, "Sürümü Denetle", v1MenuBtnSmall))
                {
                    PlayCue(GameCue.Select);
                    previousModal = "";
                    // Starts a version check with a null argument, from the main menu with no
                    // previous modal.
                    TriggerVersionCheck(null);
                }
            }
            else
            {
                // Choice panel shown after Play is pressed. It replaces the main button list until
                // an option or the back link is chosen.
                GUI.Box(GetMainMenuChoicePanelRect(ox, oy), GUIContent.none, v1MenuChoicePanel);
                AtlasGraphics.Label(GetMainMenuChoiceTitleRect(ox, oy), "Nasıl oynamak istersin?", v1MenuPanelTitle);
                AtlasGraphics.Label(GetMainMenuChoiceSubtitleRect(ox, oy), "İster uzaktan bağlan, ister aynı ekranı paylaş.", v1MenuPanelSubtitle);

                Rect opt1Rect = GetMainMenuChoiceOption1Rect(ox, oy);
                if (DrawV1MenuCard(opt1Rect, "Arkadaşlarınla çevrimiçi", "Ayrı cihazlarda 3 kişi, 3 bota karşı",
                    v1MenuOptionOnline, serif, 20, FontStyle.Bold, V1Theme.MenuTextPrimary,
                    v1Font, 14, FontStyle.Normal, new Color32(188, 208, 212, 255), null, true))
                {
                    TriggerMenuOptionOnline();
                }

                Rect opt2Rect = GetMainMenuChoiceOption2Rect(ox, oy);
                if (DrawV1MenuCard(opt2Rect, "Aynı cihazda", "1v1, 2v2, 3v3 veya özel maç",
                    v1MenuOptionDevice, serif, 20, FontStyle.Bold, V1Theme.MenuTextPrimary,
                    v1Font, 14, FontStyle.Normal, new Color32(188, 208, 212, 255), null, true))
                {
                    TriggerMenuOptionSameDevice();
                }

                Rect backRect = GetMainMenuChoiceBackRect(ox, oy);
                if (AtlasGraphics.Button(backRect, "‹ Ana menü", v1MenuBackLink))
                {
                    TriggerMenuBackToMain();
                }
            }

            // Bottom footer text
            AtlasGraphics.Label(GetMainMenuBottomSloganRect(ox, oy), "ARKADAŞLARINLA KUR. BİRLİKTE FETHET.", v1MenuBottomSlogan);

            string verInfo;
            Color verColor;
            // The footer text and color follow mandatoryUpdateState. Any state not listed falls to
            // the default case and is shown as up to date in green.
            switch (mandatoryUpdateState)
            {
                case MandatoryUpdateState.Checking:
                    verInfo = string.Format("{0} v{1} (Derleme {2})  ·  ⟳ Sürüm Denetleniyor...", "Dunya Klasik", AppVersionConfig.Version, AppVersionConfig.BuildCode);
                    verColor = new Color32(255, 204, 0, 255);
                    break;
                case MandatoryUpdateState.UpdateRequired:
                    // The remote version is shown only when a check result exists and carries a
                    // non-empty version. Otherwise a fixed word is shown in its place.
                    string rv = (activeUpdateCheckResult != null && !string.IsNullOrEmpty(activeUpdateCheckResult.remoteVersion)) ? activeUpdateCheckResult.remoteVersion : "Yeni";
                    verInfo = string.Format("{0} v{1} (Derleme {2})  ·  ★ Yeni Sürüm Hazır (v{3})", "Dunya Klasik", AppVersionConfig.Version, AppVersionConfig.BuildCode, rv);
                    verColor = new Color32(255, 204, 0, 255);
                    break;
                case MandatoryUpdateState.CheckFailed:
                    verInfo = string.Format("{0} v{1} (Derleme {2})  ·  ⚠ Güncelleme Kontrol Edilemedi", "Dunya Klasik", AppVersionConfig.Version, AppVersionConfig.BuildCode);
                    verColor = new Color32(255, 107, 107, 255);
                    break;
                default:
                    verInfo = string.Format("{0} v{1} (Derleme {2})  ·  ✓ Güncel", "Dunya Klasik", AppVersionConfig.Version, AppVersionConfig.BuildCode);
                    verColor = new Color32(76, 217, 100, 255);
                    break;
            }

            // The style is built lazily, once. Its text color is set again on every pass because
            // the update state can change between passes.
            if (v1MenuVersionInfo == null)
            {
                v1MenuVersionInfo = new GUIStyle(GUI.skin.label) { font = v1Font, fontSize = 13, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft };
            }
            v1MenuVersionInfo.normal.textColor = verColor;
            AtlasGraphics.Label(GetMainMenuVersionInfoRect(ox, oy), verInfo, v1MenuVersionInfo);

            // Notification box
            if (messageUntil > Time.realtimeSinceStartup && !string.IsNullOrEmpty(message))
            {
                // The notification box is shown while messageUntil is still ahead of
                // realtimeSinceStartup, which keeps counting regardless of the game's time scale.
                Rect notifRect = GetMainMenuNotificationRect(ox, oy);
                GUI.Box(notifRect, GUIContent.none, v1MenuNotificationBox);
                AtlasGraphics.Label(notifRect, message, v1MenuNotificationText);
            }

            // GUI.enabled is restored before the modal is drawn, so the modal's own controls stay
            // clickable while the menu behind it is locked.
            GUI.enabled = oldEnabled;

            if (locked)
            {
                // The modal is 800×650, centered on the screen. On 1920×1080 its top-left corner
                // lands at (560, 215).
                DrawModal(new Rect((w - 800) / 2, (h - 650) / 2, 800, 650), w, h);
            }
        }

        // ---------------------------------------------------------------------
        // MENÜ ŞUBELERİ (Oyna) - TRIGGERS
        // ---------------------------------------------------------------------
        public void TriggerMenuOynaChoice()
        {
            // The Perform method is handed to RequestGuardedEntry as a callback, with
            // launchFromModal set to true. Whether and when it runs is decided there.
            RequestGuardedEntry(PerformTriggerMenuOynaChoice, launchFromModal: true);
        }

        public void PerformTriggerMenuOynaChoice()
        {
            PlayCue(GameCue.Select);
            showPlayOptions = true;
        }

        /// <summary>
        /// Going back to the main list is not routed through RequestGuardedEntry. It only plays the
        /// cue and clears the panel flag.
        /// </summary>
        public void TriggerMenuBackToMain()
        {
            PlayCue(GameCue.Select);
            showPlayOptions = false;
        }

        public void TriggerMenuOptionOnline()
        {
            RequestGuardedEntry(PerformTriggerMenuOptionOnline, launchFromModal: true);
        }

        /// <summary>
        /// Prepares the online manager, starts the connect flow at the create-room step, and
        /// switches to the lobby screen. showPlayOptions is cleared so that a later return to the
        /// menu shows the main list.
        /// </summary>
        public void PerformTriggerMenuOptionOnline()
        {
            PlayCue(GameCue.Select);
            InitOnlineManager();
            onlineSubState = OnlineConnectSubState.CreateRoom;
            showPlayOptions = false;
            screenState = ScreenState.OnlineLobby;
        }

        public void TriggerMenuOptionSameDevice()
        {
            RequestGuardedEntry(PerformTriggerMenuOptionSameDevice, launchFromModal: true);
        }

        /// <summary>
        /// Sets up a local match. Player names come from the current model state when it holds
        /// non-empty names; otherwise fixed default names are used. setupConfig is replaced with a
        /// default 2v2 config that carries only the player-1 name, and the screen switches to
        /// Setup.
        /// </summary>
        public void PerformTriggerMenuOptionSameDevice()
        {
            PlayCue(GameCue.Select);
            isOnlineMatch = false;
            isOnlineSetup = false;
            string p1 = (model != null && model.State != null && !string.IsNullOrEmpty(model.State.player1Name))
                ? model.State.player1Name
                : "Elif";
            setupPlayer1Name = p1;
            setupPlayer2Name = (model != null && model.State != null && !string.IsNullOrEmpty(model.State.player2Name))
                ? model.State.player2Name
                : "Kerem";
            setupConfig = MatchConfig.CreateDefault("2v2", p1);
            showPlayOptions = false;
            screenState = ScreenState.Setup;
        }

        /// <summary>
        /// Guarded entry for the tactical battle, following the same pattern as the other menu
        /// triggers.
        /// </summary>
        public void TriggerMenuOptionTacticalBattle()
        {
            RequestGuardedEntry(PerformTriggerMenuOptionTacticalBattle, launchFromModal: true);
        }

        public void PerformTriggerMenuOptionTacticalBattle()
        {
            PlayCue(GameCue.Select);
            showPlayOptions = false;

            // A game object with this exact name goes straight to the tactical battle screen,
            // without building a match config.
            if (gameObject != null && gameObject.name == "TacticalTestRunner")
            {
                screenState = ScreenState.TacticalBattle;
                return;
            }

            // Builds a tactical 1v1 config from newMatchLevel and the current player-1 name, with
            // a fixed default name when the model, its state or the name is null. The config is
            // passed to PerformBeginTeamMatch, the Perform variant that is called directly rather
            // than through a trigger.
            MatchConfig config = MatchConfig.CreateTactical1v1(
                newMatchLevel,
                0,
                model?.State?.player1Name ?? "Elif",
                2
            );

            PerformBeginTeamMatch(config);
        }

        public void ExitTacticalBattleToMenu()
        {
            PlayCue(GameCue.Select);
            showPlayOptions = false;
            screenState = ScreenState.MainMenu;
        }

        /// <summary>
        /// The parameterless overloads pass a null mode. The load then keeps whatever
        /// ActiveLocalMode already is.
        /// </summary>
        public void LoadLocalSaveFromMenu()
        {
            LoadLocalSaveFromMenu(null);
        }

        public void LoadLocalSaveFromMenu(string explicitMode)
        {
            // The lambda captures explicitMode, so the guarded callback loads the mode that was
            // requested at click time.
            RequestGuardedEntry(() => PerformLoadLocalSaveFromMenu(explicitMode), launchFromModal: true);
        }

        public void PerformLoadLocalSaveFromMenu()
        {
            PerformLoadLocalSaveFromMenu(null);
        }

        public void PerformLoadLocalSaveFromMenu(string explicitMode)
        {
            PlayCue(GameCue.Select);
            isOnlineMatch = false;
            try
            {
                if (!string.IsNullOrEmpty(explicitMode))
                {
                    // An explicit mode is written into ActiveLocalMode before loading, so it stays
                    // the active mode even if the load below fails.
                    ActiveLocalMode = explicitMode;
                }

                // The tactical save path is used only when the active mode is tactical and that
                // file exists. In every other case, including tactical mode with no tactical file,
                // the classic savePath is loaded.
                string path = (ActiveLocalMode == "tactical" && System.IO.File.Exists(TacticalSavePath))
                    ? TacticalSavePath : savePath;

                // If EnsureSaveSessionFor returns false, the method stops here with no notice and
                // no state change beyond the mode.
                if (!EnsureSaveSessionFor(path)) return;

                SaveLoadResult load = WorldSave.Load(path, map);
                // There are three outcomes. A loaded state is restored. Files that exist but
                // cannot be read mark the save unresolved and open the saveError modal. No files
                // at all only shows a notice.
                if (load.state != null)
                {
                    RestoreGameSession(load.state, load.recovered);

                    // screenState and unresolvedSave are read after RestoreGameSession, so a
                    // tactical battle screen or an unresolved save set during the restore is not
                    // overwritten with Gameplay.
                    if (screenState != ScreenState.TacticalBattle && !unresolvedSave)
                    {
                        screenState = ScreenState.Gameplay;
                    }

                    if (!unresolvedSave)
                    {
                        PlayCue(GameCue.Turn);
                    }
                }
                else if (load.filesExist)
                {
                    unresolvedSave = true;
                    modal = "saveError";
                    Notify("Kayıt dosyası açılamadı veya bozuk.");
                }
                else
                {
                    Notify("Kayıt dosyası bulunamadı.");
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and shown to the player as an unreadable save. Unlike
                // the filesExist branch, this path does not set unresolvedSave or open a modal.
                Debug.LogWarning("[WorldGame] Kayıt yükleme hatası: " + ex);
                Notify("Kayıt dosyası açılamadı veya bozuk.");
            }
        }
        // ---------------------------------------------------------------------
        // KURULUM EKRANI (Setup Screen)
        // ---------------------------------------------------------------------
        private void DrawV1Setup(float w, float h)
        {
            // Sinematik arka plan
            if (V1Theme.SetupBackground != null)
            {
                // Same cover-and-crop background as the main menu. The plain deep color is used
                // when the setup texture is missing.
                GUI.DrawTexture(new Rect(0, 0, w, h), V1Theme.SetupBackground, ScaleMode.ScaleAndCrop, false);
            }
            else
            {
                Fill(new Rect(0, 0, w, h), V1Theme.DeepBg);
            }

            // A translucent overlay always goes over the background so the setup controls stay
            // readable.
            Fill(new Rect(0, 0, w, h), MatchSetupLayout.ColorBgOverlay);

            bool localLocked = modal != "";
            bool oldEnabled = GUI.enabled;
            GUI.enabled = oldEnabled && !localLocked && IsMandatoryUpdateCleared();

            // The setup screen takes its origin from MatchSetupLayout instead of the main menu's
            // fixed centering formula.
            Vector2 offset = MatchSetupLayout.GetReferenceOffset(w, h);
            float ox = offset.x;
            float oy = offset.y;

            if (setupConfig == null)
            {
                // A fresh default 2v2 config is created lazily when none exists, for example when
                // the online path reaches this screen. It uses the online name in online setup,
                // and copies the remembered bot level and first-player choice into the config.
                setupConfig = MatchConfig.CreateDefault("2v2", isOnlineSetup ? onlinePlayerName : setupPlayer1Name);
                setupConfig.botDifficulty = setupBotLevel;
                setupConfig.firstPlayerChoice = setupFirstPlayer;
            }

            // 1. Üst Marka Logosu ve Odak Başlık Yazısı (24x24 icon + 32px text)
            Rect brandRect = MatchSetupLayout.GetBrandHeaderRect(ox, oy);
            if (V1Theme.IconGlobe != null)
            {
                GUI.DrawTexture(new Rect(brandRect.x, brandRect.y + 2, 24, 24), V1Theme.IconGlobe, ScaleMode.ScaleToFit, true);
            }
            // Each style is a new copy of a shared base style, so its font size, color and
            // alignment changes do not alter the base. The copies are rebuilt on every pass.
            GUIStyle styleBrand = new GUIStyle(v1Heading) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            styleBrand.normal.textColor = MatchSetupLayout.ColorGold;
            AtlasGraphics.Label(new Rect(brandRect.x + 32f, brandRect.y, brandRect.width - 32f, brandRect.height), "DÜNYA  /  MAÇ KURULUMU", styleBrand);

            // 2. Ana Başlık
            Rect titleRect = MatchSetupLayout.GetTitleRect(ox, oy);
            GUIStyle styleTitle = new GUIStyle(v1Title) { fontSize = 40, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            styleTitle.normal.textColor = MatchSetupLayout.ColorTextPrimary;
            AtlasGraphics.Label(titleRect, "MAÇINI KUR", styleTitle);

            // 3. Geri Butonu
            Rect backRect = MatchSetupLayout.GetBackButtonRect(ox, oy);
            GUIStyle btnDarkStyle = new GUIStyle(v1BtnDark) { fontSize = 16, alignment = TextAnchor.MiddleCenter };
            if (V1Button(backRect, "Geri", btnDarkStyle))
            {
                PlayCue(GameCue.Select);
                // Going back from online setup clears the online flag, resets the connect step,
                // and reopens the play choice panel on the menu. Going back from local setup only
                // switches the screen.
                if (isOnlineSetup)
                {
                    isOnlineSetup = false;
                    screenState = ScreenState.MainMenu;
                    onlineSubState = OnlineConnectSubState.CreateRoom;
                    showPlayOptions = true;
                }
                else
                {
                    screenState = ScreenState.MainMenu;
                }
            }

            // 4. MAÇ MODU PRESET BUTONLARI
            string[] presetLabels = new string[] { "1v1", "2v2", "3v3", "Özel" };
            // Index 3, Custom, is the default, so any preset string other than the three named
            // ones highlights Custom.
            int activePresetIndex = 3;
            if (setupConfig.preset == "1v1") activePresetIndex = 0;
            else if (setupConfig.preset == "2v2") activePresetIndex = 1;
            else if (setupConfig.preset == "3v3") activePresetIndex = 2;

            for (int i = 0; i < 4; i++)
            {
                Rect pRect = MatchSetupLayout.GetPresetButtonRect(ox, oy, i);
                bool isActive = (activePresetIndex == i);
                GUIStyle presetBtnStyle = new GUIStyle(isActive ? v1BtnGold : v1BtnDark)
                {
                    fontSize = 17,
                    fontStyle = isActive ? FontStyle.Bold : FontStyle.Normal,
                    alignment = TextAnchor.MiddleCenter
                };
                if (V1Button(pRect, presetLabels[i], presetBtnStyle))
                {
                    PlayCue(GameCue.Select);
                    // The player-1 name for a rebuilt preset is the online name in online setup.
                    // Otherwise it is the local setup name, or a fixed default when that is empty.
                    string pName = isOnlineSetup ? onlinePlayerName : (string.IsNullOrEmpty(setupPlayer1Name) ? "Elif" : setupPlayer1Name);
                    if (i == 0)
                    {
                        // The three fixed presets rebuild the whole config, keeping only the
                        // current bot difficulty and first-player choice. Custom only relabels the
                        // preset and keeps the existing slots.
                        setupConfig = MatchConfig.Create1v1(setupConfig.botDifficulty, setupConfig.firstPlayerChoice, pName);
                    }
                    else if (i == 1)
                    {
                        setupConfig = MatchConfig.Create2v2(setupConfig.botDifficulty, setupConfig.firstPlayerChoice, pName);
                    }
                    else if (i == 2)
                    {
                        setupConfig = MatchConfig.Create3v3(setupConfig.botDifficulty, setupConfig.firstPlayerChoice, pName);
                    }
                    else
                    {
                        setupConfig.preset = "custom";
                    }
                }
            }

            // 5. ÖZET METİN ŞERİDİ
            Rect summaryRect = MatchSetupLayout.GetSummaryTextRect(ox, oy);
            // The summary counts come from the config's own properties, so they always match the
            // team panels drawn from the same config.
            int hCount = setupConfig.HumanCount;
            int bCount = setupConfig.BotCount;
            int pCount = setupConfig.ActiveCount;
            string eType = isOnlineSetup ? "İnternet" : "Aynı cihazda";

            string summaryStr = string.Format("{0} insan + {1} bot · {2} oyuncu · {3}", hCount, bCount, pCount, eType);
            if (setupConfig.IsUnbalanced)
            {
                summaryStr += " · (Dengesiz takım)";
            }

            GUIStyle styleSummary = new GUIStyle(v1Body) { fontSize = 17, alignment = TextAnchor.MiddleRight, wordWrap = false };
            styleSummary.normal.textColor = MatchSetupLayout.ColorTextSecondary;
            AtlasGraphics.Label(summaryRect, summaryStr, styleSummary);

            // 6. TAKIM PANELLERİ (Otomatik Eşleştirme)
            DrawSetupTeamPanel(ox, oy, 0);
            DrawSetupTeamPanel(ox, oy, 1);

            // 8. BİRLİK PANELİ (Rules Strip)
            Rect rulesStripRect = MatchSetupLayout.GetRulesStripRect(ox, oy);
            Fill(rulesStripRect, MatchSetupLayout.ColorRulesBg);
            DrawRectOutline(rulesStripRect, MatchSetupLayout.ColorRulesBorder, 1f);

            // a) Bot Zorluğu Seçici
            Rect diffRect = MatchSetupLayout.GetRuleDifficultyRect(ox, oy);
            bool botsActive = bCount > 0;
            // The index is clamped to 0–5, so a stored difficulty outside that range still picks a
            // name from the table.
            string botDiffName = MatchConfig.BotDifficultyNames[Mathf.Clamp(setupConfig.botDifficulty, 0, 5)];
            string diffBtnStr = botsActive ? "Bot Zorluğu: " + botDiffName : "Bot: Yok";
            GUIStyle diffBtnStyle = new GUIStyle(botsActive ? v1BtnDark : v1BtnDisabled) { fontSize = 14, alignment = TextAnchor.MiddleCenter };
            // The button still responds with no bots, but the click changes nothing because of the
            // botsActive check.
            if (V1Button(diffRect, diffBtnStr, diffBtnStyle))
            {
                if (botsActive)
                {
                    PlayCue(GameCue.Select);
                    // Difficulty steps through 0–5 and wraps around, so 5 becomes 0. The value is
                    // copied to setupBotLevel, which a lazily recreated config reads, and to every
                    // active bot slot. Null slots are skipped.
                    setupConfig.botDifficulty = (setupConfig.botDifficulty + 1) % 6;
                    setupBotLevel = setupConfig.botDifficulty;
                    if (setupConfig.slots != null)
                    {
                        foreach (var slot in setupConfig.slots.Where(s => s != null && s.isActive && s.IsBot))
                        {
                            slot.botLevel = setupConfig.botDifficulty;
                        }
                    }
                }
            }

            // b) İlk Hamle Seçici
            Rect firstRect = MatchSetupLayout.GetRuleFirstPlayerRect(ox, oy);
            // A first-player value of -1 means random, 0 means team A, and any other value is
            // labelled team B.
            string fpName = setupConfig.firstPlayerChoice == -1 ? "İlk Hamle: Rastgele" : (setupConfig.firstPlayerChoice == 0 ? "İlk Hamle: Takım A" : "İlk Hamle: Takım B");
            GUIStyle fpBtnStyle = new GUIStyle(v1BtnDark) { fontSize = 14, alignment = TextAnchor.MiddleCenter };
            if (V1Button(firstRect, fpName, fpBtnStyle))
            {
                PlayCue(GameCue.Select);
                // Each click cycles random, then team A, then team B, then back to random. Any
                // value other than -1 or 0 moves to random. The result is stored in
                // setupFirstPlayer for later configs.
                if (setupConfig.firstPlayerChoice == -1) setupConfig.firstPlayerChoice = 0;
                else if (setupConfig.firstPlayerChoice == 0) setupConfig.firstPlayerChoice = 1;
                else setupConfig.firstPlayerChoice = -1;

                setupFirstPlayer = setupConfig.firstPlayerChoice;
            }

            // c) Fetih Limiti Seçici
            Rect limitRect = MatchSetupLayout.GetRuleConquestLimitRect(ox, oy);
            // A conquest limit of 0 is shown as unlimited. CycleConquestLimit in the config
            // decides the next value.
            string limitName = setupConfig.maxConquestsPerTurn == 0 ? "Fetih: Sınırsız" : string.Format("Fetih: {0}", setupConfig.maxConquestsPerTurn);
            GUIStyle limitBtnStyle = new GUIStyle(v1BtnDark) { fontSize = 14, alignment = TextAnchor.MiddleCenter };
            if (V1Button(limitRect, limitName, limitBtnStyle))
            {
                PlayCue(GameCue.Select);
                setupConfig.CycleConquestLimit();
            }

            // d) Tavan Limiti Seçici
            Rect capRect = MatchSetupLayout.GetRuleArmyCapRect(ox, oy);
            // The army cap uses the same rule: 0 is shown as unlimited, and CycleArmyCap picks the
            // next value.
            string capName = setupConfig.maxArmyPerTerritory == 0 ? "Tavan: Sınırsız" : string.Format("Tavan: {0}", setupConfig.maxArmyPerTerritory);
            GUIStyle capBtnStyle = new GUIStyle(v1BtnDark) { fontSize = 14, alignment = TextAnchor.MiddleCenter };
            if (V1Button(capRect, capName, capBtnStyle))
            {
                PlayCue(GameCue.Select);
                setupConfig.CycleArmyCap();
            }

            // e) Dünya Harita Bilgisi
            Rect mapInfoRect = MatchSetupLayout.GetRuleMapInfoRect(ox, oy);
            GUIStyle mapStyle = new GUIStyle(v1Body) { fontSize = 14, alignment = TextAnchor.MiddleRight };
            mapStyle.normal.textColor = MatchSetupLayout.ColorTextSecondary;
            AtlasGraphics.Label(mapInfoRect, "42 bölge  •  6 kıta  •  Dünya", mapStyle);

            // 9. ANA AKSİYON BUTONU & DURUM MESAJI
            Rect mainActionRect = MatchSetupLayout.GetMainActionRect(ox, oy);
            // Validate returns an empty or null string when the config can start. Otherwise its
            // message becomes the warning line, and the start button turns inert.
            string setupValidation = setupConfig.Validate(isOnlineSetup);
            bool canStart = string.IsNullOrEmpty(setupValidation);
            string actionBtnStr = isOnlineSetup ? "ODAYI OLUŞTUR" : "MAÇI BAŞLAT";

            GUIStyle mainActionBtnStyle = new GUIStyle(canStart ? v1BtnCoral : v1BtnDisabled)
            {
                fontSize = 20,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };

            // The disabled style is only visual. The click is checked again against canStart, so
            // an invalid config never starts.
            if (V1Button(mainActionRect, actionBtnStr, mainActionBtnStyle))
            {
                if (canStart)
                {
                    PlayCue(GameCue.Turn);
                    if (isOnlineSetup)
                    {
                        // Online setup creates a room from setupConfig. Local setup starts the
                        // match directly through BeginTeamMatch.
                        StartCreateRoomFlow();
                    }
                    else
                    {
                        BeginTeamMatch(setupConfig);
                    }
                }
            }

            // Eylem butonu açıklama satırı
            Rect desc1Rect = MatchSetupLayout.GetActionDescLine1Rect(ox, oy);
            Rect desc2Rect = MatchSetupLayout.GetActionDescLine2Rect(ox, oy);
            GUIStyle actionDescStyle = new GUIStyle(v1Body) { fontSize = 16, alignment = TextAnchor.MiddleLeft };
            actionDescStyle.normal.textColor = canStart ? MatchSetupLayout.ColorTextPrimary : new Color(0.95f, 0.40f, 0.40f, 1.0f); // koyu kırmızı/coral
            string actionDesc = canStart
                ? (isOnlineSetup ? string.Format("{0} insan kodla odaya bağlanabilir; botlar bekleme odasında yönetilir.", setupConfig.HumanCount) : string.Format("{0} oyuncu ile yerel maç; 42 bölge dengeli dağıtılır.", setupConfig.ActiveCount))
                : "Uyarı: " + setupValidation;
            AtlasGraphics.Label(desc1Rect, actionDesc, actionDescStyle);

            GUIStyle subDescStyle = new GUIStyle(v1Small) { fontSize = 14, alignment = TextAnchor.MiddleLeft };
            subDescStyle.normal.textColor = MatchSetupLayout.ColorTextMuted;
            // The second description line warns about unequal teams when the config is unbalanced.
            // Otherwise it notes that a new match replaces the local save.
            string subDesc = setupConfig.IsUnbalanced
                ? "Takım büyüklükleri farklı: gizli dengeleme veya ekstra asker uygulanmaz, bölge dağıtımı adildir."
                : "Yeni maç mevcut yerel kaydın yerine geçer.";
            AtlasGraphics.Label(desc2Rect, subDesc, subDescStyle);

            // 10. CANLI KART PROTOTİPİ ANAHTARI & AÇIKLAMA
            if (isOnlineSetup)
            {
                // The prototype controls use fixed offsets from the layout origin rather than
                // MatchSetupLayout helpers.
                Rect protoTogglePC = new Rect(ox + 88, oy + 844, 440, 38);
                bool isProto = setupConfig.isCombatCardPrototype;
                GUIStyle protoStyle = new GUIStyle(isProto ? v1BtnGold : v1BtnDark)
                {
                    fontSize = 15,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter
                };
                string protoText = isProto ? "★ Mod: Beceri Kartları Denemesi (AÇIK)" : "Mod: Beceri Kartları Denemesi (KAPALI)";
                if (V1Button(protoTogglePC, protoText, protoStyle))
                {
                    PlayCue(GameCue.Select);
                    setupConfig.isCombatCardPrototype = !setupConfig.isCombatCardPrototype;
                    // Turning the prototype on also enables skill dice. Turning it off leaves
                    // allowSkillDice as it was.
                    if (setupConfig.isCombatCardPrototype)
                    {
                        setupConfig.allowSkillDice = true;
                    }
                }

                Rect protoNoticePC = new Rect(ox + 560, oy + 848, 930, 34);
                string protoMsg = isProto
                    ? "★ Beceri Kartları Denemesi: Çevrimiçi odada her oyuncuya 1 Odak ve 1 İsabet kartı tanımlanır.\nPC ve Android aynı odaya bağlanarak özel kartları test edebilir."
                    : "Normal Çevrimiçi Maç: Beceri kartı stoğu verilmez (stok 0).\nBeceri kartlarını test etmek için butona tıklayarak modu açın.";
                AtlasGraphics.Label(protoNoticePC, protoMsg, subDescStyle);
            }
            else
            {
                Rect demoBtnRect = new Rect(ox + 88, oy + 844, 440, 38);
                // Falls back to the dark button style when the gold style is null.
                GUIStyle demoStyle = new GUIStyle(v1BtnGold ?? v1BtnDark)
                {
                    fontSize = 15,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter
                };
                if (V1Button(demoBtnRect, "★ Beceri Kartları Denemesi (1v1 Prototip)", demoStyle))
                {
                    PlayCue(GameCue.Select);
                    // The demo builds its own 1v1 config with team A moving first and the current
                    // difficulty. It starts the match without replacing setupConfig.
                    MatchConfig demoConfig = MatchConfig.Create1v1(
                        setupConfig.botDifficulty,
                        0,
                        string.IsNullOrEmpty(setupPlayer1Name) ? "Elif" : setupPlayer1Name
                    );
                    demoConfig.isCombatCardPrototype = true;
                    BeginTeamMatch(demoConfig);
                }

                Rect demoNoticeRect = new Rect(ox + 560, oy + 848, 930, 34);
                AtlasGraphics.Label(demoNoticeRect, "Özel Odak & İsabet kartlarının denendiği prototip 1v1 maçı başlatır.\nNormal maç kurulumunda kart stoğu verilmez.", subDescStyle);
            }

            // As on the main menu, GUI.enabled is restored before the modal is drawn so the modal
            // remains interactive.
            GUI.enabled = oldEnabled;

            if (localLocked)
            {
                DrawModal(new Rect((w - 800) / 2, (h - 650) / 2, 800, 650), w, h);
            }
        }
    }
}
