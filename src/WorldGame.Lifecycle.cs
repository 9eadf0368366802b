/*
 * Boots the world game's runtime: Awake resolves the data directory, loads preferences, map and
 * textures, starts a match model, opens the save session, writes the save and a health file, and
 * hooks the update notification service. RefreshSaveCache reads the classic and tactical save
 * files and turns them into the existence flags and captions the menu shows. Each public Begin
 * method routes its Perform counterpart through RequestGuardedEntry, and each Perform method
 * resets selection, camera and input state only after Action reports that the model change
 * succeeded. Update runs every frame: it ticks the 3D dice, runs the update and permission
 * prompts, handles touch, online play and Escape, auto-rolls timed-out battles, and drives local
 * bot turns. The remaining helpers feed the in-game guide, move suggestions, card, history and
 * income modals, and developer previews.
 */
using System;
using System.Linq;
using UnityEngine;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// The order of steps matters: the data directory must exist before the file paths are
        /// built, and the map must load before the model is constructed and the texture slots are
        /// filled. Save and RefreshSaveCache come after the model and save session are ready. If
        /// the data directory cannot be resolved, the component disables itself and returns before
        /// any other field is set.
        /// </summary>
        private void Awake()
        {
            // Keeps the device awake at a fixed 60 fps, and lets touches also produce mouse events
            // so mouse-driven GUI code reacts to touch.
            Application.targetFrameRate = 60;
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            Input.simulateMouseWithTouches = true;
            var cmdArgs = Environment.GetCommandLineArgs();
            // Only with QA flags does any logged exception end the process with a nonzero exit
            // code, so a scripted run fails instead of carrying on silently.
            if (HasQaFlags(cmdArgs))
            {
                Application.logMessageReceived += (condition, stackTrace, type) =>
                {
                    if (type == LogType.Exception)
                    {
                        Debug.LogError("FATAL_QA_UNHANDLED_EXCEPTION: " + condition + "\n" + stackTrace);
                        Application.Quit(198);
                    }
                };
            }
            string dataDirectory;
            try
            {
                // An explicit override takes priority over command-line resolution, and its
                // directory is created if missing. Any exception from either branch lands in the
                // catch below.
                if (!string.IsNullOrEmpty(DataDirectoryOverride))
                {
                    dataDirectory = DataDirectoryOverride;
                    System.IO.Directory.CreateDirectory(dataDirectory);
                }
                else dataDirectory = ResolveDataDirectory(cmdArgs, Application.persistentDataPath);
                ActiveDataDirectory = dataDirectory;
            }
            catch (Exception error)
            {
                // The rejected profile is fatal: the game quits with exit code 1, and the
                // component is disabled so Update never runs on half-built state.
                Debug.LogError("FATAL_QA_PROFILE_REJECTED: " + error.Message);
                Application.Quit(1);
                enabled = false;
                return;
            }
            // Both files live under the resolved directory, so a separate QA profile directory
            // keeps its own preferences and save apart from normal play.
            preferencesPath = System.IO.Path.Combine(dataDirectory, "world-preferences.json");
            savePath = System.IO.Path.Combine(dataDirectory, "world-match-v3.json");
            // Preview runs start with default preferences and never read the preferences file.
            preferences = Preview ? new GamePreferences() : PreferencesFile.Load(preferencesPath);
            gameAudio = gameObject.AddComponent<GameAudio>();
            map = JsonUtility.FromJson<WorldMap>(Resources.Load<TextAsset>("World/Map").text);
            model = new WorldModel(map);
            model.NewMatch(true, true);
            // Both arrays are indexed directly by region id, so every map region id must be below
            // the array length. Slots with no matching region stay null.
            textures = new Texture2D[43]; outlines = new Texture2D[43];
            // Resource names use two-digit ids; for example, region 7 loads World/Regions/07 and
            // World/Outlines/07.
            foreach (var region in map.regions) { textures[region.id] = Resources.Load<Texture2D>("World/Regions/" + region.id.ToString("00")); outlines[region.id] = Resources.Load<Texture2D>("World/Outlines/" + region.id.ToString("00")); }
            // Faces 1 to 6 land at indexes 0 to 5. Each face uses the Atlas sprite and falls back
            // to the older dice path when the first load yields null.
            diceImages = Enumerable.Range(1, 6).Select(i => Resources.Load<Texture2D>("Atlas/Dice/dice_light_" + i) ?? Resources.Load<Texture2D>("World/Dice/zar-" + i)).ToArray();
            // Index 0 is infantry, 1 is cavalry and 2 is artillery.
            cardImages = new[] { "infantry", "cavalry", "artillery" }.Select(x => Resources.Load<Texture2D>("Atlas/Cards/art_" + x)).ToArray();
            hit = Resources.Load<Texture2D>("World/HitMap"); seaLinks = Resources.Load<Texture2D>("World/SeaLinks");
            // -menuPreview / -setupPreview flag-leri main menü ve modern
            // Atlas oyun kurulum ekranını doğrudan QA rotasından hedefleyebilirsin.
            var menuPreviewRequested = Array.IndexOf(cmdArgs, "-menuPreview") >= 0;
            var setupPreviewRequested = Array.IndexOf(cmdArgs, "-setupPreview") >= 0;
            var gameplayPreviewRequested = Array.IndexOf(cmdArgs, "-gameplayPreview") >= 0;
            // Any preview flag clears the starting modal. Otherwise the welcome modal appears only
            // in Preview mode.
            modal = menuPreviewRequested || setupPreviewRequested || gameplayPreviewRequested ? "" : Preview ? "welcome" : "";
            // Menu preview wins over setup preview. -gameplayPreview picks no screen here, so it
            // falls through to Gameplay in Preview mode and MainMenu otherwise.
            screenState = menuPreviewRequested ? ScreenState.MainMenu : setupPreviewRequested ? ScreenState.Setup : Preview ? ScreenState.Gameplay : ScreenState.MainMenu;
            // The save session opens only outside Preview, and the saveBusy flag it leaves behind
            // decides whether the model prepares its saved random state.
            if (!Preview) OpenSaveSession();
            if (!Preview && !saveBusy) model.PrepareSavedRandom();
            pixel = Texture2D.whiteTexture;
            // Builds a soft white disc whose alpha is clamp01(32 minus the distance from the
            // centre). A pixel whose centre lies 31.5 away gets alpha 0.5, and pixels within 31
            // are fully opaque.
            circle = new Texture2D(64,64,TextureFormat.RGBA32,false); var pixels=new Color[4096];
            for (int y=0;y<64;y++) for (int x=0;x<64;x++) { float d=Vector2.Distance(new Vector2(x+.5f,y+.5f),new Vector2(32,32)); pixels[y*64+x]=new Color(1,1,1,Mathf.Clamp01(32-d)); }
            circle.SetPixels(pixels);circle.Apply();
            // Carries the stored guide preference into the freshly created match.
            if (preferences != null && model != null && model.State != null) model.State.guideEnabled = preferences.guideEnabled;
            // Saving before refreshing the cache makes the menu captions reflect what is on disk
            // right after startup.
            Save();
            RefreshSaveCache();

            // The service is created once and kept across scene loads while playing. Initialize
            // receives the preferences loaded above.
            if (UpdateNotificationService.Instance == null)
            {
                var svcObj = new GameObject("UpdateNotificationService");
                if (UnityEngine.Application.isPlaying) UnityEngine.Object.DontDestroyOnLoad(svcObj);
                var svc = svcObj.AddComponent<UpdateNotificationService>();
                svc.Initialize(preferences);
                svc.OnValidUpdateMessageReceived += OnNotificationServiceUpdateReceived;
            }
            else
            {
                // Avoid duplicate-subscription across Awake() reruns (WorldGame instance resurrection —
                // e.g. test re-enabling the script or re-entering Awake).
                UpdateNotificationService.Instance.OnValidUpdateMessageReceived -= OnNotificationServiceUpdateReceived;
                UpdateNotificationService.Instance.OnValidUpdateMessageReceived += OnNotificationServiceUpdateReceived;
            }

            // QA scenario runs run with `-preview` and must not be blocked by the mandatory
            // update gate (which would show a modal and gate max-attempts, breaking headless QA).
            if (!Preview) StartMandatoryUpdateCheck();

            // Runs last, so a -qaPing exit reports an instance that has finished all of its setup.
            WriteHealthFileAndHandleQaPing(cmdArgs);
        }

        /// <summary>
        /// Does nothing in the editor. Otherwise it overwrites health.json in the application base
        /// directory with the version, build code, process id and a UTC timestamp. With -qaPing it
        /// logs a marker and quits with code 0. Write errors are logged, and because the ping check
        /// sits inside the same try block, a failed write skips the quit.
        /// </summary>
        void WriteHealthFileAndHandleQaPing(string[] cmdArgs)
        {
            if (Application.isEditor) return;
            try
            {
                var path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "health.json");
                // The doubled braces are string.Format escapes for literal JSON braces, and the
                // "o" format produces a round-trip ISO 8601 timestamp.
                var content = string.Format("{{\"version\":\"{0}\",\"buildCode\":{1},\"pid\":{2},\"timestamp\":\"{3}\",\"status\":\"healthy\"}}",
                    "0.11.9", 32,
                    System.Diagnostics.Process.GetCurrentProcess().Id,
                    DateTime.UtcNow.ToString("o"));
                System.IO.File.WriteAllText(path, content);

                if (Array.IndexOf(cmdArgs, "-qaPing") >= 0)
                {
                    Debug.Log("ATLAS_HEALTH_OK 0.11.9 " + 32);
                    Application.Quit(0);
                }
            }
            catch (Exception e)
            {
                Debug.LogError("HEALTH_WRITE_ERROR: " + e.Message);
            }
        }

        /// <summary>
        /// Reads both save files synchronously on each call. A save counts as present only if it
        /// parses and its winner is below 0, meaning the match is unfinished. A finished match or a
        /// parse failure clears the flag and sets a caption that explains why. The combined flag
        /// and caption that the continue button uses take the tactical save first when the active
        /// mode is tactical, then the classic save, then the tactical save as a last resort.
        /// </summary>
        public void RefreshSaveCache()
        {
            cachedClassicExists = System.IO.File.Exists(savePath);
            if (cachedClassicExists)
            {
                try
                {
                    var ms = JsonUtility.FromJson<MatchState>(System.IO.File.ReadAllText(savePath));
                    // A winner of 0 or above means the match is over, so that save is treated as
                    // absent.
                    if (ms != null && ms.winner < 0)
                    {
                        // Only team matches with more than two players get the team caption, built
                        // from the team sizes. Blank names fall back to defaults.
                        if (ms.isTeamMode && ms.playerCount > 2)
                            cachedClassicCaption = ms.playerTeams.Count(t => t == 0) + "v" + ms.playerTeams.Count(t => t == 1) + " Takım Maçı · Tur " + ms.turn;
                        else
                        {
                            // Blank player names fall back to fixed default names, so the caption
                            // never shows an empty slot.
                            var p1 = string.IsNullOrEmpty(ms.player1Name) ? "Elif" : ms.player1Name;
                            var p2 = string.IsNullOrEmpty(ms.player2Name) ? "Kerem" : ms.player2Name;
                            cachedClassicCaption = p1 + " • " + p2 + " · Tur " + ms.turn;
                        }
                    }
                    else
                    {
                        cachedClassicExists = false;
                        cachedClassicCaption = "Tamamlanmış maç";
                    }
                }
                catch
                {
                    // Any read or parse exception makes the classic save count as missing.
                    cachedClassicExists = false;
                    cachedClassicCaption = "Kayıt okunamadı";
                }
            }
            else
            {
                cachedClassicCaption = "Kayıtlı maç yok";
            }

            // The tactical save has its own path and a fixed local 1v1 caption with only the turn
            // filled in.
            cachedTacticalExists = System.IO.File.Exists(TacticalSavePath);
            if (cachedTacticalExists)
            {
                try
                {
                    var ms = JsonUtility.FromJson<MatchState>(System.IO.File.ReadAllText(TacticalSavePath));
                    if (ms != null && ms.winner < 0)
                        cachedTacticalCaption = "Taktik Birlikler (Yerel 1v1) · Tur " + ms.turn;
                    else
                    {
                        cachedTacticalExists = false;
                        cachedTacticalCaption = "Tamamlanmış maç";
                    }
                }
                catch
                {
                    cachedTacticalExists = false;
                    cachedTacticalCaption = "Kayıt okunamadı";
                }
            }
            else
            {
                cachedTacticalCaption = "Kayıtlı maç yok";
            }

            // For example, in tactical mode with both saves present, the tactical caption is
            // shown. In any other mode with only a tactical save, the fallback branch still shows
            // it.
            if (ActiveLocalMode == "tactical" && cachedTacticalExists)
            {
                cachedSaveExists = true;
                cachedSaveCaption = cachedTacticalCaption;
            }
            else if (cachedClassicExists)
            {
                cachedSaveExists = true;
                cachedSaveCaption = cachedClassicCaption;
            }
            else if (cachedTacticalExists)
            {
                cachedSaveExists = true; // Fallback so Devam Et isn't disabled if only tactical exists
                cachedSaveCaption = cachedTacticalCaption;
            }
            else
            {
                cachedSaveExists = false;
                cachedSaveCaption = "Kayıtlı maç yok";
            }
        }

        /// <summary>
        /// Resolves whose eyes the board is drawn through, in this order: the online player's own
        /// index; the current player if that index is in range and human; the first human who is
        /// not eliminated; the first player who is not eliminated; and finally 0. For example, with
        /// two players where player 1 is the current bot and player 0 is an alive human, the result
        /// is 0.
        /// </summary>
        public int ActivePerspectivePlayer
        {
            get
            {
                if (isOnlineMatch && Online.OnlineManager.Instance != null && Online.OnlineManager.Instance.MyPlayerIndex >= 0)
                {
                    return Online.OnlineManager.Instance.MyPlayerIndex;
                }
                if (model != null && model.State != null)
                {
                    int preferred = model.State.player;
                    if (preferred >= 0 && preferred < model.PlayerCount && !model.IsBot(preferred))
                        return preferred;

                    for (int i = 0; i < model.PlayerCount; i++)
                        if (!model.IsBot(i) && !model.IsEliminated(i))
                            return i;

                    for (int i = 0; i < model.PlayerCount; i++)
                        if (!model.IsEliminated(i))
                            return i;

                    return 0;
                }
                return 0;
            }
        }

        public void BeginMatch(bool computer, bool guide, int level = 0, int firstPlayer = 0, string p1 = null, string p2 = null)
        {
            // The match is not created immediately; RequestGuardedEntry decides when
            // PerformBeginMatch runs.
            RequestGuardedEntry(() => PerformBeginMatch(computer, guide, level, firstPlayer, p1, p2));
        }

        public void PerformBeginMatch(bool computer, bool guide, int level = 0, int firstPlayer = 0, string p1 = null, string p2 = null)
        {
            // The view is reset only when Action returns true, so a failed NewMatch leaves the
            // current screen and selection untouched.
            if (Action(() => { model.NewMatch(computer, guide, level, firstPlayer, p1, p2); unresolvedSave = false; }))
            {
                screenState = ScreenState.Gameplay;
                // Clears selection, camera, AI attack count, feedback, hover, touch and drag state
                // so nothing carries over from the previous match.
                selected = target = -1;
                lastChangedRegion = -1;
                zoom = 1;
                pan = scroll = Vector2.zero;
                aiAttacks = 0;
                lastFeedback = null;
                hovered = -1;
                touchInspectedRegion = -1;
                dragging = false;
                mapTouch.Cancel();
                saveRecovered = false;
                // Matches against the computer skip the handoff modal, and hot-seat matches open
                // it for the first player.
                modal = computer ? "" : "handoff";
                // The first AI step waits at least 0.8 seconds of unscaled time.
                nextAiTime = Time.unscaledTime + .8f;
                PlayCue(GameCue.Turn);
                RefreshSaveCache();

                ClearAttackTrail();
            }
        }

        public void BeginTeamMatch3v3(int level = 0, int firstPlayer = -1, string[] humanNames = null, string[] botNames = null)
        {
            RequestGuardedEntry(() => PerformBeginTeamMatch3v3(level, firstPlayer, humanNames, botNames));
        }

        public void PerformBeginTeamMatch3v3(int level = 0, int firstPlayer = -1, string[] humanNames = null, string[] botNames = null)
        {
            // Unlike BeginMatch, the team variants copy the guide preference into the new state
            // themselves.
            if (Action(() => { model.NewTeamMatch3v3(level, firstPlayer, humanNames, botNames); if (preferences != null) model.State.guideEnabled = preferences.guideEnabled; unresolvedSave = false; }))
            {
                screenState = ScreenState.Gameplay;
                selected = target = -1;
                lastChangedRegion = -1;
                zoom = 1;
                pan = scroll = Vector2.zero;
                aiAttacks = 0;
                lastFeedback = null;
                hovered = -1;
                touchInspectedRegion = -1;
                dragging = false;
                mapTouch.Cancel();
                saveRecovered = false;
                // The handoff modal appears only when the starting player is human.
                modal = !model.IsBot(model.State.player) ? "handoff" : "";
                nextAiTime = Time.unscaledTime + .8f;
                PlayCue(GameCue.Turn);
                RefreshSaveCache();

                ClearAttackTrail();
                // The team variants also reset the tactical battle controller, which
                // PerformBeginMatch does not do.
                ResetTacticalBattleControllerState();
            }
        }

        public void BeginTeamMatch(MatchConfig config)
        {
            // A null config is ignored both here and again inside the guarded callback.
            if (config == null) return;
            RequestGuardedEntry(() => PerformBeginTeamMatch(config));
        }

        public void PerformBeginTeamMatch(MatchConfig config)
        {
            if (config == null) return;
            if (Action(() => { model.NewTeamMatch(config); if (preferences != null && model.State != null) model.State.guideEnabled = preferences.guideEnabled; unresolvedSave = false; }))
            {
                screenState = ScreenState.Gameplay;
                selected = target = -1;
                lastChangedRegion = -1;
                zoom = 1f;
                pan = scroll = Vector2.zero;
                aiAttacks = 0;
                lastFeedback = null;
                hovered = -1;
                touchInspectedRegion = -1;
                dragging = false;
                mapTouch.Cancel();
                saveRecovered = false;
                modal = !model.IsBot(model.State.player) ? "handoff" : "";
                nextAiTime = Time.unscaledTime + .8f;
                PlayCue(GameCue.Turn);
                RefreshSaveCache();

                ClearAttackTrail();
                ResetTacticalBattleControllerState();
            }
        }

        /// <summary>
        /// Each frame runs in this order: dice tick, update and permission gates, touch and online
        /// handling, then Escape, which ends the frame. Anything after that runs only on the
        /// Gameplay screen: the battle pre-roll timeout, battle presentation, and finally the local
        /// bot step.
        /// </summary>
        void Update()
        {
            // Atlas 3D dice: drive stage tick.
            // Failure is non-blocking: fallback to static sprites forever.
            if (atlasDiceStage != null && !atlasDiceFailed)
            {
                try
                {
                    // A single exception turns off the 3D dice for the rest of the session: the
                    // stage is disposed and the failed flag stays set, so static sprites are used
                    // from then on.
                    atlasDiceStage.Tick(Time.unscaledTime);
                }
                catch (Exception ex)
                {
                    atlasDiceFailed = true;
                    atlasDiceStage.Dispose();
                    atlasDiceStage = null;
                    UnityEngine.Debug.LogWarning("Atlas 3D dice fallback: " + ex.Message);
                }
            }

            EnsureMandatoryUpdateGate();
            TryShowPendingAutoUpdate();
            TryShowInitialNotificationPermissionPrompt();
            UpdateMapTouch();
            UpdateOnlineGameplay();
            if (Input.GetKeyDown(KeyCode.Escape)) { HandleBack(); return; }
            if (screenState != ScreenState.Gameplay) return;
            // If a battle modal is waiting in a pre-roll state with no result and is not waiting
            // on a defender, the roll happens automatically once battleTimeoutAt has passed.
            if (modal == "battle" && !isAwaitingDefense && (battleFlow == BattleFlowState.AttackerPreRoll || battleFlow == BattleFlowState.DefenderPreRoll))
            {
                if (battle == null && Time.unscaledTime >= battleTimeoutAt)
                {
                    timingMeterStopped = false;
                    ExecuteBattleRoll();
                }
            }
            UpdateBattlePresentation();
            // In offline play a bot cannot answer the advance modal, so it is dismissed to let the
            // bot continue.
            if (!isOnlineMatch && modal == "advance" && model != null && model.State != null && model.IsBot(model.State.player)) modal = "";
            if (isOnlineMatch) return;
            // The bot acts only while the app has focus, it is a computer turn, no modal is open,
            // and the delay has run out.
            if (!appFocused || !ComputerTurn || modal != "" || Time.unscaledTime < nextAiTime) return;

            if (model != null && model.State != null && model.State.isTacticalBirlikMatch)
            {
                ExecuteTacticalBotStep();
                return;
            }

            // Source and target values of 0 or less are treated as no region and become -1 for
            // highlighting.
            AiMove plan = WorldAi.Plan(model, aiAttacks); selected = plan.source > 0 ? plan.source : -1; target = plan.target > 0 ? plan.target : -1;
            // Attacks on a human-owned region take the interactive path so the human can take
            // part. The attack is validated first, and an invalid one shows aiError without being
            // executed.
            if (plan.action == AiAction.Attack && plan.target > 0 && !model.IsBot(model.State.owners[plan.target]))
            {
                // Validate bot's attack
                if (model.AttackError(plan.source, plan.target) != null)
                {
                    modal = "aiError";
                    Notify("Bilgisayar hamlesi tamamlanamadı. Maç kaydın korundu.");
                    return;
                }
                StartBotAttackAgainstHuman(plan.source, plan.target);
                return;
            }

            Battle aiBattle = null;
            // Every other plan runs directly. If Action returns false, the aiError modal opens and
            // the saved match is left as it was.
            if (Action(() => { aiBattle = WorldAi.Execute(model, plan, aiAttacks); }))
            {
                if (aiBattle != null && aiBattle.captured)
                {
                    TriggerConquestBanner(aiBattle.target, aiBattle.attacker, aiBattle.moved);
                    ShowFeedback(aiBattle.source, aiBattle.target, aiBattle.moved, aiBattle.attacker, aiBattle.defender, FeedbackKind.Conquest);
                }
                else if (plan.action == AiAction.Fortify) ShowFeedback(plan.source, plan.target, plan.amount, model.State.player, model.State.player, FeedbackKind.Transfer);
                else if (plan.action == AiAction.Place) ShowFeedback(plan.source, plan.source, plan.amount, model.State.player, model.State.player, FeedbackKind.Reinforcement);
                if (plan.action == AiAction.Attack)
                {
                    // aiAttacks adds the battle's rounds, or 1 when there is no battle, and feeds
                    // back into WorldAi.Plan until EndTurn resets it. For example, attacks of 3
                    // rounds and 2 rounds give 5.
                    aiAttacks += (aiBattle != null ? aiBattle.rounds : 1);
                    if (aiBattle != null)
                    {
                        PlayCue(GameCue.Dice);
                        RecordAttackTrail(aiBattle);
                        battle = aiBattle;
                        // The reveal waits 1.2 seconds, or 0 with reduced motion, and the result
                        // then stays up for 3.5 seconds. For example, an attack at t=10 reveals at
                        // 11.2 and shows its result until 14.7.
                        battleRevealAt = Time.unscaledTime + (preferences != null && preferences.reducedMotion ? 0f : 1.2f);
                        battleResultUntil = battleRevealAt + 3.5f;
                        // A non-battle modal is remembered as previousModal before the battle
                        // modal replaces it.
                        if (modal != "" && modal != "battle") previousModal = modal;
                        modal = "battle";
                        nextAiTime = battleResultUntil + .2f;
                    }
                }
                if (plan.action == AiAction.Trade) PlayCue(GameCue.Trade);
                // The winner is checked after every plan that executed.
                if (model.State.winner >= 0) modal = "victory";
                if (plan.action == AiAction.EndTurn) { aiAttacks = 0; selected = target = -1; PlayCue(GameCue.Turn);
                    if (!model.IsBot(model.State.player))
                    {
                        // The handoff modal is shown only in team mode or hot-seat play, where
                        // players share the device.
                        if (model.IsTeamMode || !model.State.computerOpponent) modal = "handoff";
                        Notify(model.PlayerName(model.State.player) + " sırası. Bölgelerine asker yerleştir.");
                    }
                }
            }
            else { modal = "aiError"; Notify("Bilgisayar hamlesi tamamlanamadı. Maç kaydın korundu."); }
            // Runs after both the success and failure branches, setting the next AI time from the
            // preference delay, which depends on whether movement is visible.
            nextAiTime = Time.unscaledTime + preferences.ComputerDelay(MovementVisible);
        }

        /// <summary>
        /// Decides whether a region gets a guide highlight, and is always false when the guide is
        /// off, it is a computer turn, the match is over, or it is not this player's online turn.
        /// In the Place phase with reserve left, a region qualifies if it is owned and under the
        /// army cap, or, in team mode, if it belongs to a live teammate, draft aid budget remains
        /// and it is under the cap. With nothing selected, an owned region qualifies if it holds
        /// more than one troop. Otherwise the fortify or attack error check must return null.
        /// </summary>
        bool LegalChoice(int id)
        {
            if (!model.State.guideEnabled || ComputerTurn || model.State.winner >= 0) return false;
            if (isOnlineMatch && !IsOnlineMyTurn()) return false;
            var state = model.State;
            if (state.phase == Phase.Place) return state.reserve > 0 && (state.owners[id] == state.player ? state.troops[id] < model.EffectiveArmyCap : model.IsTeamMode && model.Team(state.owners[id]) == model.Team(state.player) && !model.IsEliminated(state.owners[id]) && model.RemainingDraftAidBudget > 0 && state.troops[id] < model.EffectiveArmyCap);
            if (selected < 0) return state.owners[id] == state.player && state.troops[id] > 1;
            if (state.phase != Phase.Attack) return model.FortifyError(selected, id) == null;
            return model.AttackError(selected, id) == null;
        }

        /// <summary>
        /// Builds the guide line for the current step, labelled 1/3 for placement, 2/3 for attack
        /// and 3/3 for fortify. When the match has a winner it names the winning team or player,
        /// and on other players' turns it describes who is acting instead.
        /// </summary>
        string GuideText()
        {
            if (model == null || model.State == null) return "";
            var state = model.State;
            if (state.winner >= 0) return (model.IsTeamMode ? model.TeamName(state.winner) : Player(state.winner)) + " kazandı!" + " Yeni maç ile yeniden başlayabilirsin.";
            // A turn counts as human if it is this player's online turn, the current team-mode
            // player is not a bot, or, outside team mode, play is hot-seat or player 0 is acting
            // against the computer.
            bool humanTurn = isOnlineMatch ? IsOnlineMyTurn() : (model.IsTeamMode ? !model.IsBot(state.player) : !state.computerOpponent || state.player == 0);
            if (!humanTurn)
            {
                string who = model.PlayerName(state.player);
                string action = state.phase == Phase.Place ? "asker yerleştiriyor" : state.phase == Phase.Attack ? "saldırı yapıyor" : "takviye yapıyor";
                string teamSuffix = model.IsTeamMode ? " (" + model.TeamName(model.Team(state.player)) + ")" : "";
                return "Sıra " + who + teamSuffix + " oyuncusunda · Şu an " + action + ". Hamlesini izleyebilirsin; sıra sana geldiğinde kontroller açılacak.";
            }
            // A forced card trade takes priority over the placement hints.
            if (state.phase == Phase.Place && model.MustTrade) return "5 kartın var. Kartlar düğmesinden üçlü takas yap, ek askerlerini yerleştir.";
            if (state.phase == Phase.Place) return state.reserve != 0
                ? (selected >= 0 && state.owners[selected] == state.player ? "1/3 · Sağdan miktarı seç ve Asker yerleştir'e bas. Kalan asker: " + state.reserve : "1/3 · Yeşil halkalı kendi bölgeni seç. İstersen Bana göster'e bas.")
                : "1/3 tamamlandı! Sağdaki Saldırıya geç düğmesine bas.";
            if (state.phase == Phase.Attack)
            {
                // When both source and target are chosen, any attack error text is shown in place
                // of the attack prompt.
                return selected >= 0
                    ? (target >= 0 ? (model.AttackError(selected, target) ?? "2/3 · Sağdaki Saldır düğmesine bas. İstersen saldırıyı bitirip takviyeye geç.") : "2/3 · Kırmızı halkalı bir rakip hedef seç. Zarlar sonucu belirler.")
                    : "2/3 · Saldırmak için kendi bölgeni kaynak seç. Saldırmadan da takviyeye geçebilirsin.";
            }
            return state.fortified ? "3/3 · Aktarım tamamlandı. Turu bitir'e bas." : "3/3 · İstersen kendi bağlı iki bölgen arasında asker taşı. Ya da doğrudan Turu bitir.";
        }

        /// <summary>
        /// Only preselects a move; the player still has to confirm it. In placement it selects
        /// WorldAi's region with the whole reserve. In the other phases it uses the WorldAi attack
        /// or transfer suggestion with an amount of at least 1.
        /// </summary>
        void Suggest()
        {
            var state = model.State;
            if (state.phase == Phase.Place && model.MustTrade) { OpenCards(); return; }
            if (state.phase == Phase.Place)
            {
                if (state.reserve <= 0) { Notify("Yerleştirme bitti. Saldırıya geçebilirsin."); return; }
                selected = WorldAi.Placement(model); target = -1; amount = state.reserve;
            }
            else
            {
                AiMove? suggestion = state.phase == Phase.Attack ? WorldAi.Attack(model) : WorldAi.Transfer(model);
                if (!suggestion.HasValue) { Notify(state.phase == Phase.Attack ? "Avantajlı bir saldırı önerisi yok. Takviyeye geçebilirsin." : "Aktarım önerisi yok. Turu bitirebilirsin."); return; }
                selected = suggestion.Value.source; target = suggestion.Value.target; amount = Math.Max(1, suggestion.Value.amount);
            }
            Notify("Öneri seçildi. Sağdaki düğmeyle hamleyi kendin onayla.");
        }

        void OpenCards()
        {
            // Offline team matches do not open cards during a bot's turn.
            if (!isOnlineMatch && model.IsTeamMode && model.IsBot(model.State.player)) return;
            cardSelection.Clear(); cardInspectIndex = -1; cardScrollPos = Vector2.zero;
            if (isOnlineMatch && Online.OnlineManager.Instance != null && Online.OnlineManager.Instance.MyPlayerIndex >= 0)
            {
                cardViewer = Online.OnlineManager.Instance.MyPlayerIndex;
            }
            else
            {
                // The cards shown belong to player 0 against the computer, and to the current
                // player in team or hot-seat play.
                cardViewer = model.IsTeamMode ? model.State.player : (model.State.computerOpponent ? 0 : model.State.player);
            }
            modal = "cards";
        }

        void OpenHistory() { historyScroll = Vector2.zero; historyCurrentTurn = false; modal = "history"; }

        /// <summary>
        /// Fills the history with 70 sample entries spread over turns 1 to 10: index/7+1 maps
        /// indexes 0 to 6 to turn 1 and 63 to 69 to turn 10.
        /// </summary>
        public void PreviewHistory()
        {
            model.NewMatch(false, true, 0, 0);
            model.State.history.Clear();
            for (int index = 0; index < 70; index++)
            {
                model.State.turn = index / 7 + 1;
                model.Record("Geliştirici örneği · işlem " + index + ". Kaynak ve hedef bölgeler arasındaki asker hareketinin ayrıntıları burada okunur; uzun kayıtlar alt satıra geçer.");
            }
            OpenHistory();
        }

        /// <summary>
        /// Rows are measured twice: first to total the scroll content height, which is at least the
        /// 390 viewport, then again while drawing. Each row takes its text height at width 696 plus
        /// 24, and its band is drawn 6 shorter to leave a gap between rows.
        /// </summary>
        void DrawHistory()
        {
            if (Button(new Rect(28, 94, 170, 46), historyCurrentTurn ? "Tüm geçmiş" : "Tüm geçmiş · seçili")) { historyCurrentTurn = false; historyScroll = Vector2.zero; }
            if (Button(new Rect(206, 94, 170, 46), historyCurrentTurn ? "Bu tur · seçili" : "Bu tur")) { historyCurrentTurn = true; historyScroll = Vector2.zero; }
            if (lastFeedback != null && Button(new Rect(384, 94, 220, 46), "Son hareketi tekrar göster")) { ReplayFeedback(board); CloseModal(); }
            var rows = MatchHistory.Rows(model.State, historyCurrentTurn);
            var countRect = new Rect(612, 103, 150, 34);
            AtlasGraphics.Label(countRect, rows.Length + " kayıt · son 60 işlem", small);
            float total = 0f;
            foreach (string row in rows) total += small.CalcHeight(new GUIContent(row), 696) + 24f;
            historyScroll = GUI.BeginScrollView(new Rect(28, 156, 744, 390), historyScroll, new Rect(0, 0, 716, Mathf.Max(390, total)));
            float y = 0f;
            foreach (string row in rows)
            {
                float h = small.CalcHeight(new GUIContent(row), 696) + 24f;
                Fill(new Rect(0, y, 716, h - 6), new Color32(11, 40, 52, 255));
                AtlasGraphics.Label(new Rect(10, y + 8, 696, h - 16), row, small);
                y += h;
            }
            if (rows.Length == 0) AtlasGraphics.Label(new Rect(10, 16, 696, 70), "Bu tur henüz kaydedilmiş bir işlem yok.", label);
            GUI.EndScrollView();
        }

        void OpenIncome() { incomeViewer = model.State.player; modal = "income"; }

        public void PreviewIncome()
        {
            model.NewMatch(false, true, 0, 0);
            // Regions in the two named continents go to player 0 and all others to player 1,
            // before two extra regions are given to player 0.
            foreach (var region in map.regions) model.State.owners[region.id] = region.continent == "Okyanusya" || region.continent == "Güney Amerika" ? 0 : 1;
            model.State.owners[27] = 0; model.State.owners[22] = 0;
            // The reserve comes from the model's own reinforcement rule, so the modal shows real
            // figures for this layout.
            model.State.reserve = model.Reinforcements(0);
            model.State.history.Clear(); model.Record("Geliştirici örneği: kırmızı 10 bölge, 3 bölge payı + 4 kıta bonusu = 7 asker.");
            selected = 27; target = -1; incomeViewer = 0; modal = "income";
        }
    }
}
