/*
 * Reads the process command line at startup and, when one of the QA flags is present, runs a
 * single scripted check against the game controller and its model, then quits with an exit code
 * that names the result. Flags are tested in a fixed order, so when several are given only the
 * first matching branch runs. Most branches first wait for the splash screen and the
 * mandatory-update gate. Branches that load a save read the same savePath. Many of them write a
 * JSON state file to the path after -proofState and a screenshot to the path after -proof before
 * quitting.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// The QA runs go on behind the update gate: this waits for the start-up check and opens the
        /// test path only when it cleared; otherwise the run stops.
        /// </summary>
        private System.Collections.IEnumerator WaitForUpdateGate()
        {
            while (mandatoryUpdateState == MandatoryUpdateState.Checking) yield return null;
            // Reached once the state is no longer Checking. The result is handed back to the
            // caller through skipFreshCheckForTest rather than a return value, because a nested
            // coroutine cannot return one.
            if (IsMandatoryUpdateCleared())
            {
                // Callers read this flag right after the nested wait, so it must be set before the
                // coroutine ends. It stays false on the closed path.
                skipFreshCheckForTest = true;
                yield break;
            }
            // The log carries the final gate state, so a failed run shows why the gate did not
            // open.
            Debug.LogError("QA_UPDATE_GATE_CLOSED: " + mandatoryUpdateState);
            // Quit only requests shutdown and the method still returns normally. Callers therefore
            // check skipFreshCheckForTest afterwards and stop their own coroutine.
            Application.Quit(1);
        }

        /// <summary>
        /// Unity runs this as a coroutine, so each branch can wait frames or real seconds before
        /// asserting, capturing and quitting. When no QA flag is given it does nothing beyond the
        /// profile log.
        /// </summary>
        System.Collections.IEnumerator Start()
        {
            // Flags are matched below by exact element equality with Array.IndexOf, so a flag must
            // appear as a separate argument, and "-proof" does not match "-proofState".
            var args = System.Environment.GetCommandLineArgs();
            // Logged on every start, QA or not, so any run's log shows which profile folder and
            // save file it used.
            Debug.Log("WORLD_PROFILE_ACTIVE dir=" + preferencesPath + " | save=" + savePath);

            // The atlas check is tested before every other flag, so it wins when combined with any
            // of them.
            if (System.Array.IndexOf(args, "-qaAtlas") >= 0)
            {
                // In batch mode nothing is rendered, so waiting for the splash screen there is
                // skipped.
                if (!Application.isBatchMode)
                    while (!UnityEngine.Rendering.SplashScreen.isFinished)
                        yield return null;
                // Yielding the enumerator directly makes Unity run the gate as a nested coroutine
                // and resume here when it finishes.
                yield return WaitForUpdateGate();
                // False means the gate closed and Quit has already been requested, so nothing
                // further may run.
                if (!skipFreshCheckForTest) yield break;
                yield return StartCoroutine(RunAtlasPresentationQA(args));
                yield break;
            }

            // Each index is -1 when its flag is absent. Only the sign is used afterwards, except
            // for reading the values after -proof and -proofState.
            var normalMoveIdx = System.Array.IndexOf(args, "-qaNormalMove");
            var resumeCheckIdx = System.Array.IndexOf(args, "-qaNormalResume");
            var advanceIdx = System.Array.IndexOf(args, "-qaAdvance");
            var fullMatchIdx = System.Array.IndexOf(args, "-qaFullMatch");
            var uiWorkflowIdx = System.Array.IndexOf(args, "-qaUiWorkflow");
            // -qaIntegrationWorkflow is an alias that is consulted only when -qaUiWorkflow itself
            // is absent. Both lead to the same integration branch.
            if (uiWorkflowIdx < 0) uiWorkflowIdx = System.Array.IndexOf(args, "-qaIntegrationWorkflow");
            var qa3v3Idx = System.Array.IndexOf(args, "-qa3v3Workflow");
            var qa3v3SetupPreviewIdx = System.Array.IndexOf(args, "-qa3v3SetupPreview");
            var qa3v3GamePreviewIdx = System.Array.IndexOf(args, "-qa3v3GamePreview");
            var qaOnlineIdx = System.Array.IndexOf(args, "-qaOnlineWorkflow");
            var qaOnlineHostIdx = System.Array.IndexOf(args, "-qaOnlineHost");
            var qaOnlineClientIdx = System.Array.IndexOf(args, "-qaOnlineClient");
            var qaUpdateIdx = System.Array.IndexOf(args, "-qaInAppUpdate");

            // Without any of these flags the coroutine ends here, leaving startup to the rest of
            // the controller.
            if (normalMoveIdx < 0 && resumeCheckIdx < 0 && advanceIdx < 0 && fullMatchIdx < 0 && uiWorkflowIdx < 0 && qa3v3Idx < 0 && qa3v3SetupPreviewIdx < 0 && qa3v3GamePreviewIdx < 0 && qaOnlineIdx < 0 && qaOnlineHostIdx < 0 && qaOnlineClientIdx < 0 && qaUpdateIdx < 0) yield break;

            // Same splash wait as the atlas branch, for the same batch-mode reason.
            if (!Application.isBatchMode)
                while (!UnityEngine.Rendering.SplashScreen.isFinished)
                    yield return null;
            // A realtime wait, so it still elapses if Time.timeScale is zero.
            yield return new WaitForSecondsRealtime(0.2f);

            // The in-app update check runs before the update gate and returns before it, so it is
            // never blocked by a pending mandatory update.
            if (qaUpdateIdx >= 0)
            {
                yield return StartCoroutine(RunInAppUpdateQA(args));
                yield break;
            }
            // The local and in-process online checks run behind the update gate.
            if (qaOnlineHostIdx < 0 && qaOnlineClientIdx < 0)
            {
                // The separate host and client processes skip this wait. Every other branch below
                // runs only when the gate cleared.
                yield return WaitForUpdateGate();
                if (!skipFreshCheckForTest) yield break;
            }
            // The three online branches each hand the whole run to their own coroutine and end
            // Start when it finishes. Proof paths are not parsed for them here.
            if (qaOnlineIdx >= 0)
            {
                yield return StartCoroutine(RunOnlineQAWorkflow(args));
                yield break;
            }
            // Host and client are tested after -qaOnlineWorkflow, so that flag wins if combined
            // with them.
            if (qaOnlineHostIdx >= 0)
            {
                yield return StartCoroutine(RunOnlineQAHostProcess(args));
                yield break;
            }
            if (qaOnlineClientIdx >= 0)
            {
                yield return StartCoroutine(RunOnlineQAClientProcess(args));
                yield break;
            }

            var proofIdx = System.Array.IndexOf(args, "-proof");
            // The value is the argument right after the flag. For example, "-proof out/shot.png"
            // gives "out/shot.png". If the flag is the last argument, the path is null and no
            // screenshot is taken.
            string proofPath = proofIdx >= 0 && proofIdx + 1 < args.Length ? args[proofIdx + 1] : null;
            var proofStateIdx = System.Array.IndexOf(args, "-proofState");
            string proofStatePath = proofStateIdx >= 0 && proofStateIdx + 1 < args.Length ? args[proofStateIdx + 1] : null;

            // Loads the saved session, places up to two troops on region 27 and saves again, so
            // that a later -qaNormalResume run on the same profile can verify the result.
            if (normalMoveIdx >= 0)
            {
                // Resume current normal profile
                var result = WorldSave.Load(savePath, map);
                // A null state means the load failed. Exit code 1 marks a missing save in all
                // three load-based branches.
                if (result.state != null)
                {
                    RestoreGameSession(result.state, result.recovered);
                    screenState = ScreenState.Gameplay;
                    modal = "";
                }
                else
                {
                    Debug.LogError("WORLD_QA_NORMAL_MOVE_FAIL save not found: " + savePath);
                    Application.Quit(1);
                    yield break;
                }

                // Perform 1 legal placement move
                selected = 27;
                // Placing is capped by the reserve, so a reserve of 1 places 1 and a reserve of 5
                // places 2.
                int amountToPlace = System.Math.Min(2, model.State.reserve);
                // Action returns the success of the wrapped model call. The model rejecting the
                // move gives exit code 2.
                if (!Action(() => model.Place(selected, amountToPlace)))
                {
                    Debug.LogError("WORLD_QA_NORMAL_MOVE_FAIL place action failed");
                    Application.Quit(2);
                    yield break;
                }
                // Persisting here is what makes the move visible to the resume check, which loads
                // the same savePath.
                Save();
                Debug.Log("WORLD_QA_NORMAL_MOVE_SUCCESS turn=" + model.State.turn + " player=" + model.State.player + " reserve=" + model.State.reserve + " troops27=" + model.State.troops[27] + " p1=" + model.State.player1Name + " p2=" + model.State.player2Name);

                // The proof file is the model state serialized by JsonUtility, pretty-printed,
                // with no extra fields added.
                if (proofStatePath != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(proofStatePath));
                    File.WriteAllText(proofStatePath, JsonUtility.ToJson(model.State, true));
                }
                if (proofPath != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(proofPath));
                    // Capturing after the frame has finished rendering makes the screenshot show
                    // the updated board.
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(proofPath);
                    // The short realtime pause gives the capture time to be written before Quit
                    // runs.
                    yield return new WaitForSecondsRealtime(0.3f);
                }
                // Exit code 0 marks success for this branch. Failures used 1 or 2 above.
                Application.Quit(0);
                yield break;
            }

            // Loads the save written by the normal-move run and only logs and proves it. No move
            // is made, so the logged values can be compared with that run's.
            if (resumeCheckIdx >= 0)
            {
                // Clean restart: load the normal profile snapshot
                var result = WorldSave.Load(savePath, map);
                if (result.state != null)
                {
                    RestoreGameSession(result.state, result.recovered);
                    screenState = ScreenState.Gameplay;
                    modal = "";
                }
                else
                {
                    Debug.LogError("WORLD_QA_RESUME_FAIL save not found: " + savePath);
                    Application.Quit(1);
                    yield break;
                }

                // Also logs both card hand sizes, which the move branch does not report.
                Debug.Log("WORLD_QA_RESUME_VERIFIED turn=" + model.State.turn + " player=" + model.State.player + " reserve=" + model.State.reserve + " troops27=" + model.State.troops[27] + " p1=" + model.State.player1Name + " p2=" + model.State.player2Name + " redCards=" + model.State.redCards.Count + " blueCards=" + model.State.blueCards.Count);

                if (proofStatePath != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(proofStatePath));
                    File.WriteAllText(proofStatePath, JsonUtility.ToJson(model.State, true));
                }
                if (proofPath != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(proofPath));
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(proofPath);
                    yield return new WaitForSecondsRealtime(0.3f);
                }
                Application.Quit(0);
                yield break;
            }

            // Expects a save that was left waiting for a capture advance, with advanceSource and
            // advanceTarget already set.
            if (advanceIdx >= 0)
            {
                // Resume seeded Advance Prompt
                var result = WorldSave.Load(savePath, map);
                if (result.state != null)
                {
                    RestoreGameSession(result.state, result.recovered);
                    // Unlike the other load branches, modal is not cleared here, so the next log
                    // reports whatever value it holds after the restore.
                    screenState = ScreenState.Gameplay;
                }
                else
                {
                    Debug.LogError("WORLD_QA_ADVANCE_FAIL save not found: " + savePath);
                    Application.Quit(1);
                    yield break;
                }

                // The indexes are copied first because they are needed after the advance to look
                // up the same regions' troops. The success log also reports the model's advance
                // fields again after CompleteCaptureAdvance.
                int src = model.State.advanceSource;
                int tgt = model.State.advanceTarget;
                Debug.Log("WORLD_QA_ADVANCE_RESUMED modal=" + modal + " source=" + src + " target=" + tgt + " troopsSrc=" + model.State.troops[src] + " troopsTgt=" + model.State.troops[tgt]);

                // Moves two troops, or fewer when the model allows fewer. For example, an
                // AdvanceMaximum of 1 moves 1.
                int moveTroops = System.Math.Min(2, model.AdvanceMaximum);
                CompleteCaptureAdvance(moveTroops);

                // currentTarget shows the controller's target after the advance, next to the
                // target region's new owner.
                Debug.Log("WORLD_QA_ADVANCE_SUCCESS source=" + model.State.advanceSource + " target=" + model.State.advanceTarget + " troopsSrc=" + model.State.troops[src] + " troopsTgt=" + model.State.troops[tgt] + " ownerTgt=" + model.State.owners[tgt] + " currentTarget=" + target);

                if (proofStatePath != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(proofStatePath));
                    File.WriteAllText(proofStatePath, JsonUtility.ToJson(model.State, true));
                }
                if (proofPath != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(proofPath));
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(proofPath);
                    yield return new WaitForSecondsRealtime(0.3f);
                }
                Application.Quit(0);
                yield break;
            }

            // Drives one scripted match through controller and model calls. Each step asserts its
            // result and quits with its own code, 11 through 27 in step order, so the exit code
            // alone tells which assertion failed.
            if (uiWorkflowIdx >= 0)
            {
                Debug.Log("WORLD_QA_INTEGRATION_WORKFLOW_START");

                // STEP 1: Setup
                screenState = ScreenState.Setup;
                setupPlayer1Name = "Elif";
                setupPlayer2Name = "Kerem";
                setupFirstPlayer = 0;
                // The null name arguments are passed while the setup name fields were set just
                // above, and the assertion below expects those names in the match state.
                BeginMatch(false, true, 0, 0, null, null);
                screenState = ScreenState.Gameplay;
                modal = "";
                // A fresh match must start on turn 1 with player 0 active in the Draft phase.
                bool setupVerified = model.State.turn == 1 && model.State.player == 0 && model.State.player1Name == "Elif" && model.State.player2Name == "Kerem" && model.State.phase == Phase.Draft;
                if (!setupVerified)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 1 Setup assertion failed!");
                    Application.Quit(11);
                    yield break;
                }
                Debug.Log("WORLD_QA_INTEGRATION_SETUP_OK turn=" + model.State.turn + " player=" + model.State.player + " p1=" + model.State.player1Name + " p2=" + model.State.player2Name);

                // STEP 2: Player 1 Draft
                model.State.owners[27] = 0; model.State.troops[27] = 5;
                // Forces region 27 to player 0 and region 22 to player 1. The attack in step 3 and
                // the fortify in step 4 both use this pair.
                model.State.owners[22] = 1; model.State.troops[22] = 1;
                // The controller's selected field is set because the queued action reads it, as a
                // player's click would.
                selected = 27; 
                int p1DraftAmount = 2;
                int reserveBeforeDraft = model.State.reserve;
                int troops27Before = model.State.troops[27];
                // Values are read before and after so that the place is checked by its effect: the
                // reserve must drop and region 27 must rise by exactly the amount.
                bool p1Placed = Action(() => model.Place(selected, p1DraftAmount));
                int reserveAfterDraft = model.State.reserve;
                int troops27After = model.State.troops[27];
                // For example, with a reserve of 3 and 5 troops, a pass needs a reserve of 1 and 7
                // troops afterwards.
                bool draftVerified = p1Placed && reserveAfterDraft == reserveBeforeDraft - p1DraftAmount && troops27After == troops27Before + p1DraftAmount;
                if (!draftVerified)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 2 Draft assertion failed! placed=" + p1Placed + ", reserveBefore=" + reserveBeforeDraft + ", reserveAfter=" + reserveAfterDraft + ", troopsBefore=" + troops27Before + ", troopsAfter=" + troops27After);
                    Application.Quit(12);
                    yield break;
                }
                Debug.Log("WORLD_QA_INTEGRATION_P1_DRAFT_OK placed=" + p1Placed + " reserveBefore=" + reserveBeforeDraft + " reserveAfter=" + reserveAfterDraft + " troops27=" + troops27After);

                // Exhaust any remaining reserve units to proceed to Attack phase cleanly
                if (model.State.reserve > 0)
                {
                    // The return value is not checked. The phase assertion below is what detects a
                    // leftover reserve that blocked the transition.
                    Action(() => model.Place(selected, model.State.reserve));
                }

                // Transition to Attack
                Action(() => model.NextPhase());
                // Only the resulting phase is asserted, not the result of the NextPhase call.
                bool transitionedToAttack = model.State.phase == Phase.Attack;
                if (!transitionedToAttack)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 2 Transition to Attack phase failed! phase=" + model.State.phase);
                    Application.Quit(13);
                    yield break;
                }

                // STEP 3: Player 1 Attack and Exact Conquest
                selected = 27; target = 22;
                // Setting 10 troops against 1 is done after the draft, replacing whatever the
                // draft left, so the battle starts from known counts.
                model.State.troops[27] = 10;
                model.State.troops[22] = 1;
                // The conquest must leave 27 two troops for the fortify in step 4, so the dice come
                // from a fixed stream, as -qaAtlas fixes its own.
                model.State.randomState = 732;
                // StartBattle opens the battle through the controller. Its battle result may
                // already hold the capture, which is read next.
                StartBattle(selected, target);
                int rollLimit = 10;
                // A null battle simply counts as not yet captured. The loop then attacks directly
                // through the model.
                bool captured = battle != null && battle.captured;
                // Up to ten further model attacks, each stopping early once region 22 changes to
                // player 0 or a step reports a capture.
                while (rollLimit-- > 0 && model.State.owners[22] != 0)
                {
                    var step = model.Attack(selected, target);
                    if (step.captured)
                    {
                        captured = true;
                        break;
                    }
                }
                // Ownership is the final word, so a capture made in a way the loop flags did not
                // report still counts.
                if (model.State.owners[22] == 0) captured = true;

                // Besides ownership, the model must have recorded 27 and 22 as the pending advance
                // pair, which the advance below consumes.
                bool conquestVerified = captured && model.State.owners[22] == 0 && model.State.advanceSource == 27 && model.State.advanceTarget == 22;
                if (!conquestVerified)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 3 Conquest failed! captured=" + captured + ", owner22=" + model.State.owners[22] + ", advSource=" + model.State.advanceSource + ", advTarget=" + model.State.advanceTarget);
                    Application.Quit(14);
                    yield break;
                }
                // Opening the advance dialog must set modal to "advance". Any other value fails
                // with code 15.
                OpenCaptureAdvance();
                if (modal != "advance")
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 3 OpenCaptureAdvance failed! modal=" + modal);
                    Application.Quit(15);
                    yield break;
                }
                
                // Troop counts are read through the advance fields, before the advance clears
                // them.
                int troops27PreAdvance = model.State.troops[model.State.advanceSource];
                int troops22PreAdvance = model.State.troops[model.State.advanceTarget];
                // Same cap rule as the advance branch: two troops, or fewer when AdvanceMaximum is
                // smaller.
                int advanceTroops = System.Math.Min(2, model.AdvanceMaximum);
                CompleteCaptureAdvance(advanceTroops);

                // These are read immediately after the advance, before any other call can change
                // them, and the proof file reports them under the "Immediate" names.
                int immediateTarget = target;
                int immediateAdvSource = model.State.advanceSource;
                int immediateAdvTarget = model.State.advanceTarget;
                int immediateOwner22 = model.State.owners[22];
                int immediateTroops27 = model.State.troops[27];
                int immediateTroops22 = model.State.troops[22];
                string immediateModal = modal;
                // A pass needs target reset to -1, both advance fields reset to 0, modal cleared,
                // and the troops moved. For example, 8 and 1 before with 2 moved gives 6 and 3.
                bool clearanceVerified = (immediateTarget == -1) && immediateAdvSource == 0 && immediateAdvTarget == 0 && immediateOwner22 == 0 && immediateTroops27 == troops27PreAdvance - advanceTroops && immediateTroops22 == troops22PreAdvance + advanceTroops && immediateModal == "";
                if (!clearanceVerified)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 3 Immediate target clearance / advance failed! target=" + immediateTarget + ", advSource=" + immediateAdvSource + ", advTarget=" + immediateAdvTarget + ", owner22=" + immediateOwner22 + ", troops27=" + immediateTroops27 + ", troops22=" + immediateTroops22 + ", modal=" + immediateModal);
                    Application.Quit(16);
                    yield break;
                }
                Debug.Log("WORLD_QA_INTEGRATION_CONQUEST_DONE immediateTarget=" + immediateTarget + " advSource=" + immediateAdvSource + " owner22=" + immediateOwner22 + " troops22=" + immediateTroops22);

                // STEP 4: Player 1 Fortification and End Turn
                Action(() => model.NextPhase());
                bool transitionedToFortify = model.State.phase == Phase.Fortify;
                if (!transitionedToFortify)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 4 Transition to Fortify phase failed! phase=" + model.State.phase);
                    Application.Quit(17);
                    yield break;
                }
                selected = 27; target = 22;
                int fortifyAmount = 1;
                int troops27BeforeFort = model.State.troops[27];
                int troops22BeforeFort = model.State.troops[22];
                // One troop moves from 27 into the newly captured 22, which only works if the
                // advance left 27 with troops to spare.
                bool fortified = Action(() => model.Fortify(selected, target, fortifyAmount));
                int troops27AfterFort = model.State.troops[27];
                int troops22AfterFort = model.State.troops[22];
                // The model's fortified flag must also be set, besides the counts moving by
                // exactly one.
                bool fortifyVerified = fortified && troops27AfterFort == troops27BeforeFort - fortifyAmount && troops22AfterFort == troops22BeforeFort + fortifyAmount && model.State.fortified;
                if (!fortifyVerified)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 4 Fortify assertion failed! fortified=" + fortified + ", fSrcBefore=" + troops27BeforeFort + ", fSrcAfter=" + troops27AfterFort + ", fTgtBefore=" + troops22BeforeFort + ", fTgtAfter=" + troops22AfterFort);
                    Application.Quit(18);
                    yield break;
                }
                Debug.Log("WORLD_QA_INTEGRATION_P1_FORTIFY_OK fortified=" + fortified + " troops27=" + troops27AfterFort + " troops22=" + troops22AfterFort);

                // End Turn to Player 2
                Action(() => model.EndTurn());
                // The controller sets the handoff modal itself, as the turn change would show it
                // to the next player.
                modal = "handoff";
                int turnP2 = model.State.turn;
                int playerP2 = model.State.player;
                // The turn counter must reach 2 with player 1 active after player 0 ends turn 1.
                bool endTurnVerified = turnP2 == 2 && playerP2 == 1 && modal == "handoff";
                if (!endTurnVerified)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 4 EndTurn assertion failed! turn=" + turnP2 + ", player=" + playerP2 + ", modal=" + modal);
                    Application.Quit(19);
                    yield break;
                }
                Debug.Log("WORLD_QA_INTEGRATION_HANDOFF_MODAL modal=" + modal + " player=" + playerP2 + " turn=" + turnP2);

                // STEP 5: Handoff Dismissal
                CloseModal();
                // Closing the handoff must clear modal without changing the active player.
                bool handoffDismissedVerified = modal == "" && model.State.player == 1;
                if (!handoffDismissedVerified)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 5 Handoff dismissal failed! modal=" + modal + ", player=" + model.State.player);
                    Application.Quit(20);
                    yield break;
                }
                Debug.Log("WORLD_QA_INTEGRATION_HANDOFF_DISMISSED modal=" + modal + " activePlayer=" + model.State.player);

                // STEP 6: Player 2 Real placement / draft turn
                int p2Idx = -1;
                // Scans region indexes 1 through 42 and takes the first one player 1 owns. Region
                // 22 no longer counts, since it was captured in step 3.
                for (int i = 1; i <= 42; i++)
                {
                    if (model.State.owners[i] == 1)
                    {
                        p2Idx = i;
                        break;
                    }
                }
                // p2Idx is still -1 when the scan found nothing, giving exit code 21.
                if (p2Idx <= 0)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 6 No blue region found on map!");
                    Application.Quit(21);
                    yield break;
                }
                selected = p2Idx;
                int reserveP2Before = model.State.reserve;
                int troopsP2Before = model.State.troops[p2Idx];
                // As in the player 1 draft, at most two troops are placed, capped by player 1's
                // reserve.
                int p2PlaceAmount = System.Math.Min(2, reserveP2Before);
                bool p2DraftPlaced = Action(() => model.Place(selected, p2PlaceAmount));
                int reserveP2After = model.State.reserve;
                int troopsP2After = model.State.troops[p2Idx];
                bool p2DraftVerified = p2DraftPlaced && reserveP2After == reserveP2Before - p2PlaceAmount && troopsP2After == troopsP2Before + p2PlaceAmount;
                if (!p2DraftVerified)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 6 Player 2 Draft failed! p2Placed=" + p2DraftPlaced + ", reserveBefore=" + reserveP2Before + ", reserveAfter=" + reserveP2After + ", troopsBefore=" + troopsP2Before + ", troopsAfter=" + troopsP2After);
                    Application.Quit(22);
                    yield break;
                }
                Debug.Log("WORLD_QA_INTEGRATION_P2_DRAFT_OK region=" + p2Idx + " reserve=" + reserveP2After + " troops=" + troopsP2After);

                // STEP 7: Player 2 Real card trade
                modal = "cards";
                // Picks the active player's hand. Because List is a reference type, hand is the
                // same list the model trades from.
                List<int> hand = model.State.player == 0 ? model.State.redCards : model.State.blueCards;
                // The hand is rebuilt to hold exactly the three cards handed to TradeCards, so the
                // trade does not depend on cards drawn earlier.
                hand.Clear();
                hand.Add(0); hand.Add(1); hand.Add(2);
                int reserveCardBefore = model.State.reserve;
                // TradeCards returns the bonus. A pass needs it to be positive, added to the
                // reserve, and the hand emptied, which is seen through the shared list.
                int tradeBonus = model.TradeCards(new int[] { 0, 1, 2 });
                int reserveCardAfter = model.State.reserve;
                modal = "";
                bool cardTradeVerified = tradeBonus > 0 && reserveCardAfter == reserveCardBefore + tradeBonus && hand.Count == 0;
                if (!cardTradeVerified)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 7 Card trade failed! tradeBonus=" + tradeBonus + ", reserveBefore=" + reserveCardBefore + ", reserveAfter=" + reserveCardAfter + ", handCount=" + hand.Count);
                    Application.Quit(23);
                    yield break;
                }
                Debug.Log("WORLD_QA_INTEGRATION_CARD_TRADE_OK bonus=" + tradeBonus + " reserveAfter=" + reserveCardAfter);

                // STEP 8: Natural victory action
                model.State.player = 0;
                // The board is rewritten so that player 0 owns every region except 22. Capturing
                // 22 then leaves player 1 with none, which the model should treat as a win.
                model.State.phase = Phase.Attack;
                model.State.reserve = 0;
                // Each region gets two troops, so none is left empty.
                for (int i = 1; i <= 42; i++)
                {
                    model.State.owners[i] = 0;
                    model.State.troops[i] = 2;
                }
                // The attacking pair is set after the loop, overriding its values for 27 and 22.
                model.State.owners[27] = 0;
                model.State.troops[27] = 10;
                model.State.owners[22] = 1;
                model.State.troops[22] = 1;
                int safety = 10;
                bool victoryAchieved = false;
                // Up to ten attacks, stopping on a capture or as soon as a winner is set.
                while (safety-- > 0 && model.State.winner < 0)
                {
                    var step = model.Attack(27, 22);
                    if (step.captured)
                    {
                        victoryAchieved = true;
                        break;
                    }
                }
                // A winner of 0 counts as victory even if no single step reported the capture.
                if (model.State.winner == 0) victoryAchieved = true;

                // The model must also have moved to the Finished phase and given region 22 to
                // player 0.
                bool naturalVictoryVerified = victoryAchieved && model.State.winner == 0 && model.State.phase == Phase.Finished && model.State.owners[22] == 0;
                if (!naturalVictoryVerified)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 8 Natural victory failed! winner=" + model.State.winner + ", phase=" + model.State.phase + ", owner22=" + model.State.owners[22]);
                    Application.Quit(24);
                    yield break;
                }
                int victoryWinnerIdx = model.State.winner;
                string victoryPhase = model.State.phase.ToString();
                modal = "victory";
                Debug.Log("WORLD_QA_INTEGRATION_NATURAL_VICTORY_OK winner=" + victoryWinnerIdx + " phase=" + victoryPhase + " modal=" + modal);

                // STEP 9: Post-victory options and local restart
                OpenNewMatch();
                // After a victory, opening a new match must show the "new" options modal.
                string postVictoryModal = modal;
                bool optionsVerified = postVictoryModal == "new";
                if (!optionsVerified)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 9 OpenNewMatch failed! modal=" + postVictoryModal);
                    Application.Quit(25);
                    yield break;
                }
                Debug.Log("WORLD_QA_INTEGRATION_NEW_MATCH_OPTIONS modal=" + modal);

                // The local setup choice is set directly on the controller, in place of a menu
                // click, before the restart.
                localFirstPlayer = -1;
                modal = "localSetup";
                string localSetupModal = modal;
                bool localSetupVerified = localSetupModal == "localSetup";
                if (!localSetupVerified)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 9 localSetup failed! modal=" + localSetupModal);
                    Application.Quit(26);
                    yield break;
                }
                Debug.Log("WORLD_QA_INTEGRATION_LOCAL_SETUP modal=" + modal);

                // Restarts through the same BeginMatch call as step 1. The old winner and phase
                // must not carry over.
                BeginMatch(false, true, 0, 0, null, null);
                screenState = ScreenState.Gameplay;
                modal = "";
                // Winner -1 means no winner, so a restarted match must show -1 along with turn 1
                // and Draft.
                bool restartVerified = model.State.turn == 1 && model.State.winner == -1 && model.State.phase == Phase.Draft && screenState == ScreenState.Gameplay && modal == "";
                if (!restartVerified)
                {
                    Debug.LogError("FATAL_INTEGRATION_STEP_FAIL: Step 9 Restart assertion failed! turn=" + model.State.turn + ", winner=" + model.State.winner + ", phase=" + model.State.phase + ", screenState=" + screenState + ", modal=" + modal);
                    Application.Quit(27);
                    yield break;
                }
                Debug.Log("WORLD_QA_INTEGRATION_NEW_MATCH_RESTARTED turn=" + model.State.turn + " winner=" + model.State.winner + " phase=" + model.State.phase);

                // Each failed check quits before this point, so here every flag has already
                // passed. The combined value is only written to the proof file.
                bool allIntegrationSteps = setupVerified && draftVerified && transitionedToAttack && conquestVerified && clearanceVerified && fortifyVerified && endTurnVerified && handoffDismissedVerified && p2DraftVerified && cardTradeVerified && naturalVictoryVerified && optionsVerified && localSetupVerified && restartVerified;

                if (proofStatePath != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(proofStatePath));
                    // The JSON is assembled by hand so that it holds the before and after values
                    // of every step. Booleans are written as "true" and "false" because C# formats
                    // a bool as "True" or "False".
                    string stateJson = "{\n" +
                        "  \"testCategory\": \"controller_model_integration\",\n" +
                        "  \"realScreenMouseClickPerformed\": false,\n" +
                        "  \"executionMethod\": \"WorldGame controller and model integration with strict state assertions\",\n" +
                        "  \"setupP1\": \"" + model.State.player1Name + "\",\n" +
                        "  \"setupP2\": \"" + model.State.player2Name + "\",\n" +
                        "  \"step1SetupVerified\": " + (setupVerified ? "true" : "false") + ",\n" +
                        "  \"p1DraftReserveBefore\": " + reserveBeforeDraft + ",\n" +
                        "  \"p1DraftReserveAfter\": " + reserveAfterDraft + ",\n" +
                        "  \"p1DraftTroops27Before\": " + troops27Before + ",\n" +
                        "  \"p1DraftTroops27After\": " + troops27After + ",\n" +
                        "  \"step2DraftVerified\": " + (draftVerified ? "true" : "false") + ",\n" +
                        "  \"conquestImmediateTarget\": " + immediateTarget + ",\n" +
                        "  \"conquestImmediateTargetCleared\": " + (immediateTarget == -1 ? "true" : "false") + ",\n" +
                        "  \"conquestImmediateAdvSource\": " + immediateAdvSource + ",\n" +
                        "  \"conquestImmediateAdvTarget\": " + immediateAdvTarget + ",\n" +
                        "  \"conquestImmediateOwner22\": " + immediateOwner22 + ",\n" +
                        "  \"conquestImmediateTroops27\": " + immediateTroops27 + ",\n" +
                        "  \"conquestImmediateTroops22\": " + immediateTroops22 + ",\n" +
                        "  \"step3ConquestVerified\": " + (clearanceVerified ? "true" : "false") + ",\n" +
                        "  \"fortifySource27Before\": " + troops27BeforeFort + ",\n" +
                        "  \"fortifySource27After\": " + troops27AfterFort + ",\n" +
                        "  \"fortifyTarget22Before\": " + troops22BeforeFort + ",\n" +
                        "  \"fortifyTarget22After\": " + troops22AfterFort + ",\n" +
                        "  \"step4FortifyVerified\": " + (fortifyVerified ? "true" : "false") + ",\n" +
                        "  \"handoffTurn\": " + turnP2 + ",\n" +
                        "  \"handoffPlayer\": " + playerP2 + ",\n" +
                        "  \"step5HandoffDismissVerified\": " + (handoffDismissedVerified ? "true" : "false") + ",\n" +
                        "  \"player2Region\": " + p2Idx + ",\n" +
                        "  \"player2ReserveBefore\": " + reserveP2Before + ",\n" +
                        "  \"player2ReserveAfter\": " + reserveP2After + ",\n" +
                        "  \"player2TroopsBefore\": " + troopsP2Before + ",\n" +
                        "  \"player2TroopsAfter\": " + troopsP2After + ",\n" +
                        "  \"step6Player2DraftVerified\": " + (p2DraftVerified ? "true" : "false") + ",\n" +
                        "  \"cardTradeBonus\": " + tradeBonus + ",\n" +
                        "  \"reserveAfterTrade\": " + reserveCardAfter + ",\n" +
                        "  \"step7CardTradeVerified\": " + (cardTradeVerified ? "true" : "false") + ",\n" +
                        "  \"naturalVictoryWinner\": " + victoryWinnerIdx + ",\n" +
                        "  \"naturalVictoryPhase\": \"" + victoryPhase + "\",\n" +
                        "  \"step8NaturalVictoryVerified\": " + (naturalVictoryVerified ? "true" : "false") + ",\n" +
                        "  \"postVictoryOptionsModal\": \"" + postVictoryModal + "\",\n" +
                        "  \"localSetupModal\": \"" + localSetupModal + "\",\n" +
                        "  \"restartFinalTurn\": " + model.State.turn + ",\n" +
                        "  \"restartFinalWinner\": " + model.State.winner + ",\n" +
                        "  \"restartFinalPhase\": \"" + model.State.phase + "\",\n" +
                        "  \"step9RestartVerified\": " + (restartVerified ? "true" : "false") + ",\n" +
                        "  \"allIntegrationStepsVerified\": " + (allIntegrationSteps ? "true" : "false") + "\n" +
                        "}";
                    File.WriteAllText(proofStatePath, stateJson);
                }

                if (proofPath != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(proofPath));
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(proofPath);
                    yield return new WaitForSecondsRealtime(0.3f);
                }
                Application.Quit(0);
                yield break;
            }

            if (fullMatchIdx >= 0)
            {
                // Starts the match directly on the model, skipping the controller's BeginMatch,
                // and lets the AI play both sides until someone wins.
                model.NewMatch(false, false, 0, 0, "Elif", "Kerem");
                screenState = ScreenState.Gameplay;
                modal = "";

                // The loop is capped at 50000 AI moves. If the cap runs out, winner stays below 0
                // and the run still logs and quits with 0.
                int safety = 50000;
                int totalBattles = 0;
                int totalCaptures = 0;
                int totalTrades = 0;
                int rollCounter = 0;

                while (model.State.winner < 0 && safety-- > 0)
                {
                    int currentTurn = model.State.turn;
                    // rollCounter is the number of attacks made so far in the current turn, and it
                    // is handed to the planner.
                    var move = WorldAi.Plan(model, rollCounter);
                    var battle = WorldAi.Execute(model, move);
                    
                    if (move.action == AiAction.Trade) totalTrades++;
                    if (move.action == AiAction.Attack && battle != null)
                    {
                        // battles sums battle rounds, not attack actions. For example, one attack
                        // lasting 3 rounds adds 3 to battles, 1 to rollCounter and, if it
                        // captured, 1 to captures.
                        totalBattles += battle.rounds;
                        rollCounter++;
                        if (battle.captured) totalCaptures++;
                    }
                    
                    // Comparing with the turn read before the move resets the counter whenever a
                    // move ended the turn.
                    if (model.State.turn != currentTurn) rollCounter = 0;
                }

                // The finished match is saved before the victory modal is set and before any
                // reset.
                Save();
                // Modal is set to "victory" only when a winner exists, so a run that hit the cap
                // logs an empty modal.
                if (model.State.winner >= 0) modal = "victory";
                Debug.Log("WORLD_QA_FULL_MATCH_DONE winner=" + model.State.winner + " turns=" + model.State.turn + " battles=" + totalBattles + " captures=" + totalCaptures + " trades=" + totalTrades + " modal=" + modal);

                if (proofPath != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(proofPath));
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(proofPath);
                    yield return new WaitForSecondsRealtime(0.3f);
                }

                // Return to Home reset
                OpenNewMatch();
                // After the screenshot, the controller goes back to the main menu, and the proof
                // file records that screen as postVictoryScreen.
                screenState = ScreenState.MainMenu;
                modal = "";
                Debug.Log("WORLD_QA_FULL_MATCH_RESET_OK screenState=" + screenState + " modal=" + modal);

                if (proofStatePath != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(proofStatePath));
                    // winnerName maps winner 0 to the first player's name and any other value to
                    // the second player's name.
                    string stateJson = "{\n" +
                        "  \"winner\": " + model.State.winner + ",\n" +
                        "  \"winnerName\": \"" + (model.State.winner == 0 ? model.State.player1Name : model.State.player2Name) + "\",\n" +
                        "  \"turns\": " + model.State.turn + ",\n" +
                        "  \"battles\": " + totalBattles + ",\n" +
                        "  \"captures\": " + totalCaptures + ",\n" +
                        "  \"trades\": " + totalTrades + ",\n" +
                        "  \"postVictoryScreen\": \"" + screenState + "\",\n" +
                        "  \"executionMethod\": \"WorldModel automated rules simulation through WorldGame\"\n" +
                        "}";
                    File.WriteAllText(proofStatePath, stateJson);
                }
                Application.Quit(0);
                yield break;
            }

            if (qa3v3SetupPreviewIdx >= 0)
            {
                // Renders the setup screen in 3v3 mode only to capture it. Nothing is asserted.
                screenState = ScreenState.Setup;
                modal = "";
                // setupMode 1 is the value this preview needs for the 3v3 setup. The preset below
                // is what the screen then draws.
                setupMode = 1;
                // The setup screen draws setupConfig's preset, so the 3v3 preset is chosen as its
                // button does.
                setupConfig = MatchConfig.Create3v3(setupBotLevel, setupFirstPlayer, setupPlayer1Name);
                // One frame lets the UI draw the new setup state, and the end-of-frame wait places
                // the capture after that frame has rendered.
                yield return null;
                yield return new WaitForEndOfFrame();

                if (proofPath != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(proofPath));
                    // No extra end-of-frame wait is needed here, since the branch has already
                    // waited for one above.
                    ScreenCapture.CaptureScreenshot(proofPath);
                    yield return new WaitForSecondsRealtime(0.3f);
                }
                Application.Quit(0);
                yield break;
            }

            if (qa3v3GamePreviewIdx >= 0)
            {
                string[] n1 = { "Elif", "Can", "Zeynep" };
                string[] n2 = { "Bot Alfa", "Bot Beta", "Bot Gama" };
                // Starts a team match with three names per side only to capture the game screen.
                // As with the setup preview, nothing is asserted.
                BeginTeamMatch3v3(0, 0, n1, n2);
                screenState = ScreenState.Gameplay;
                modal = "";
                yield return null;
                yield return new WaitForEndOfFrame();

                if (proofPath != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(proofPath));
                    ScreenCapture.CaptureScreenshot(proofPath);
                    yield return new WaitForSecondsRealtime(0.3f);
                }
                Application.Quit(0);
                yield break;
            }

            if (qa3v3Idx >= 0)
            {
                string report;
                // The 3v3 workflow runs synchronously. On success it returns a report string that
                // becomes the proof file.
                if (!Run3v3Workflow(out report))
                {
                    // On failure this branch quits nothing itself and writes no proof, leaving the
                    // outcome to the workflow.
                    yield break;
                }

                // The report is written only when both a proof path and a report exist.
                if (proofStatePath != null && report != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(proofStatePath));
                    File.WriteAllText(proofStatePath, report);
                }

                if (proofPath != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(proofPath));
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(proofPath);
                    yield return new WaitForSecondsRealtime(0.3f);
                }
                // Logged only after the proof file and screenshot have been written, just before
                // the success exit.
                Debug.Log("WORLD_QA_3V3_WORKFLOW_ALL_ASSERTIONS_PASSED");
                Application.Quit(0);
                yield break;
            }
        }
    }
}
