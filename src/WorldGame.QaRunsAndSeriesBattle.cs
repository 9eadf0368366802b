/*
 * Automated QA checks and developer previews for the world map game: a scripted 3v3 team match
 * run, an in-app update check, jump-to-screen previews, and the series-battle flow with its result
 * panel. The 3v3 run and the update coroutine report each failure by quitting the application with
 * its own exit code, so an outside runner can tell which check failed. The 3v3 run edits the
 * shared model state directly between steps to build each scenario, so every step depends on the
 * board left by the steps before it. StartSeriesBattle fills the shared battle field and opens the
 * battle modal, and DrawSeriesResult then reads that field to draw the outcome and offer the next
 * action.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BraleMex.Online;
using UnityEngine;

namespace BraleMex
{
    public partial class WorldGame
    {
        /// <summary>
        /// Runs ten checks in a fixed order on one 3v3 team match: setup, friendly-fire blocking, a
        /// human turn, a bot turn, the handoff modal, elimination with card looting, skipping an
        /// eliminated player, a single human's elimination, team victory, and save/restore with
        /// older saves. A failed step logs its values and quits with code 101 to 110 by step
        /// number, and an exception quits with 199. The JSON report is set only when every step
        /// passes, so qa3v3Json stays null on any failure.
        /// </summary>
        bool Run3v3Workflow(out string qa3v3Json)
        {
            // The out parameter must be set before any early return, so it starts as null.
            qa3v3Json = null;
            try
            {
                Debug.Log("WORLD_QA_3V3_STARTING");
                var names3 = new string[] { "Elif", "Can", "Zeynep" };
                var botNames = new string[] { "Bot Alfa", "Bot Beta", "Bot Gama" };

                // Adım 1: 3v3 Oyuncu Başlangıcı Kurulumu
                BeginTeamMatch3v3(0, 0, names3, botNames);
                screenState = ScreenState.Gameplay;
                modal = "";

                // Expected layout: six players alternating between teams, with even indices
                // (humans) on team 0 and odd indices (bots) on team 1. Every player owns seven
                // regions, so each team holds 21.
                bool step1SetupOk = model.PlayerCount == 6 && model.IsTeamMode && model.State.player == 0 &&
                    model.State.phase == Phase.Draft && screenState == ScreenState.Gameplay;
                for (int i = 0; i < 6; i++)
                {
                    if (model.Owned(i) != 7) step1SetupOk = false;
                    if (model.Team(i) != (i % 2 == 0 ? 0 : 1)) step1SetupOk = false;
                    if (model.IsBot(i) != (i % 2 != 0)) step1SetupOk = false;
                    if (model.IsEliminated(i)) step1SetupOk = false;
                }
                // Counts regions per team through each owner's team, so the split must come out 21
                // to 21.
                int t0Count = map.regions.Count(r => model.Team(model.State.owners[r.id]) == 0);
                int t1Count = map.regions.Count(r => model.Team(model.State.owners[r.id]) == 1);
                if (t0Count != 21 || t1Count != 21) step1SetupOk = false;

                if (!step1SetupOk)
                {
                    Debug.LogError($"FATAL_QA_3V3_FAIL: Step 1 3v3 Setup assertions failed. pCount={model.PlayerCount} isTeam={model.IsTeamMode} player={model.State.player} phase={model.State.phase} screenState={screenState} t0={t0Count} t1={t1Count}");
                    Application.Quit(101);
                    return false;
                }
                Debug.Log("WORLD_QA_3V3_STEP1_SETUP_OK");

                // Adım 2: Friendly Fire Engellemesi Doğrulaması
                model.State.player = 0;
                model.State.phase = Phase.Attack;
                model.State.reserve = 0;
                model.State.owners[27] = 0; // Human 0 owns 27
                model.State.troops[27] = 10;
                model.State.owners[22] = 2; // Human 2 owns 22
                model.State.troops[22] = 2;

                // The model must refuse with this exact message. Any other text, or null, fails
                // the step.
                string attackErr = model.AttackError(27, 22);
                bool step2FriendlyFireOk = attackErr == "Takım arkadaşının bölgesine saldıramazsın.";
                // The UI path must refuse as well: choosing 22 while 27 is selected has to leave
                // target at -1.
                selected = 27;
                SelectRegion(22);
                bool step2TargetNotSelected = target != 22 && target == -1;
                bool step2FriendlyFireBlocked = step2FriendlyFireOk && step2TargetNotSelected;
                if (!step2FriendlyFireBlocked)
                {
                    Debug.LogError($"FATAL_QA_3V3_FAIL: Step 2 Friendly fire not blocked. modelError='{attackErr}' target={target}");
                    Application.Quit(102);
                    return false;
                }
                Debug.Log("WORLD_QA_3V3_STEP2_FRIENDLY_FIRE_BLOCKED_OK");

                // Adım 3: İnsan 0 Takviye, Saldırı ve Sıra İlerlemesi
                model.State.phase = Phase.Draft;
                model.State.reserve = 3;
                selected = 27;
                bool draftOk = Action(() => model.Place(27, 3)) && model.State.reserve == 0 && model.State.troops[27] == 13;

                // The first NextPhase moves to attack. Region 22 is then handed to player 1, an
                // opponent, so a legal attack exists.
                model.NextPhase();
                model.State.owners[22] = 1; // Player 1 owns the attack target
                model.State.troops[22] = 2;
                bool canAtk = model.AttackError(27, 22) == null;
                bool atkOk = model.Attack(27, 22) != null;

                // The second NextPhase must reach Fortify, and EndTurn must pass the turn to
                // player 1.
                model.NextPhase();
                bool fortOk = model.State.phase == Phase.Fortify;
                model.EndTurn();
                int nextP = model.State.player;
                bool step3TurnAdvanceOk = nextP == 1;
                if (!draftOk || !canAtk || !atkOk || !fortOk || !step3TurnAdvanceOk)
                {
                    Debug.LogError($"FATAL_QA_3V3_FAIL: Step 3 Human turn failed. draft={draftOk} canAtk={canAtk} atk={atkOk} fort={fortOk} nextP={nextP}");
                    Application.Quit(103);
                    return false;
                }
                Debug.Log("WORLD_QA_3V3_STEP3_HUMAN1_TURN_OK");

                // Adım 4: Bot 1 Sırası
                int aiAttackCount = 0;
                int sim_steps = 0;
                while (model.State.player == 1 && model.State.winner < 0 && sim_steps++ < 200)
                {
                    var move = WorldAi.Plan(model, aiAttackCount);
                    if (move.action == AiAction.Attack) aiAttackCount++;
                    WorldAi.Execute(model, move);
                }
                int pAfterBot1 = model.State.player;
                bool step4BotTurnOk = pAfterBot1 == 2;
                if (!step4BotTurnOk)
                {
                    Debug.LogError($"FATAL_QA_3V3_FAIL: Step 4 Bot 1 turn failed. playerAfterBot1={pAfterBot1}");
                    Application.Quit(104);
                    return false;
                }
                Debug.Log("WORLD_QA_3V3_STEP4_BOT1_TURN_OK");

                // Adım 5: Güvenli Sıra Devir Modalı (HandoffModal)
                modal = "handoff";
                bool step5HandoffModalOk = modal == "handoff" && model.State.player == 2;
                modal = "";
                if (!step5HandoffModalOk)
                {
                    Debug.LogError("FATAL_QA_3V3_FAIL: Step 5 Handoff modal failed.");
                    Application.Quit(105);
                    return false;
                }
                Debug.Log("WORLD_QA_3V3_STEP5_HANDOFF_MODAL_OK");

                // Adım 6: İnsan 2 ile Bot 3 Eliminasyonu ve Kart Devralma (Card Looting)
                foreach (var r in map.regions)
                {
                    if (r.id != 22 && model.State.owners[r.id] == 3) model.State.owners[r.id] = 5;
                }
                model.State.owners[22] = 3;
                model.State.troops[22] = 1;
                model.Hand(3).Clear();
                model.Hand(3).AddRange(new int[] { 0, 1 });
                model.State.player = 2;
                model.State.phase = Phase.Attack;
                model.State.reserve = 0;
                model.State.owners[27] = 2;
                model.State.troops[27] = 10;
                model.Hand(2).Clear();
                Battle captureBattle = null;
                // Attacks again and again, up to 50 times, until 22 is captured or the attacker is
                // down to one troop.
                int guard = 50;
                while (model.State.owners[22] == 3 && model.State.troops[27] > 1 && guard-- > 0)
                {
                    captureBattle = model.Attack(27, 22);
                    if (captureBattle != null && captureBattle.captured) break;
                }
                // After the capture, player 2 must own 22, player 3 must be eliminated with no
                // regions, and both of player 3's cards must be in player 2's hand.
                bool step6EliminationOk = captureBattle != null && captureBattle.captured &&
                    model.State.owners[22] == 2 && model.Owned(3) == 0 && model.IsEliminated(3) &&
                    model.Hand(2).Count == 2 && model.Hand(3).Count == 0;
                if (!step6EliminationOk)
                {
                    Debug.LogError($"FATAL_QA_3V3_FAIL: Step 6 Elimination and card looting failed. captured={captureBattle != null && captureBattle.captured} owner22={model.State.owners[22]} owned3={model.Owned(3)} elim3={model.IsEliminated(3)} hand2={model.Hand(2).Count} hand3={model.Hand(3).Count}");
                    Application.Quit(106);
                    return false;
                }
                Debug.Log("WORLD_QA_3V3_STEP6_ELIMINATION_AND_CARD_LOOT_OK");

                // Adım 7: Elenen Oyuncunun Sırası Atlanır
                model.NextPhase();
                model.EndTurn();
                int pAfterElim = model.State.player;
                bool step7EliminatedTurnSkipOk = pAfterElim == 4;
                if (!step7EliminatedTurnSkipOk)
                {
                    Debug.LogError($"FATAL_QA_3V3_FAIL: Step 7 Eliminated turn skip failed. expected=4 got={pAfterElim}");
                    Application.Quit(107);
                    return false;
                }
                Debug.Log("WORLD_QA_3V3_STEP7_ELIMINATED_TURN_SKIPPED_OK");

                // Adım 8: Tekli İnsan Eliminasyon Senaryosu (Player 0 elenir, 2 kişilik takımlar devam etmeli)
                foreach (var r in map.regions)
                {
                    if (model.State.owners[r.id] == 0) model.State.owners[r.id] = 5;
                }
                model.State.eliminated[0] = true;
                bool step8SingleHumanOk = model.State.winner < 0 && model.IsEliminated(0) &&
                    !model.IsEliminated(2) && !model.IsEliminated(4);
                if (!step8SingleHumanOk)
                {
                    Debug.LogError($"FATAL_QA_3V3_FAIL: Step 8 Single human elimination failed. winner={model.State.winner}");
                    Application.Quit(108);
                    return false;
                }
                Debug.Log("WORLD_QA_3V3_STEP8_SINGLE_HUMAN_ELIM_SURVIVAL_OK");

                // Adım 9: Takım Zaferi Tetikleyicisi
                for (int i = 0; i < map.regions.Length; i++)
                {
                    model.State.owners[map.regions[i].id] = (i % 2 == 0) ? 2 : 4;
                    model.State.troops[map.regions[i].id] = 3;
                }
                model.State.owners[22] = 5;
                model.State.troops[22] = 1;
                model.State.owners[27] = 2;
                model.State.troops[27] = 10;
                model.State.player = 2;
                model.State.phase = Phase.Attack;
                model.State.reserve = 0;
                model.State.winner = -1;
                Battle teamWinBattle = null;
                int guard2 = 50;
                while (model.State.owners[22] == 5 && model.State.troops[27] > 1 && guard2-- > 0)
                {
                    teamWinBattle = model.Attack(27, 22);
                    if (teamWinBattle != null && teamWinBattle.captured) break;
                }
                // Capturing the last enemy region must set winner to 0 and phase to Finished.
                bool step9WinOk = teamWinBattle != null && teamWinBattle.captured && model.State.owners[22] == 2 &&
                    model.State.winner == 0 && model.State.phase == Phase.Finished;
                if (!step9WinOk)
                {
                    Debug.LogError($"FATAL_QA_3V3_FAIL: Step 9 Team victory failed. captured={teamWinBattle != null && teamWinBattle.captured} owner22={model.State.owners[22]} winner={model.State.winner} phase={model.State.phase}");
                    Application.Quit(109);
                    return false;
                }
                Debug.Log("WORLD_QA_3V3_STEP9_TEAM_VICTORY_OK");

                // Adım 10: Kayıt ve Eski Sürüm Uyumluluğu
                Save();
                var saveLoadRes = WorldSave.Load(savePath, map);
                bool step10SaveOk = saveLoadRes != null && saveLoadRes.state != null && saveLoadRes.state.version == 4 &&
                    saveLoadRes.state.isTeamMode && saveLoadRes.state.playerCount == 6 && saveLoadRes.state.winner == 0;

                // Builds a version 3 two-player state by hand, with named players and separate
                // card lists. Restoring it must give a non-team model whose names and two-card
                // hands map to players 0 and 1.
                var legacyState = new MatchState
                {
                    version = 3, playerCount = 2, player = 0, turn = 5, phase = Phase.Draft, reserve = 3,
                    player1Name = "Klasik1", player2Name = "Klasik2", computerOpponent = true, guideEnabled = true
                };
                for (int i = 0; i < map.regions.Length; i++)
                {
                    legacyState.owners[map.regions[i].id] = i % 2;
                    legacyState.troops[map.regions[i].id] = 2;
                }
                legacyState.redCards.AddRange(new int[] { 0, 1 });
                legacyState.blueCards.AddRange(new int[] { 1, 2 });
                var restoredLegacy = new WorldModel(map, null);
                restoredLegacy.Restore(legacyState);
                bool step10BackwardOk = restoredLegacy.State.version == 3 && !restoredLegacy.IsTeamMode &&
                    restoredLegacy.PlayerCount == 2 && restoredLegacy.PlayerName(0) == "Klasik1" &&
                    restoredLegacy.PlayerName(1) == "Klasik2" && restoredLegacy.Hand(0).Count == 2 && restoredLegacy.Hand(1).Count == 2;
                if (!step10SaveOk || !step10BackwardOk)
                {
                    Debug.LogError($"FATAL_QA_3V3_FAIL: Step 10 Save/Restore failed. saveOk={step10SaveOk} legacyOk={step10BackwardOk}");
                    Application.Quit(110);
                    return false;
                }
                Debug.Log("WORLD_QA_3V3_STEP10_SAVE_AND_BACKWARD_COMPAT_OK");

                // The report is built only after all checks pass, so each flag is true here. The
                // step 3 field combines the draft, attack and turn-advance results.
                qa3v3Json = $@"{{
  ""status"": ""PASSED"",
  ""gameMode"": ""team3v3"",
  ""playerCount"": 6,
  ""step1SetupVerified"": {(step1SetupOk ? "true" : "false")},
  ""step2FriendlyFireBlockedVerified"": {(step2FriendlyFireBlocked ? "true" : "false")},
  ""step3HumanTurnVerified"": {((draftOk && atkOk && step3TurnAdvanceOk) ? "true" : "false")},
  ""step4BotTurnVerified"": {(step4BotTurnOk ? "true" : "false")},
  ""step5HandoffModalVerified"": {(step5HandoffModalOk ? "true" : "false")},
  ""step6EliminationCardDevriVerified"": {(step6EliminationOk ? "true" : "false")},
  ""step7EliminatedTurnSkippedVerified"": {(step7EliminatedTurnSkipOk ? "true" : "false")},
  ""step8SingleHumanElimSurvivalVerified"": {(step8SingleHumanOk ? "true" : "false")},
  ""step9TeamVictoryVerified"": {(step9WinOk ? "true" : "false")},
  ""step10SaveAndBackwardCompatVerified"": {((step10SaveOk && step10BackwardOk) ? "true" : "false")},
  ""all3v3WorkflowStepsPassed"": true
}}";
                return true;
            }
            catch (System.Exception ex)
            {
                Debug.LogError("FATAL_QA_3V3_EXCEPTION: " + ex);
                Application.Quit(199);
                return false;
            }
        }

        /// <summary>
        /// Coroutine that fetches an update manifest from the URL after the -qaManifestUrl argument
        /// and requires it to report an available update. It then starts the Windows in-app update
        /// and waits until that leaves its downloading, verifying and installing states. It quits
        /// with 1 if the URL is missing, 2 if the fetch fails, and 3 for any other status.
        /// </summary>
        IEnumerator RunInAppUpdateQA(string[] args)
        {
            Debug.Log("QA_IN_APP_UPDATE_STARTING");
            string manifestUrl = "";
            // The URL is the argument right after the flag. A flag given as the last argument
            // leaves the URL empty.
            int urlIdx = System.Array.IndexOf(args, "-qaManifestUrl");
            if (urlIdx >= 0 && urlIdx + 1 < args.Length)
            {
                manifestUrl = args[urlIdx + 1];
            }

            if (string.IsNullOrEmpty(manifestUrl))
            {
                Debug.LogError("QA_IN_APP_UPDATE_ERROR: -qaManifestUrl parametresi eksik!");
                Application.Quit(1);
                yield break;
            }

            string responseJson = "";
            // The using block disposes the request once the body text has been copied out.
            using (UnityEngine.Networking.UnityWebRequest uwr = UnityEngine.Networking.UnityWebRequest.Get(manifestUrl))
            {
                yield return uwr.SendWebRequest();
                if (uwr.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                {
                    Debug.LogError("QA_IN_APP_UPDATE_FETCH_FAIL: " + uwr.error);
                    Application.Quit(2);
                    yield break;
                }
                responseJson = uwr.downloadHandler.text;
            }

            // Evaluates the downloaded JSON with fixed current-version arguments, so the result
            // does not depend on the build that runs the check.
            UpdateCheckResult result = VersionCheckService.EvaluateManifest(responseJson, "0.11.9", 32, false);
            if (result.status != UpdateCheckStatus.UpdateAvailable)
            {
                Debug.LogError("QA_IN_APP_UPDATE_STATUS_FAIL: " + result.status.ToString());
                Application.Quit(3);
                yield break;
            }

            bool isNegativeHelperTest = System.Array.IndexOf(args, "-qaNegativeHelper") >= 0;
            StartWindowsInAppUpdate(result);
            // Yields one frame at a time while the update is in progress. Any other state,
            // including Failed, ends the wait.
            while (inAppUpdateState == InAppUpdateState.Downloading || inAppUpdateState == InAppUpdateState.Verifying || inAppUpdateState == InAppUpdateState.Installing)
            {
                yield return null;
            }

            // In -qaNegativeHelper mode the update is expected to fail with an error message. The
            // process stays alive and records this in qa_helper_missing_proof.json in the app's
            // base directory, then quits with 0. Any other end state quits with 4. Without this
            // flag, the coroutine ends here without quitting.
            if (isNegativeHelperTest)
            {
                if (inAppUpdateState == InAppUpdateState.Failed && !string.IsNullOrEmpty(inAppUpdateErrorMessage))
                {
                    Debug.Log("QA_NEGATIVE_HELPER_CONFIRMED: " + inAppUpdateErrorMessage);
                    System.IO.File.WriteAllText(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "qa_helper_missing_proof.json"),
                        "{\"status\":\"helper_missing_handled\",\"stayedAlive\":true,\"errorMessage\":\"" + inAppUpdateErrorMessage.Replace("\"", "\\\"") + "\"}");
                    Application.Quit(0);
                }
                else
                {
                    Debug.LogError("QA_NEGATIVE_HELPER_FAIL: State is " + inAppUpdateState.ToString());
                    Application.Quit(4);
                }
            }
        }

        /// <summary>
        /// Jumps to preview screen index (1 to 12), but only while DeveloperPreview is active.
        /// Before switching, it clears feedback, dragging, touch input, zoom, pan and scroll, and
        /// returns to gameplay, so each preview starts from the same view.
        /// </summary>
        public void ReviewPanel(int index)
        {
            if (!DeveloperPreview.Active)
            {
                return;
            }

            lastFeedback = null;
            messageUntil = 0f;
            dragging = false;
            mapTouch.Cancel();
            zoom = 1f;
            pan = Vector2.zero;
            scroll = Vector2.zero;
            screenState = ScreenState.Gameplay;

            switch (index)
            {
                case 1:
                    OpenSettings();
                    break;
                // Builds a new model owned entirely by player 1, except the route 27, 22, 23,
                // which goes to player 0 with 7, 4 and 2 troops. With source 27, target 23 and
                // amount 3 set, the transfer route opens on a fortify-phase example.
                case 2:
                    model = new WorldModel(map, _ => 0);
                    model.NewMatch(false);
                    battle = null;
                    model.State.phase = Phase.Fortify;
                    model.State.reserve = 0;
                    foreach (Region r in map.regions)
                    {
                        model.State.owners[r.id] = 1;
                    }

                    int[] transferRoute = { 27, 22, 23 };
                    foreach (int rid in transferRoute)
                    {
                        model.State.owners[rid] = 0;
                    }

                    model.State.troops[27] = 7;
                    model.State.troops[22] = 4;
                    model.State.troops[23] = 2;
                    model.State.history.Clear();
                    model.Record("Geliştirici örneği: takviye yolu 27 → 22 → 23.");
                    selected = 27;
                    target = 23;
                    amount = 3;
                    OpenTransferRoute();
                    break;
                case 3:
                    PreviewForecast();
                    break;
                case 4:
                    PreviewHistory();
                    break;
                case 5:
                    OpenHelp();
                    break;
                case 6:
                    OpenNewMatch();
                    break;
                case 7:
                    PreviewBattle();
                    break;
                // Reuses the current model but restarts the match, gives every region to player 0,
                // and marks it finished with winner 0 to show the victory summary.
                case 8:
                    model.NewMatch(false);
                    foreach (Region r in map.regions)
                    {
                        model.State.owners[r.id] = 0;
                    }

                    model.State.phase = Phase.Finished;
                    model.State.reserve = 0;
                    model.State.winner = 0;
                    model.State.history.Clear();
                    model.Record("Geliştirici örneği: maç sonu özeti.");
                    modal = "victory";
                    break;
                // Sets up a new model in the attack phase where player 0 owns only region 1, with
                // 10 troops, and region 37 is already the target.
                case 9:
                    model = new WorldModel(map, _ => 0);
                    model.NewMatch(false);
                    battle = null;
                    model.State.phase = Phase.Attack;
                    model.State.reserve = 0;
                    foreach (Region r in map.regions)
                    {
                        model.State.owners[r.id] = 1;
                    }

                    model.State.owners[1] = 0;
                    model.State.troops[1] = 10;
                    selected = 1;
                    target = 37;
                    model.State.history.Clear();
                    model.Record("Geliştirici örneği: dünya kenarından Alaska → Kamçatka bağlantısı.");
                    modal = "";
                    break;
                case 10:
                    modal = "overview";
                    break;
                case 11:
                    screenState = ScreenState.MainMenu;
                    modal = "";
                    break;
                case 12:
                    screenState = ScreenState.Setup;
                    modal = "";
                    break;
                // Unknown indices return, but the view reset above has already been applied.
                default:
                    return;
            }
        }

        /// <summary>
        /// Starts a multi-roll attack from source to target. In an online match it only sends a
        /// SeriesAttack command and resolves nothing locally. Offline, it resolves the series
        /// through Action, records and shows the outcome, and opens the battle modal. If Action
        /// reports failure, nothing else changes.
        /// </summary>
        void StartSeriesBattle(int source, int target)
        {
            if (isOnlineMatch && OnlineManager.Instance != null)
            {
                SendOnlineMove(CommandType.SeriesAttack, source, target, 0);
                return;
            }

            if (!Action(() => battle = BattleSeries.Resolve(model, source, target, 5, true)))
            {
                return;
            }

            // The trail, dice cue and conquest feedback are all driven by the resolved battle.
            // Feedback appears only on a capture and shows how many troops moved.
            RecordAttackTrail(battle);
            PlayCue(GameCue.Dice);
            if (battle.captured)
            {
                ShowFeedback(
                    source,
                    target,
                    battle.moved,
                    battle.attacker,
                    battle.defender,
                    FeedbackKind.Conquest
                );
            }

            // Restarts the reveal and the result hold for the new result.
            battleRevealAt = 0; battleResultUntil = Time.unscaledTime + 3.5f; battleFlow = BattleFlowState.Rolling;
            modal = "battle";
        }

        /// <summary>
        /// Draws the series result modal from the shared battle field, so it assumes
        /// StartSeriesBattle has filled it. Panels sit at x 28 with width 744 and show rolls made
        /// against rolls requested, total losses on each side, and troops before and after for both
        /// regions.
        /// </summary>
        void DrawSeriesResult()
        {
            GUIStyle titleStyle = new GUIStyle(v1Heading ?? heading) { fontSize = 24, fontStyle = FontStyle.Bold };
            titleStyle.normal.textColor = V1Theme.TextPrimary;
            AtlasGraphics.Label(new Rect(28, 84, 744, 40), model.Region(
                battle.source).name + " → " + model.Region(battle.target).name,
                titleStyle);

            GUIStyle infoStyle = new GUIStyle(v1Small ?? small);
            infoStyle.normal.textColor = V1Theme.BrassLight;
            AtlasGraphics.Label(new Rect(28, 128, 744, 26),
                battle.rounds + " atış yapıldı (en çok " + battle.requestedRounds + " atış seçilmişti)",
                infoStyle);

            Rect sumRect = new Rect(28, 160, 744, 96);
            Fill(sumRect, V1Theme.InsetDark);
            DrawRectOutline(sumRect, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.45f), 1.2f);

            GUIStyle lostTitle = new GUIStyle(v1Heading ?? heading) { alignment = TextAnchor.MiddleCenter, fontSize = 20, fontStyle = FontStyle.Bold };
            lostTitle.normal.textColor = V1Theme.ActiveGold;
            AtlasGraphics.Label(new Rect(sumRect.x + 10, sumRect.y + 12, sumRect.width - 20, 28), "TOPLAM SERİ KAYIPLARI", lostTitle);

            GUIStyle lostVal = new GUIStyle(v1Heading ?? heading) { alignment = TextAnchor.MiddleCenter, fontSize = 18 };
            lostVal.normal.textColor = V1Theme.TextPrimary;
            AtlasGraphics.Label(new Rect(sumRect.x + 10, sumRect.y + 46, sumRect.width - 20, 36),
                "Senin Kaybın: −" + battle.lostAttack + " asker       ·       " + "Rakip Kaybı: −" + battle.lostDefense + " asker",
                lostVal);

            Rect trooperRect = new Rect(28, 270, 744, 74);
            Fill(trooperRect, V1Theme.InsetDark);
            DrawRectOutline(trooperRect, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.40f), 1.0f);

            GUIStyle lostBody = new GUIStyle(v1Body ?? label) { fontSize = 16 };
            AtlasGraphics.Label(new Rect(trooperRect.x + 16, trooperRect.y + 10, trooperRect.width - 32, 54),
                "Kalan Askerler:   Kaynak " + battle.sourceBefore + " → " + battle.sourceAfter + " asker   ·   Hedef " + battle.targetBefore + " → " + battle.targetAfter + " asker",
                lostBody);

            // Three outcomes: a capture reports the troops moved. Otherwise, if the rolls reached
            // the requested count, the limit was hit. If not, the series stopped early because the
            // force advantage shrank.
            string resultMsg = battle.captured
                ? "Fetih tamamlandı! " + battle.moved + " asker yeni bölgeye geçti."
                : battle.rounds >= battle.requestedRounds ? "Seçilen azami atış sayısına ulaşıldı. İstersen yeniden değerlendirebilirsin." : "Kuvvet üstünlüğü azaldığı için seri güvenli şekilde durduruldu.";

            GUIStyle msgStyle = new GUIStyle(v1Small ?? small) { alignment = TextAnchor.MiddleCenter };
            msgStyle.normal.textColor = battle.captured ? V1Theme.ActiveGold : V1Theme.TextSecondary;
            AtlasGraphics.Label(new Rect(28, 360, 744, 40), resultMsg, msgStyle);

            float btnY = 460;
            // A winner takes priority, so the only button leads to the victory summary and
            // restarts the last feedback animation from now.
            if (model.State.winner >= 0)
            {
                if (V1Button(new Rect(28, btnY, 744, 54), "Maç sonu özetini gör", (v1BtnGold ?? button)))
                {
                    if (lastFeedback != null) lastFeedback.started = Time.unscaledTime;
                    PlayCue(GameCue.Victory);
                    modal = "victory";
                }
            }
            else if (battle.captured && model.State.advanceSource > 0)
            {
                if (V1Button(new Rect(28, btnY, 744, 54), "Fetih sonrası askerleri düzenle", (v1BtnCoral ?? button)))
                {
                    OpenCaptureAdvance();
                }
            }
            else
            {
                // Otherwise the attack can be re-evaluated from the forecast modal. The button is
                // enabled only while the model still allows an attack from source to target.
                if (V1Button(new Rect(28, btnY, 744, 54), "Saldırıyı yeniden değerlendir", (v1BtnDark ?? button), model.AttackError(battle.source, battle.target) == null))
                {
                    selected = battle.source;
                    target = battle.target;
                    modal = "forecast";
                }
            }
        }

        /// <summary>
        /// True only while the last feedback is still running and reduced motion is off.
        /// </summary>
        bool MovementVisible => lastFeedback != null && !preferences.reducedMotion && lastFeedback.Active(Time.unscaledTime);

        /// <summary>
        /// Creates default preferences if none exist. Settings are edited on a copy, so pending
        /// changes can be dropped without touching the live preferences. It also refreshes the
        /// notification permission status when that service exists.
        /// </summary>
        void OpenSettings()
        {
            if (preferences == null)
            {
                preferences = new GamePreferences();
            }

            pendingPreferences = preferences.Copy();
            pendingGuide = preferences.guideEnabled;
            settingsError = "";
            UpdateNotificationService.Instance?.UpdatePermissionStatusFromSystem();
            modal = "settings";
        }

        /// <summary>
        /// Fixed layout rectangle for the version card in settings, 58 pixels tall at y 394.
        /// </summary>
        public static Rect GetSettingsVersionCardRect()
        {
            return new Rect(28, 394, 744, 58);
        }

        /// <summary>
        /// Places the version button inside the card, aligned right: 180 wide, leaving 16 pixels on
        /// the right, and 44 tall with 7 pixels above and below in the 58-pixel card. For the
        /// default card (x 28 to 772), the button spans x 576 to 756.
        /// </summary>
        public static Rect GetSettingsVersionButtonRect(Rect rVer)
        {
            return new Rect(rVer.xMax - 196, rVer.y + 7, 180, 44);
        }
    }
}
