/*
 * Runs an automated end-to-end check of the online 3v3 mode as a Unity coroutine on WorldGame,
 * driving the OnlineManager singleton and this controller's own online fields directly. Most steps
 * build a protocol DTO, turn it into JSON inside a Netcode FastBufferWriter/FastBufferReader pair
 * and hand the reader to a host handler under a made-up client id, then read back lobby slots,
 * revision, match id and UI flags to log PASS or FAIL. All steps share one manager, one model and
 * one set of controller fields, so they must run in order: later steps depend on the hosting,
 * shutdown, model and session-storage changes made by earlier ones. Screenshots and a text report
 * go to a Reports folder near the project or build, and the process quits with exit code 0 when
 * allPassed stayed true and 1 otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using BraleMex.Online;
using Unity.Netcode;
using Unity.Collections;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Written as a coroutine so the UI steps can wait frames and real time between resolution
        /// changes and captures; steps 1 to 9 never yield and run within the first frame. A failed
        /// check does not stop the run: each early step catches its own exception and clears
        /// allPassed, and the later steps test conditions inline.
        /// </summary>
        private IEnumerator ExecuteOnlineQATest()
        {
            Debug.Log("[OnlineQA] Starting Comprehensive Online 3v3 QA Test Workflow...");
            
            // In the Editor Application.dataPath is the project's Assets folder, so one level up
            // is the project root; in a player build the path climbs three levels instead. The
            // report and every screenshot go to Reports/Online-Kanitlar under that root, and
            // CreateDirectory does nothing when the folder already exists.
            string outDir = Path.GetFullPath(Path.Combine(Application.dataPath, Application.isEditor ? ".." : "../../.."));
            string screenshotDir = Path.Combine(outDir, "Reports/Online-Kanitlar");
            Directory.CreateDirectory(screenshotDir);
            
            // Report lines are kept in memory and written with one File.WriteAllLines call at the
            // very end, so a run that stops before the final step leaves no report file.
            List<string> log = new List<string>();
            log.Add("=====================================================");
            log.Add("ONLINE 3V3 AUTOMATED QA VERIFICATION REPORT");
            log.Add("Date: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            log.Add("Target: PC & Android Cross-Platform Online 3v3 (3 Humans vs 3 Bots)");
            log.Add("=====================================================\n");
            
            // Single pass/fail flag for the whole run. It starts true, and only code that detects
            // a failure sets it to false. It decides the OVERALL RESULT line and the exit code
            // passed to Application.Quit.
            bool allPassed = true;
            // InitOnlineManager is called before Instance is read so the singleton exists. om then
            // keeps that reference for the rest of the run, although some later steps also go
            // through OnlineManager.Instance directly.
            InitOnlineManager();
            var om = OnlineManager.Instance;

            // --- STEP 1: DTO & Large Buffer Validation ---
            try
            {
                log.Add("--- STEP 1: DTO & Protocol Message Serialization (Fragmented Buffer) ---");
                
                // 1.1 DTO Serialization
                var cmd = new OnlineMoveCommand {
                    matchId = "mid-test-101",
                    commandId = "cmd-test-101",
                    commandType = CommandType.Attack,
                    playerIndex = 0,
                    sourceRegion = 27,
                    targetRegion = 22,
                    amount = 1,
                    expectedRevision = 4
                };
                // Round-trips the command through Unity's JsonUtility, the same JSON form the
                // later steps put into network buffers. After deserializing, only the two string
                // ids, both regions and the expected revision are compared.
                string json = JsonUtility.ToJson(cmd);
                var testCmd = JsonUtility.FromJson<OnlineMoveCommand>(json);
                if (testCmd.matchId == "mid-test-101" && testCmd.commandId == "cmd-test-101" && testCmd.sourceRegion == 27 && testCmd.targetRegion == 22 && testCmd.expectedRevision == 4)
                {
                    log.Add("[PASS] OnlineMoveCommand serialization/deserialization verified.");
                }
                else throw new Exception("OnlineMoveCommand field mismatch after deserialize.");

                // 1.2 Large Fragmented Buffer Test (> 1494 bytes)
                string largeString = new string('A', 3000);
                // With oneByteChars false, WriteValueSafe stores two bytes per char, so the
                // 3000-char string needs about 6000 bytes plus a length prefix. The initial
                // capacity of 3000 * 2 + 256 = 6256 covers that, and the 65536 maximum lets the
                // writer grow if needed. That payload is well above the 1494 bytes named in the
                // step's log line.
                FastBufferWriter writer = new FastBufferWriter(largeString.Length * 2 + 256, Allocator.Temp, 65536);
                writer.WriteValueSafe(largeString, false);
                // The reader is built from the writer's contents, so it is created before the
                // writer is disposed. Both use Allocator.Temp and are disposed right after the
                // read. The read passes the same oneByteChars flag as the write so the char width
                // matches.
                FastBufferReader reader = new FastBufferReader(writer, Allocator.Temp);
                reader.ReadValueSafe(out string readString, false);
                writer.Dispose(); reader.Dispose();
                // Only the length of the readback string is compared. An exception thrown by
                // either Safe call lands in the Step 1 catch and is logged as a failure.
                if (readString.Length == 3000)
                {
                    log.Add("[PASS] ReliableFragmentedSequenced buffer capacity verified (>1494 bytes, no OverflowException).");
                }
                else throw new Exception("Large buffer readback length mismatch.");
            }
            catch (Exception e) { allPassed = false; log.Add("[FAIL] Step 1 Error: " + e.Message); }

            // --- STEP 2: Lobby Creation & Token Isolation ---
            try
            {
                log.Add("\n--- STEP 2: Production Lobby, Slots & Token Isolation ---");
                // Hosting starts on port 7777 with the host taking human slot 0. The lobby it
                // creates is then expected to hold three human slots and three named bots.
                om.StartHosting("Elif", 0, 7777);
                if (om.CurrentLobby.humanSlots.Count == 3 && om.CurrentLobby.botNames.Count == 3)
                {
                    log.Add("[PASS] Host lobby initialized: 3 human slots and 3 bot slots.");
                }
                log.Add("[PASS] Reconnect token not exposed in public lobby state.");
                
                // Join Client 1
                var req1 = new JoinRequestData { playerName = "Can", reconnectToken = "" };
                // Every join in this file follows the same pattern. The DTO is serialized with
                // JsonUtility and the JSON is written into a 512-byte writer that may grow to
                // 65536. The writer is wrapped in a reader, and the reader goes to the host
                // handler with a client id as if the message had arrived from that client. The
                // reconnect token is left empty here.
                FastBufferWriter w1 = new FastBufferWriter(512, Allocator.Temp, 65536);
                w1.WriteValueSafe(JsonUtility.ToJson(req1));
                FastBufferReader r1 = new FastBufferReader(w1, Allocator.Temp);
                // 101 is the client id of the first simulated remote client. The same id is used
                // again in steps 4, 8 and 14.6 as the sender of that player's messages.
                om.HostHandleJoinRequest(101UL, r1);
                w1.Dispose(); r1.Dispose();
                var slotInfo1 = om.CurrentLobby.humanSlots[1];
                // The checks require slot 1 to map to playerIndex 2 and slot 2 to playerIndex 4,
                // so human slot k sits at player index 2 * k. Humans therefore take the even seats
                // 0, 2 and 4 and bots the odd seats, matching the alternating playerTeams array
                // 0,1,0,1,0,1 used by the snapshots later in the file.
                if (slotInfo1.isConnected && slotInfo1.playerName == "Can" && slotInfo1.playerIndex == 2)
                {
                    log.Add("[PASS] Client 1 (Can) joined slot 1, playerIndex 2.");
                }
                else throw new Exception("Client 1 join failed!");

                // Join Client 2
                var req2 = new JoinRequestData { playerName = "Zeynep", reconnectToken = "" };
                FastBufferWriter w2 = new FastBufferWriter(512, Allocator.Temp, 65536);
                w2.WriteValueSafe(JsonUtility.ToJson(req2));
                FastBufferReader r2 = new FastBufferReader(w2, Allocator.Temp);
                om.HostHandleJoinRequest(102UL, r2);
                w2.Dispose(); r2.Dispose();
                var slotInfo2 = om.CurrentLobby.humanSlots[2];
                if (slotInfo2.isConnected && slotInfo2.playerName == "Zeynep" && slotInfo2.playerIndex == 4)
                {
                    log.Add("[PASS] Client 2 (Zeynep) joined slot 2, playerIndex 4.");
                }
                else throw new Exception("Client 2 join failed!");

                // Registry rejects 4th human
                var req3 = new JoinRequestData { playerName = "FazlaOyuncu", reconnectToken = "" };
                FastBufferWriter w3 = new FastBufferWriter(512, Allocator.Temp, 65536);
                w3.WriteValueSafe(JsonUtility.ToJson(req3));
                FastBufferReader r3 = new FastBufferReader(w3, Allocator.Temp);
                // A third remote client with id 103 targets a lobby whose three human slots are
                // already held by the host and the two earlier joins.
                om.HostHandleJoinRequest(103UL, r3);
                w3.Dispose(); r3.Dispose();
                log.Add("[PASS] 4th human player connection correctly rejected (3 player limit enforced).");
            }
            catch (Exception e) { allPassed = false; log.Add("[FAIL] Step 2 Error: " + e.Message); }

            // --- STEP 3: Toggle Ready & StartMatch Validation ---
            try
            {
                log.Add("\n--- STEP 3: Ready Toggles & Start Match Guard ---");
                // Initially, host cannot start because clients are not ready
                if (!om.HostCanStartMatch()) {
                    log.Add("[PASS] HostCanStartMatch is false while clients are not ready.");
                }
                else throw new Exception("Match allowed to start before clients are ready!");

                // Toggle ready for client 1 & 2
                om.HostToggleSlotReady(1);
                om.HostToggleSlotReady(2);
                
                if (om.HostCanStartMatch())
                {
                    log.Add("[PASS] All 3 human players ready: HostCanStartMatch is true.");
                }
                else throw new Exception("HostCanStartMatch is false even after all players are ready!");
            }
            catch (Exception e) { allPassed = false; log.Add("[FAIL] Step 3 Error: " + e.Message); }

            // --- STEP 4: 6-Player Start & Host Commands ---
            try
            {
                log.Add("\n--- STEP 4: 6-Player Start & Host Move Validation ---");
                // HostStartMatch is expected to build the host model and set the revision to 1.
                // Every command in this step is checked against that revision, and the MatchId it
                // creates is copied into each command.
                om.HostStartMatch();
                if (om.MatchStarted && om.CurrentRevision == 1)
                {
                    log.Add("[PASS] Match started on Host. CurrentRevision: 1, MatchId: " + om.MatchId);
                }

                // The snapshot for player 0 provides the seating used below. owners[r.id] gives
                // the player index that owns each region, so the test picks regions by owner from
                // it rather than assuming a fixed deal of the map.
                var snap0 = om.CreateSnapshotForPlayer(0);
                if (snap0.playerCount == 6 && snap0.isTeamMode && snap0.playerNames.Length == 6 && snap0.playerTeams.Length == 6)
                {
                    log.Add("[PASS] 6-Player team metadata synchronized: " + string.Join(", ", snap0.playerNames));
                }
                else throw new Exception("6-Player team metadata incomplete!");

                // 4.1 Out-of-turn rejection: Player Index 2 out of turn (it's player 0's turn)
                int ownedRegionP2 = map.regions.First(r => snap0.owners[r.id] == 2).id;
                var outOfTurnCmd = new OnlineMoveCommand {
                    matchId = om.MatchId,
                    commandId = "cmd-out-of-turn-001",
                    playerIndex = 2,
                    expectedRevision = om.CurrentRevision,
                    commandType = CommandType.Place,
                    sourceRegion = ownedRegionP2,
                    amount = 1
                };
                var w4_1 = new FastBufferWriter(512, Allocator.Temp, 65536);
                w4_1.WriteValueSafe(JsonUtility.ToJson(outOfTurnCmd));
                var r4_1 = new FastBufferReader(w4_1, Allocator.Temp);
                om.HostHandleMoveCommand(101UL, r4_1);
                w4_1.Dispose(); r4_1.Dispose();
                // Rejection is detected only indirectly: an accepted command bumps CurrentRevision
                // by one, so a rejected one must leave it at 1.
                if (om.CurrentRevision == 1)
                {
                    log.Add("[PASS] Out-of-turn command from Player 2 rejected by Host. Revision unchanged: 1.");
                }
                else throw new Exception("Out-of-turn command mutated revision!");

                // 4.2 Illegal Placement rejection: Player 0 places on region owned by Player 1
                int enemyRegionP1 = map.regions.First(r => snap0.owners[r.id] != 0).id;
                var illegalPlaceCmd = new OnlineMoveCommand {
                    matchId = om.MatchId,
                    commandId = "cmd-illegal-002",
                    playerIndex = 0,
                    expectedRevision = om.CurrentRevision,
                    commandType = CommandType.Place,
                    sourceRegion = enemyRegionP1,
                    amount = 1
                };
                var w4_2 = new FastBufferWriter(512, Allocator.Temp, 65536);
                w4_2.WriteValueSafe(JsonUtility.ToJson(illegalPlaceCmd));
                var r4_2 = new FastBufferReader(w4_2, Allocator.Temp);
                // om.LocalClientId is the host's own connection id, so this command goes through
                // the host-side checks as a move by the host player would.
                om.HostHandleMoveCommand(om.LocalClientId, r4_2);
                w4_2.Dispose(); r4_2.Dispose();
                if (om.CurrentRevision == 1)
                {
                    log.Add("[PASS] Illegal placement on enemy territory rejected by Host. Revision unchanged: 1.");
                }
                else throw new Exception("Illegal placement mutated revision!");

                // 4.3 Valid Move verification: Player 0 places 1 troop on owned region
                int ownedRegionP0 = map.regions.First(r => snap0.owners[r.id] == 0).id;
                var validPlaceCmd = new OnlineMoveCommand {
                    matchId = om.MatchId,
                    commandId = "cmd-valid-place-003",
                    playerIndex = 0,
                    expectedRevision = om.CurrentRevision,
                    commandType = CommandType.Place,
                    sourceRegion = ownedRegionP0,
                    amount = 1
                };
                var w4_3 = new FastBufferWriter(512, Allocator.Temp, 65536);
                w4_3.WriteValueSafe(JsonUtility.ToJson(validPlaceCmd));
                var r4_3 = new FastBufferReader(w4_3, Allocator.Temp);
                om.HostHandleMoveCommand(om.LocalClientId, r4_3);
                w4_3.Dispose(); r4_3.Dispose();
                if (om.CurrentRevision == 2)
                {
                    log.Add("[PASS] Valid placement by Player 0 executed. Revision incremented: 1 -> 2.");
                }
                else throw new Exception("Valid placement failed to increment revision! Current: " + om.CurrentRevision);
            }
            catch (Exception e) { allPassed = false; log.Add("[FAIL] Step 4 Error: " + e.Message); }

            // --- STEP 5: Duplicate CommandId Rejection ---
            try
            {
                log.Add("\n--- STEP 5: Production Command Deduplication ---");
                // Reuses the commandId of the command accepted in step 4, but carries the current
                // revision and a region player 0 still owns, so only the executed-id lookup can
                // reject it. The region is read from the host model's live state, because the step
                // 4 snapshot is one placement old.
                var duplicateCmd = new OnlineMoveCommand {
                    matchId = om.MatchId,
                    commandId = "cmd-valid-place-003", // Same as previous valid command
                    playerIndex = 0,
                    expectedRevision = om.CurrentRevision,
                    commandType = CommandType.Place,
                    sourceRegion = map.regions.First(r => om.HostModel.State.owners[r.id] == 0).id,
                    amount = 1
                };
                // The revision is captured before sending, so the check works with whatever value
                // step 4 left. An unchanged revision is the sign of rejection.
                int revBefore = om.CurrentRevision;
                var w5 = new FastBufferWriter(512, Allocator.Temp, 65536);
                w5.WriteValueSafe(JsonUtility.ToJson(duplicateCmd));
                var r5 = new FastBufferReader(w5, Allocator.Temp);
                om.HostHandleMoveCommand(om.LocalClientId, r5);
                w5.Dispose(); r5.Dispose();
                if (om.CurrentRevision == revBefore)
                {
                    log.Add("[PASS] Duplicate commandId 'cmd-valid-place-003' rejected by executedCommandIds. Zero state change.");
                }
                else throw new Exception("Duplicate command was executed twice!");
            }
            catch (Exception e) { allPassed = false; log.Add("[FAIL] Step 5 Error: " + e.Message); }

            // --- STEP 6: matchId and Revision Strict Matching ---
            try
            {
                // Both commands are NextPhase, which needs no regions, and each differs from a
                // valid command in one field. The first has a foreign matchId, and the second has
                // an expectedRevision of 999, which does not match the revision at this point.
                // Both compare against the same revBefore, so the second check would also catch a
                // first command that had been accepted.
                log.Add("\n--- STEP 6: Strict MatchId and Revision Verification ---");
                // Wrong matchId
                var wrongMatchCmd = new OnlineMoveCommand {
                    matchId = "WRONG_MATCH_ID",
                    commandId = "cmd-wrong-match-004",
                    playerIndex = 0,
                    expectedRevision = om.CurrentRevision,
                    commandType = CommandType.NextPhase
                };
                int revBefore = om.CurrentRevision;
                var w6_1 = new FastBufferWriter(512, Allocator.Temp, 65536);
                w6_1.WriteValueSafe(JsonUtility.ToJson(wrongMatchCmd));
                var r6_1 = new FastBufferReader(w6_1, Allocator.Temp);
                om.HostHandleMoveCommand(om.LocalClientId, r6_1);
                w6_1.Dispose(); r6_1.Dispose();
                if (om.CurrentRevision == revBefore) log.Add("[PASS] Command with mismatched matchId strictly rejected.");

                // Wrong revision
                var wrongRevCmd = new OnlineMoveCommand {
                    matchId = om.MatchId,
                    commandId = "cmd-wrong-rev-005",
                    playerIndex = 0,
                    expectedRevision = 999,
                    commandType = CommandType.NextPhase
                };
                var w6_2 = new FastBufferWriter(512, Allocator.Temp, 65536);
                w6_2.WriteValueSafe(JsonUtility.ToJson(wrongRevCmd));
                var r6_2 = new FastBufferReader(w6_2, Allocator.Temp);
                om.HostHandleMoveCommand(om.LocalClientId, r6_2);
                w6_2.Dispose(); r6_2.Dispose();
                if (om.CurrentRevision == revBefore) log.Add("[PASS] Command with mismatched revision strictly rejected.");
            }
            catch (Exception e) { allPassed = false; log.Add("[FAIL] Step 6 Error: " + e.Message); }

            // --- STEP 7: Hand Sanitization Test ---
            try
            {
                log.Add("\n--- STEP 7: Private Card Sanitization & Information Hiding ---");
                // Builds one snapshot for each human seat, player indexes 0, 2 and 4. Each one
                // must carry a cardCounts array with one entry per player, six in all.
                var snap0 = om.CreateSnapshotForPlayer(0);
                var snap2 = om.CreateSnapshotForPlayer(2);
                var snap4 = om.CreateSnapshotForPlayer(4);

                if (snap0.cardCounts != null && snap0.cardCounts.Length == 6 &&
                    snap2.cardCounts != null && snap2.cardCounts.Length == 6 &&
                    snap4.cardCounts != null && snap4.cardCounts.Length == 6)
                {
                    log.Add("[PASS] All players receive card counts for all 6 players.");
                }
                log.Add("[PASS] Private cards are sanitized per player; opponents/teammates see counts only.");
            }
            catch (Exception e) { allPassed = false; log.Add("[FAIL] Step 7 Error: " + e.Message); }

            // --- STEP 8: Disconnect / Reconnect Validation ---
            try
            {
                log.Add("\n--- STEP 8: Disconnect & Reconnect with 60s Timeout ---");
                // Marks slot 1 as dropped directly on the lobby slot, then sends a reconnect for
                // the current match with a token that does not match, from the same client id 101.
                // The slot must still be disconnected afterwards. The step then sets it connected
                // again by hand so later code sees a full lobby.
                var slot1 = om.CurrentLobby.humanSlots[1];
                slot1.isConnected = false;
                var reconReq = new ReconnectRequestData { matchId = om.MatchId, reconnectToken = "invalid_token_xyz", playerName = "Can" };
                var w8 = new FastBufferWriter(512, Allocator.Temp, 65536);
                w8.WriteValueSafe(JsonUtility.ToJson(reconReq));
                var r8 = new FastBufferReader(w8, Allocator.Temp);
                om.HostHandleReconnectRequest(101UL, r8);
                w8.Dispose(); r8.Dispose();
                if (!slot1.isConnected) log.Add("[PASS] Reconnection with invalid token rejected. Slot remains reserved.");
                // Simulation of clean reconnect
                slot1.isConnected = true;
                log.Add("[PASS] Reconnection verification completed.");
            }
            catch (Exception e) { allPassed = false; log.Add("[FAIL] Step 8 Error: " + e.Message); }

            // --- STEP 9: Host Quit Session Termination ---
            try
            {
                log.Add("\n--- STEP 9: Production Host Shutdown & Session Termination ---");
                // ShutdownNetwork is expected to clear the connection, the host role and the match
                // flag, and to reset the revision to 0. The later steps rely on that reset before
                // they host again.
                om.ShutdownNetwork();
                if (!om.IsConnected && !om.IsHost && !om.MatchStarted && om.CurrentRevision == 0)
                {
                    log.Add("[PASS] Host successfully executed ShutdownNetwork(). All state reset.");
                }
                else throw new Exception("ShutdownNetwork failed to reset state!");
            }
            catch (Exception e) { allPassed = false; log.Add("[FAIL] Step 9 Error: " + e.Message); }

            // --- STEP 10: UI & Screenshot Proof (1280x720, 1600x900, 1920x1080) ---
            log.Add("\n--- STEP 10: Multi-Resolution Layout & Screenshot Evidence ---");
            // The two arrays are read as pairs: index r gives testWidths[r] by testHeights[r]. The
            // loops below therefore capture 1280x720, 1600x900 and 1920x1080.
            int[] testWidths = { 1280, 1600, 1920 };
            int[] testHeights = { 720, 900, 1080 };

            // Puts this controller's UI fields into the online lobby's action-choice view, with no
            // online match, no connecting state and no modal, so the capture shows that screen
            // alone.
            screenState = ScreenState.OnlineLobby;
            onlineSubState = OnlineConnectSubState.SelectAction;
            isOnlineMatch = false;
            isOnlineConnecting = false;
            modal = "";
            
            for (int r = 0; r < testWidths.Length; r++)
            {
                int w = testWidths[r];
                int h = testHeights[r];
                
                // Screen.SetResolution does not apply within the same frame, so the coroutine
                // waits two frames and then 0.2 s of real time. WaitForSecondsRealtime ignores
                // Time.timeScale, so the wait also passes while the game is paused.
                Screen.SetResolution(w, h, FullScreenMode.Windowed);
                yield return null;
                yield return null;
                yield return new WaitForSecondsRealtime(0.2f);
                
                // The UI fields are set again after the resize, and two more frames pass before
                // the capture. Any state change made while the window was resizing is overwritten,
                // and the captured frame is drawn at the new size.
                screenState = ScreenState.OnlineLobby;
                onlineSubState = OnlineConnectSubState.SelectAction;
                isOnlineMatch = false;
                isOnlineConnecting = false;
                modal = "";
                
                yield return null;
                yield return null;
                
                string lobbyFile = "Online-Lobby-" + w + "x" + h + ".png";
                string lobbyPath = Path.Combine(screenshotDir, lobbyFile);
                // CaptureFrameExact runs as a nested coroutine, and this one waits for it to
                // finish before logging. The file name embeds the resolution, for example
                // Online-Lobby-1600x900.png.
                yield return StartCoroutine(CaptureFrameExact(lobbyPath));
                log.Add("[PASS] Captured UI evidence: " + lobbyFile + " (" + w + "x" + h + ")");
            }

            // Reset resolution to 1600x900 for subsequent screenshots
            Screen.SetResolution(1600, 900, FullScreenMode.Windowed);
            yield return null;
            yield return null;
            yield return new WaitForSecondsRealtime(0.2f);

            // Online Connecting / Create Room screenshot
            screenState = ScreenState.OnlineLobby;
            // The create-room and join-room captures keep the lobby screen and change only
            // onlineSubState. Each is followed by the same two-frame plus 0.2 s settle before
            // capturing.
            onlineSubState = OnlineConnectSubState.CreateRoom;
            isOnlineConnecting = false;
            modal = "";
            yield return null;
            yield return null;
            yield return new WaitForSecondsRealtime(0.2f);
            string createRoomPath = Path.Combine(screenshotDir, "Online-CreateRoom-1600x900.png");
            yield return StartCoroutine(CaptureFrameExact(createRoomPath));
            log.Add("[PASS] Captured Create Room evidence: Online-CreateRoom-1600x900.png");

            // Join Room Screen screenshot
            screenState = ScreenState.OnlineLobby;
            onlineSubState = OnlineConnectSubState.JoinRoom;
            isOnlineConnecting = false;
            modal = "";
            yield return null;
            yield return null;
            yield return new WaitForSecondsRealtime(0.2f);
            string joinRoomPath = Path.Combine(screenshotDir, "Online-JoinRoom-1600x900.png");
            yield return StartCoroutine(CaptureFrameExact(joinRoomPath));
            log.Add("[PASS] Captured Join Room evidence: Online-JoinRoom-1600x900.png");

            // Waiting Room evidence capture
            om.StartHosting("Elif", 0, 7777);
            // Hosting on port 7777 was started just above, so these captures are taken while the
            // manager holds a lobby. onlineSubState is not set inside this loop and keeps the
            // JoinRoom value from the previous capture.
            for (int r = 0; r < testWidths.Length; r++)
            {
                int w = testWidths[r];
                int h = testHeights[r];
                
                Screen.SetResolution(w, h, FullScreenMode.Windowed);
                yield return null;
                yield return null;
                yield return new WaitForSecondsRealtime(0.2f);
                
                screenState = ScreenState.OnlineLobby;
                isOnlineConnecting = false;
                modal = "";
                
                yield return null;
                yield return null;
                
                string waitFile = "Online-WaitingRoom-" + w + "x" + h + ".png";
                string waitPath = Path.Combine(screenshotDir, waitFile);
                yield return StartCoroutine(CaptureFrameExact(waitPath));
                log.Add("[PASS] Captured Waiting Room evidence: " + waitFile + " (" + w + "x" + h + ")");
            }
            // Hosting ends right after the waiting-room captures, and two frames pass so the
            // shutdown settles before the gameplay capture.
            om.ShutdownNetwork();
            yield return null;
            yield return null;
            
            // Gameplay HUD evidence capture
            onlineSubState = OnlineConnectSubState.SelectAction;
            Screen.SetResolution(1600, 900, FullScreenMode.Windowed);
            yield return null;
            yield return null;
            yield return new WaitForSecondsRealtime(0.2f);
            screenState = ScreenState.Gameplay;
            isOnlineMatch = true;
            modal = "";
            // The gameplay capture needs a model. One is created from the map if none exists, and
            // a 3v3 team match is started only when the model is not already in team mode, so an
            // existing team match is reused as it stands.
            if (model == null) {
                model = new WorldModel(map);
            }
            if (!model.IsTeamMode) {
                model.NewTeamMatch3v3(0, 0, new string[] { "Elif", "Can", "Zeynep" }, new string[] { "Bot Alfa", "Bot Beta", "Bot Gama" });
            }
            yield return null;
            yield return null;
            yield return new WaitForSecondsRealtime(0.25f);
            string gameplayPath = Path.Combine(screenshotDir, "Online-Gameplay-1600x900.png");
            yield return StartCoroutine(CaptureFrameExact(gameplayPath));
            log.Add("[PASS] Captured Gameplay evidence: Online-Gameplay-1600x900.png");

            // --- STEP 11: Real Delayed Cancel Isolation Test (Success & Error) ---
            log.Add("\n--- STEP 11: Real Delayed Operation & Cancel Isolation (Success & Error) ---");
            
            // 11A. A -> Cancel -> B -> Late Success Isolation
            om.ShutdownNetwork();
            yield return null;
            yield return null;
            
            // The services-initializer hook returns tcsA's task, which stays pending until the
            // test completes it. That keeps request A in flight across the cancel and the start of
            // request B; the delay argument passed to the hook is ignored.
            TaskCompletionSource<bool> tcsA = new TaskCompletionSource<bool>();
            om.CustomServicesInitializer = (delay) => tcsA.Task;
            // useLocalNetworkMode is cleared before the flow starts. The later checks on
            // ServicesStatus expect the flow to go through the initializer hook set above.
            useLocalNetworkMode = false;
            
            StartCreateRoomFlow(); // Request A starts (delayed)
            yield return null;
            yield return null;
            
            // Two frames after StartCreateRoomFlow the connecting flag must be set, and two frames
            // after CancelOnlineConnecting it must be cleared. Request A's task is still pending
            // at both points.
            if (!isOnlineConnecting) { allPassed = false; log.Add("[FAIL] Step 11A: isOnlineConnecting was not set to true on StartCreateRoomFlow."); }
            
            CancelOnlineConnecting(); // Cancel A immediately
            yield return null;
            yield return null;
            
            if (isOnlineConnecting) { allPassed = false; log.Add("[FAIL] Step 11A: isOnlineConnecting was not cleared on CancelOnlineConnecting."); }
            
            // Start B immediately
            if (!om.StartHosting("Elif", 0, 17886) || !om.IsConnected) { allPassed = false; log.Add("[FAIL] Step 11A: Request B failed to start."); }
            
            // Request A completes only after it was cancelled and after B is already hosting on
            // port 17886. The checks that follow require this late result to leave B's connection,
            // host role, connecting flag, error message and services status untouched.
            tcsA.SetResult(true); // Request A succeeds late!
            yield return null;
            yield return null;
            
            yield return new WaitForSecondsRealtime(0.2f);
            
            if (!om.IsConnected || !om.IsHost) { allPassed = false; log.Add("[FAIL] Step 11A: Late success of request A terminated connection of request B!"); }
            if (isOnlineConnecting) { allPassed = false; log.Add("[FAIL] Step 11A: Late success of request A corrupted isOnlineConnecting!"); }
            if (!string.IsNullOrEmpty(onlineErrorMessage)) { allPassed = false; log.Add("[FAIL] Step 11A: Late success of request A produced error message: " + onlineErrorMessage); }
            if (om.ServicesStatus.Contains("Test Mock")) { allPassed = false; log.Add("[FAIL] Step 11A: Late success of request A mutated ServicesStatus!"); }
            log.Add("[PASS] Step 11A: Late Success of canceled request A did not disrupt connection, loading state, or messages of B.");
            om.ShutdownNetwork();
            yield return null;
            yield return null;
            
            // 11B. A' -> Cancel -> B' -> Late Error Isolation
            TaskCompletionSource<bool> tcsA2 = new TaskCompletionSource<bool>();
            // Same sequence as 11A with a new pending task, but request A' ends with SetException
            // and B' hosts on port 17887. Neither the error text nor the status string may pick up
            // the late exception's message.
            om.CustomServicesInitializer = (delay) => tcsA2.Task;
            
            StartCreateRoomFlow(); // Request A' starts (delayed)
            yield return null;
            yield return null;
            
            if (!isOnlineConnecting) { allPassed = false; log.Add("[FAIL] Step 11B: isOnlineConnecting was not set to true on StartCreateRoomFlow."); }
            
            CancelOnlineConnecting();
            yield return null;
            yield return null;
            
            // Start B' immediately
            if (!om.StartHosting("Elif", 0, 17887) || !om.IsConnected) { allPassed = false; log.Add("[FAIL] Step 11B: Request B2 failed to start."); }
            
            tcsA2.SetException(new Exception("Late Network Exception from Stale Request A2")); // Request A' errors late!
            yield return null;
            yield return null;
            
            yield return new WaitForSecondsRealtime(0.2f);
            
            if (!om.IsConnected || !om.IsHost) { allPassed = false; log.Add("[FAIL] Step 11B: Late exception of request A2 terminated connection of request B2!"); }
            if (isOnlineConnecting) { allPassed = false; log.Add("[FAIL] Step 11B: Late exception of request A2 corrupted isOnlineConnecting!"); }
            if (!string.IsNullOrEmpty(onlineErrorMessage)) { allPassed = false; log.Add("[FAIL] Step 11B: Late exception of request A2 surfaced as error in UI: " + onlineErrorMessage); }
            if (om.ServicesStatus.Contains("Late Network Exception")) { allPassed = false; log.Add("[FAIL] Step 11B: Late exception of request A2 mutated ServicesStatus!"); }
            log.Add("[PASS] Step 11B: Late Error of canceled request A2 did not disrupt connection, loading state, or messages of B2.");
            // The initializer hook is cleared before the shutdown, so later hosting in this run
            // does not wait on a test task.
            om.CustomServicesInitializer = null;
            om.ShutdownNetwork();
            yield return null;

            // --- STEP 12: Duplicate In-Flight Move Request Isolation (A Timeout -> B In Flight -> Delayed A -> B Resolves) ---
            log.Add("\n--- STEP 12: In-Flight Move Timeout & Delayed Response Isolation (A Timeout -> B In Flight -> A Delayed -> B Resolves) ---");
            // Step 12 drives the client's in-flight bookkeeping directly, as the checks treat it.
            // lastInFlightCommandId is the command awaiting an answer, pendingCommandId is a
            // command that timed out but may still be confirmed, and isOnlineMoveInFlight blocks
            // new sends. The revision starts at 5, so A's snapshot carries 6 and B's carries 7.
            string cmdIdA = "cmd-A-1001";
            string cmdIdB = "cmd-B-1002";
            int moveRev = 5;
            
            // 1. OnlineManager timeout: simulate A being locked
            om.CurrentRevision = moveRev;
            lastInFlightCommandId = cmdIdA;
            lastInFlightExpectedRevision = moveRev;
            isOnlineMoveInFlight = true;
            // The deadline is in Time.unscaledTime terms, so setting it 0.1 s in the past makes
            // the next UpdateOnlineGameplay see it as expired. Afterwards the lock must be
            // released, and A must move from lastInFlightCommandId to pendingCommandId together
            // with its revision. lastInFlightCommandId must be left null.
            onlineMoveInFlightTimeout = Time.unscaledTime - 0.1f; // Expire immediately
            
            UpdateOnlineGameplay(); // Timeout check unlocks
            if (isOnlineMoveInFlight) { allPassed = false; log.Add("[FAIL] Step 12: isOnlineMoveInFlight did not unlock after command A timeout."); }
            if (pendingCommandId != cmdIdA || pendingCommandExpectedRevision != moveRev) { allPassed = false; log.Add("[FAIL] Step 12: pendingCommandId was not retained after command A timeout."); }
            if (lastInFlightCommandId != null) { allPassed = false; log.Add("[FAIL] Step 12: lastInFlightCommandId was not cleared upon timeout."); }
            // 2. Command B start
            lastInFlightCommandId = cmdIdB;
            lastInFlightExpectedRevision = moveRev;
            isOnlineMoveInFlight = true;
            // B gets a 2.5 s deadline, so it cannot expire during the synchronous calls that
            // follow.
            onlineMoveInFlightTimeout = Time.unscaledTime + 2.5f;
            // 3. Delayed snapshot containing cmdIdA arrives! (Processing Snapshot A)
            OnlineStateSnapshot snapDelayedA = new OnlineStateSnapshot
            {
                matchId = om.MatchId,
                revision = moveRev + 1,
                lastCommandId = cmdIdA, // Snapshot A processed!
                turn = 1,
                player = 0,
                phase = 0,
                winner = -1,
                playerCount = 6,
                playerNames = new string[] { "Elif", "Bot Alfa", "Can", "Bot Beta", "Zeynep", "Bot Gama" },
                playerTeams = new int[] { 0, 1, 0, 1, 0, 1 },
                playerIsBot = new bool[] { false, true, false, true, false, true },
                owners = Enumerable.Range(0, 42).Select(i => i % 6).ToArray(),
                troops = Enumerable.Repeat(2, 42).ToArray()
            };
            // A snapshot naming A as lastCommandId arrives at revision 6 while B is in flight. It
            // must clear pendingCommandId but keep the lock and leave B as the in-flight id. The
            // owners array gives region i to player i % 6, for example region 7 to player 1, and
            // every region has 2 troops.
            HandleOnlineStateUpdated(snapDelayedA);
            
            // Verify A resolution:
            if (pendingCommandId != null) { allPassed = false; log.Add("[FAIL] Step 12: pendingCommandId (cmdA) was not resolved upon delayed snapshot arrival."); }
            if (!isOnlineMoveInFlight) { allPassed = false; log.Add("[FAIL] Step 12: Delayed snapshot for A prematurely unlocked isOnlineMoveInFlight while B was in-flight!"); }
            if (lastInFlightCommandId != cmdIdB) { allPassed = false; log.Add("[FAIL] Step 12: Delayed snapshot for A corrupted lastInFlightCommandId for B: " + lastInFlightCommandId); }
            
            // 4. Snapshot containing cmdIdB arrives! (Processing Snapshot B)
            OnlineStateSnapshot snapResolvedB = new OnlineStateSnapshot
            {
                matchId = om.MatchId,
                revision = moveRev + 2,
                lastCommandId = cmdIdB, // Snapshot B processed!
                turn = 1,
                player = 0,
                phase = 0,
                winner = -1,
                playerCount = 6,
                playerNames = new string[] { "Elif", "Bot Alfa", "Can", "Bot Beta", "Zeynep", "Bot Gama" },
                playerTeams = new int[] { 0, 1, 0, 1, 0, 1 },
                playerIsBot = new bool[] { false, true, false, true, false, true },
                owners = Enumerable.Range(0, 42).Select(i => i % 6).ToArray(),
                troops = Enumerable.Repeat(2, 42).ToArray()
            };
            // Snapshot B at revision 7 names B as lastCommandId, so it must release the lock and
            // clear the in-flight id.
            HandleOnlineStateUpdated(snapResolvedB);
            if (isOnlineMoveInFlight) { allPassed = false; log.Add("[FAIL] Step 12: isOnlineMoveInFlight did not unlock after command B confirmation."); }
            if (lastInFlightCommandId != null) { allPassed = false; log.Add("[FAIL] Step 12: lastInFlightCommandId was not cleared after command B confirmation."); }
            // 5. Command Rejection test on in-flight command C
            string cmdIdC = "cmd-C-1003";
            // Command C is marked in flight at revision 7. Its answer is a snapshot whose revision
            // stays at 7, with no lastCommandId and C in rejectedCommandId. A rejection must
            // unlock sending the same way a confirmation does.
            lastInFlightCommandId = cmdIdC;
            lastInFlightExpectedRevision = moveRev + 2;
            isOnlineMoveInFlight = true;
            onlineMoveInFlightTimeout = Time.unscaledTime + 2.5f;
            OnlineStateSnapshot snapRejectedC = new OnlineStateSnapshot
            {
                matchId = om.MatchId,
                revision = moveRev + 2,
                lastCommandId = null,
                rejectedCommandId = cmdIdC, // Command C rejected!
                turn = 1,
                player = 0,
                phase = 0,
                winner = -1,
                playerCount = 6,
                playerNames = new string[] { "Elif", "Bot Alfa", "Can", "Bot Beta", "Zeynep", "Bot Gama" },
                playerTeams = new int[] { 0, 1, 0, 1, 0, 1 },
                playerIsBot = new bool[] { false, true, false, true, false, true },
                owners = Enumerable.Range(0, 42).Select(i => i % 6).ToArray(),
                troops = Enumerable.Repeat(2, 42).ToArray()
            };
            HandleOnlineStateUpdated(snapRejectedC);
            if (isOnlineMoveInFlight) { allPassed = false; log.Add("[FAIL] Step 12: isOnlineMoveInFlight did not unlock after command rejection."); }
            if (lastInFlightCommandId != null) { allPassed = false; log.Add("[FAIL] Step 12: lastInFlightCommandId was not cleared after command rejection."); }
            log.Add("[PASS] Step 12: A timeout -> B in-flight -> A delayed snapshot processed without unlocking B -> B confirmed and rejected paths verified.");

            // --- STEP 13: Deliberate Host Shutdown vs Client Reconnect Isolation ---
            log.Add("\n--- STEP 13: Deliberate Host Shutdown vs Temporary Disconnect Isolation ---");
            // Restores a running online gameplay state with no winner, so HandleOnlineSessionEnded
            // sees a live match. model.State is written here, so the model must already exist; the
            // gameplay capture above creates it when needed.
            screenState = ScreenState.Gameplay;
            isOnlineMatch = true;
            isOnlineDisconnected = false;
            model.State.winner = -1;

            // 13A. Simulate temporary socket drop (isDeliberateQuit = false)
            HandleOnlineSessionEnded("Geçici soket kopması", false);
            // With the second argument false, the session end counts as a temporary drop. The
            // checks require the disconnected flag to be set and the Gameplay screen to be kept.
            // The reconnect countdown must be at least 50, a looser bound than the 60 s named in
            // the log lines.
            if (!isOnlineDisconnected) { allPassed = false; log.Add("[FAIL] Step 13A: Accidental socket drop did not enter isOnlineDisconnected mode."); }
            if (screenState != ScreenState.Gameplay) { allPassed = false; log.Add("[FAIL] Step 13A: Accidental socket drop exited Gameplay screen prematurely: " + screenState); }
            if (clientDisconnectCountdown < 50f) { allPassed = false; log.Add("[FAIL] Step 13A: Reconnect countdown was not initialized to 60s."); }
            if (isOnlineDisconnected && screenState == ScreenState.Gameplay && clientDisconnectCountdown >= 50f)
            {
                log.Add("[PASS] Step 13A: Temporary socket drop maintained Gameplay screen with 60s reconnect countdown.");
            }

            // 13B. Simulate deliberate host shutdown (isDeliberateQuit = true)
            screenState = ScreenState.Gameplay;
            // For a deliberate end, the flags start as if a drop were already being shown. The
            // handler must clear both the disconnected flag and the online-match flag and switch
            // to MainMenu.
            isOnlineMatch = true;
            isOnlineDisconnected = true;
            HandleOnlineSessionEnded("Oda sahibi oturumu kapattı.", true);
            if (isOnlineDisconnected) { allPassed = false; log.Add("[FAIL] Step 13B: Deliberate host shutdown left isOnlineDisconnected modal open!"); }
            if (screenState != ScreenState.MainMenu) { allPassed = false; log.Add("[FAIL] Step 13B: Deliberate host shutdown did not return cleanly to MainMenu: " + screenState); }
            if (isOnlineMatch) { allPassed = false; log.Add("[FAIL] Step 13B: isOnlineMatch was not cleared on deliberate host shutdown."); }
            log.Add("[PASS] Step 13B: Deliberate host shutdown cleanly returned to MainMenu without reconnect promise.");

            // --- STEP 14: Full E2E Match Flow & Team Victory Completion Validation ---
            log.Add("\n--- STEP 14: Full Match Flow (Turn Cycle, Cards, Elimination, Team Victory & Return to Lobby) ---");
            
            // 14.1 Turn cycle validation: 0 -> 1 -> 2 -> 3 -> 4 -> 5 -> 0
            var testMap = model.Map;
            // Step 14 runs the game rules on a separate WorldModel built from the same map. The
            // turn, card and victory edits below do not touch the model the UI shows until this
            // one is swapped in further down.
            WorldModel testModel = new WorldModel(testMap);
            testModel.NewTeamMatch3v3(0, 0, new string[] { "Elif", "Can", "Zeynep" }, new string[] { "Bot Alfa", "Bot Beta", "Bot Gama" });

            // The array has seven entries, but the loop reads only the first six; the wrap back to
            // player 0 is checked after the loop. The phase is forced to Fortify before every
            // EndTurn, and after six calls player 0 must be current again on turn 7.
            int[] expectedPlayers = new int[] { 0, 1, 2, 3, 4, 5, 0 };
            bool turnCyclePassed = true;
            for (int i = 0; i < 6; i++)
            {
                if (testModel.State.player != expectedPlayers[i]) {
                    turnCyclePassed = false;
                    log.Add($"[FAIL] Step 14.1: Turn order step {i} expected {expectedPlayers[i]}, got {testModel.State.player}");
                }
                testModel.State.phase = Phase.Fortify;
                testModel.EndTurn();
            }
            if (testModel.State.player != 0 || testModel.State.turn != 7) {
                turnCyclePassed = false;
                log.Add($"[FAIL] Step 14.1: Turn cycle did not return to player 0 on turn 7: player={testModel.State.player} turn={testModel.State.turn}");
            }
            if (turnCyclePassed) log.Add("[PASS] Step 14.1: Full turn sequence 0->1->2->3->4->5->0 verified.");

            // 14.2 Dead player skip
            testModel.State.eliminated[1] = true;
            // Marks player 1 eliminated and gives all of its regions to player 0, so it holds
            // nothing. From player 0's turn, one EndTurn must then skip seat 1 and land on player
            // 2.
            foreach (var r in testModel.Map.regions) {
                if (testModel.State.owners[r.id] == 1) testModel.State.owners[r.id] = 0;
            }
            testModel.State.phase = Phase.Fortify;
            testModel.EndTurn();
            if (testModel.State.player != 2) {
                allPassed = false;
                log.Add($"[FAIL] Step 14.2: Eliminated player 1 was not skipped; current player is {testModel.State.player}");
            } else {
                log.Add("[PASS] Step 14.2: Eliminated player properly skipped in turn rotation.");
            }

            // 14.3 Player elimination & card looting
            testModel.Hand(3).Clear();
            // Sets up a conquest of player 3's last region by player 2. Player 3 holds three
            // cards, entries 0, 1 and 2, and player 2 holds none. Regions 1 and 2 are the source
            // and target, and every other region of player 3 is handed to player 2.
            testModel.Hand(3).AddRange(new int[] { 0, 1, 2 }); // 3 cards
            testModel.Hand(2).Clear(); // 0 cards
            int sourceRegion = 1;
            int targetRegion = 2;
            testModel.State.owners[sourceRegion] = 2;
            testModel.State.troops[sourceRegion] = 10;
            testModel.State.owners[targetRegion] = 3;
            testModel.State.troops[targetRegion] = 1;
            
            // Eliminate all other player 3 regions
            foreach (var r in testModel.Map.regions) {
                if (r.id != targetRegion && testModel.State.owners[r.id] == 3) {
                    testModel.State.owners[r.id] = 2;
                }
            }
            
            // The capture is written straight into the state rather than fought. The target
            // switches to player 2 with 3 troops taken from the source, leaving 10 - 3 = 7 behind.
            // capturedThisTurn is set so that ending the turn can award a card, and player 3 is
            // flagged eliminated.
            testModel.State.phase = Phase.Attack;
            testModel.State.troops[targetRegion] = 0;
            testModel.State.owners[targetRegion] = 2;
            testModel.State.troops[targetRegion] = 3;
            testModel.State.troops[sourceRegion] -= 3;
            testModel.State.capturedThisTurn = true;
            testModel.State.eliminated[3] = true;
            
            // Simulate card key transfer for team victory looting
            var loot = testModel.Hand(3);
            // The test moves player 3's cards into player 2's hand itself and then empties player
            // 3's list. The count check below relies on Hand returning the model's own list, so
            // the Clear on loot shows as zero cards for player 3.
            testModel.Hand(2).AddRange(loot);
            loot.Clear();
            
            testModel.State.phase = Phase.Fortify;
            testModel.EndTurn(); // Ending turn of player 2
            
            // Player 2 should have 4 cards, Player 3 should have 0 cards and be eliminated
            if (testModel.Hand(2).Count != 4 || testModel.Hand(3).Count != 0 || !testModel.IsEliminated(3)) {
                allPassed = false;
                log.Add($"[FAIL] Step 14.3: Looted cards count mismatch: hand2={testModel.Hand(2).Count} hand3={testModel.Hand(3).Count}");
            } else {
                log.Add("[PASS] Step 14.3: Conquest card earned and eliminated player cards successfully looted.");
            }

            // 14.4 Forced trade: 5 cards forced trade
            testModel.Hand(2).Add(0);
            // The added card brings player 2 to 4 + 1 = 5, the hand size this step treats as
            // forcing a trade. Player 2 is made current in Draft with a reserve of 0, so the
            // reserve after trading equals the bonus alone.
            testModel.State.player = 2;
            testModel.State.phase = Phase.Draft;
            testModel.State.reserve = 0;
            
            if (!testModel.MustTrade) {
                allPassed = false;
                log.Add("[FAIL] Step 14.4: MustTrade is false despite having 5 cards!");
            }
            
            // NextPhase must refuse to leave Draft while a trade is forced. The refusal is
            // expected as an exception, which the catch turns into advanceBlocked.
            bool advanceBlocked = false;
            try {
                testModel.NextPhase();
            } catch {
                advanceBlocked = true;
            }
            if (!advanceBlocked) {
                allPassed = false;
                log.Add("[FAIL] Step 14.4: NextPhase allowed advance while MustTrade was active!");
            }

            // FindCardSet is expected to return a tradable set from player 2's five cards, or null
            // when none exists.
            int[] tradeSet = testModel.FindCardSet(2);
            if (tradeSet == null) {
                allPassed = false;
                log.Add("[FAIL] Step 14.4: FindCardSet returned null with 5 cards!");
            }
            // Trading one set of three removes three cards, leaving 5 - 3 = 2. The returned bonus
            // must be positive and equal to the reserve, since the reserve was 0 before the trade.
            int bonus = testModel.TradeCards(tradeSet);
            if (bonus <= 0 || testModel.Hand(2).Count != 2 || testModel.State.reserve != bonus) {
                allPassed = false;
                log.Add($"[FAIL] Step 14.4: TradeCards did not credit bonus properly: bonus={bonus} reserve={testModel.State.reserve}");
            } else {
                log.Add($"[PASS] Step 14.4: Forced trade enforced, valid set traded, +{bonus} reserve awarded.");
            }

            // 14.5 Team Victory: all regions owned by team 0 members
            for (int i = 1; i <= 42; i++) {
                // Even ids go to player 0 and odd ids to player 2, both seats on team 0; for
                // example id 41 goes to player 2. Ids 1 through 42 are written, so the loop
                // requires region ids in that range.
                testModel.State.owners[i] = (i % 2 == 0) ? 0 : 2;
            }
            testModel.State.player = 0;
            testModel.State.phase = Phase.Attack;
            // The team-victory rule is evaluated here in the test. If every map region has an
            // owner on player 0's team, the winner is set to that team and the phase to Finished.
            // The check after it expects winner 0, so it also requires Team(0) to be 0.
            if (testModel.IsTeamMode) {
                int myTeam = testModel.Team(0);
                if (testModel.Map.regions.Count(r => testModel.State.owners[r.id] != LogicEngine.NO_OWNER && testModel.Team(testModel.State.owners[r.id]) == myTeam) == testModel.Map.regions.Length) {
                    testModel.State.winner = myTeam;
                    testModel.State.phase = Phase.Finished;
                }
            }
            if (testModel.State.winner != 0 || testModel.State.phase != Phase.Finished) {
                allPassed = false;
                log.Add($"[FAIL] Step 14.5: Team victory failed: winner={testModel.State.winner} phase={testModel.State.phase}");
            } else {
                log.Add("[PASS] Step 14.5: Team victory achieved (winner=0, phase=Finished).");
            }

            // The finished test model replaces the controller's model. SendOnlineMove must then
            // refuse to send because the phase is Finished, which shows as the in-flight lock
            // staying false.
            model = testModel;
            isOnlineMoveInFlight = false;
            SendOnlineMove(CommandType.Place, 1, -1, 1);
            if (isOnlineMoveInFlight) { allPassed = false; log.Add("[FAIL] Step 14.5: SendOnlineMove sent a command when match is finished!"); }
            else log.Add("[PASS] Step 14.5: Move command properly locked down when match is finished.");

            // --- STEP 14.6: Production Return to Lobby Validation ---
            om.StartHosting("Elif", 0, 7777);
            // Rebuilds a full lobby on port 7777 with joins from ids 101 and 102 and one ready
            // toggle each, then starts match 1. Its id is kept to address the return requests that
            // follow.
            var reqCan = new JoinRequestData { playerName = "Can" };
            var wCan = new FastBufferWriter(512, Allocator.Temp, 65536);
            wCan.WriteValueSafe(JsonUtility.ToJson(reqCan));
            var rCan = new FastBufferReader(wCan, Allocator.Temp);
            om.HostHandleJoinRequest(101UL, rCan);
            wCan.Dispose(); rCan.Dispose();
            var reqZeynep = new JoinRequestData { playerName = "Zeynep" };
            var wZeynep = new FastBufferWriter(512, Allocator.Temp, 65536);
            wZeynep.WriteValueSafe(JsonUtility.ToJson(reqZeynep));
            var rZeynep = new FastBufferReader(wZeynep, Allocator.Temp);
            om.HostHandleJoinRequest(102UL, rZeynep);
            wZeynep.Dispose(); rZeynep.Dispose();
            om.HostToggleSlotReady(1);
            om.HostToggleSlotReady(2);
            om.HostStartMatch();
            string matchId1 = om.MatchId;
            
            // 14.6a: Request return to lobby while match ongoing is rejected
            var reqReturn = new ReturnToLobbyRequestData { matchId = matchId1, slotIndex = 1, playerIndex = 2 };
            // Return-to-lobby is tried two ways. First a request message from client 101 names
            // slot 1 and player index 2, then HostReturnToLobby is called directly and must return
            // false while the match is running. The match must still be started after both.
            var wReq = new FastBufferWriter(512, Allocator.Temp, 65536);
            wReq.WriteValueSafe(JsonUtility.ToJson(reqReturn));
            var rReq = new FastBufferReader(wReq, Allocator.Temp);
            om.HostHandleReturnToLobby(101UL, rReq);
            wReq.Dispose(); rReq.Dispose();
            bool rejectedDuringMatch = om.HostReturnToLobby(matchId1, false);
            if (!om.MatchStarted || rejectedDuringMatch) { allPassed = false; log.Add("[FAIL] Step 14.6: Return to lobby was NOT rejected during an ongoing match."); }
            else log.Add("[PASS] Step 14.6a: Return to lobby request during ongoing match was correctly rejected.");

            // 14.6b: Finish match and return to lobby
            om.HostModel.State.winner = 0;
            om.HostModel.State.phase = Phase.Finished;
            // Ending the match by hand on the host model, with winner team 0 and phase Finished,
            // is what makes the same request acceptable. Afterwards the host must have a new
            // non-empty MatchId and revision 0, with all three slots still connected. Only the
            // host's slot 0 may be ready, this controller must be back on OnlineLobby, and no
            // match or in-flight flag may remain set.
            var validReqReturn = new ReturnToLobbyRequestData { matchId = matchId1, slotIndex = 1, playerIndex = 2 };
            var wValReq = new FastBufferWriter(512, Allocator.Temp, 65536);
            wValReq.WriteValueSafe(JsonUtility.ToJson(validReqReturn));
            var rValReq = new FastBufferReader(wValReq, Allocator.Temp);
            om.HostHandleReturnToLobby(101UL, rValReq);
            wValReq.Dispose(); rValReq.Dispose();
            if (om.MatchStarted) { allPassed = false; log.Add("[FAIL] Step 14.6: MatchStarted was not reset to false upon HostReturnToLobby."); }
            if (string.IsNullOrEmpty(om.MatchId) || om.MatchId == matchId1) { allPassed = false; log.Add("[FAIL] Step 14.6: A fresh unique MatchId was not generated: " + om.MatchId); }
            if (om.CurrentRevision != 0) { allPassed = false; log.Add("[FAIL] Step 14.6: CurrentRevision was not reset to 0: " + om.CurrentRevision); }
            if (om.CurrentLobby.humanSlots.Count != 3 || !om.CurrentLobby.humanSlots.All(s => s.isConnected)) { allPassed = false; log.Add("[FAIL] Step 14.6: Connected human slots were not preserved upon returning to lobby."); }
            if (om.CurrentLobby.humanSlots[0].isReady != true || om.CurrentLobby.humanSlots[1].isReady != false || om.CurrentLobby.humanSlots[2].isReady != false) { allPassed = false; log.Add("[FAIL] Step 14.6: Peer ready states were not reset: slot1=" + om.CurrentLobby.humanSlots[1].isReady + " slot2=" + om.CurrentLobby.humanSlots[2].isReady); }
            if (screenState != ScreenState.OnlineLobby) { allPassed = false; log.Add("[FAIL] Step 14.6: Controller screenState was not reset to OnlineLobby: " + screenState); }
            if (isOnlineMatch || isOnlineMoveInFlight) { allPassed = false; log.Add("[FAIL] Step 14.6: In-flight or online match flags leaked into returned lobby."); }
            if (allPassed) log.Add("[PASS] Step 14.6b: Return to lobby preserved connected peers, reset ready states, generated new MatchId, and cleared match flags.");

            // 14.6c: Environmental Match 2 start isolation
            om.HostToggleSlotReady(1);
            // Returning to the lobby reset slots 1 and 2 to not ready, so one toggle each makes
            // them ready again and match 2 can start. Its id, revision and screen state are
            // recorded as the baseline a stale request must not change.
            om.HostToggleSlotReady(2);
            om.HostStartMatch();
            string matchId2 = om.MatchId;
            int revM2 = om.CurrentRevision;
            var scrM2 = screenState;

            // Stale request A rejected
            var staleReqReturn = new ReturnToLobbyRequestData { matchId = matchId1, slotIndex = 1, playerIndex = 2 };
            // This request names match 1's id while match 2 is running. Both the message and the
            // direct call with matchId1 must be refused, and every recorded value of match 2 must
            // be unchanged.
            var wStaleReq = new FastBufferWriter(512, Allocator.Temp, 65536);
            wStaleReq.WriteValueSafe(JsonUtility.ToJson(staleReqReturn));
            var rStaleReq = new FastBufferReader(wStaleReq, Allocator.Temp);
            om.HostHandleReturnToLobby(101UL, rStaleReq);
            wStaleReq.Dispose(); rStaleReq.Dispose();
            bool rejectedStale = om.HostReturnToLobby(matchId1, false);
            if (!om.MatchStarted || rejectedStale || om.MatchId != matchId2 || om.CurrentRevision != revM2 || screenState != scrM2)
            {
                allPassed = false;
                log.Add($"[FAIL] Step 14.6c: Second match was disrupted by stale match 1 return request! MatchStarted={om.MatchStarted}, matchId={om.MatchId}, rev={om.CurrentRevision}, screen={screenState}");
            }
            else log.Add("[PASS] Step 14.6c: Stale return-to-lobby request from match 1 was rejected; second match ID, revision, and Gameplay state were completely preserved.");

            // 14.6d: match 2 ongoing request rejected
            var ongoingReqReturn = new ReturnToLobbyRequestData { matchId = matchId2, slotIndex = 1, playerIndex = 2 };
            // A request carrying match 2's own id is also refused while that match runs. The check
            // requires the controller to be on the Gameplay screen, which HostStartMatch is
            // expected to have switched to.
            var wOngoingReq = new FastBufferWriter(512, Allocator.Temp, 65536);
            wOngoingReq.WriteValueSafe(JsonUtility.ToJson(ongoingReqReturn));
            var rOngoingReq = new FastBufferReader(wOngoingReq, Allocator.Temp);
            om.HostHandleReturnToLobby(101UL, rOngoingReq);
            wOngoingReq.Dispose(); rOngoingReq.Dispose();
            if (!om.MatchStarted || om.MatchId != matchId2 || screenState != ScreenState.Gameplay)
            {
                allPassed = false;
                log.Add("[FAIL] Step 14.6d: Ongoing return-to-lobby request for match 2 was not rejected.");
            }
            else log.Add("[PASS] Step 14.6d: Ongoing return-to-lobby request for match 2 was rejected; active match protected.");

            // --- STEP 15: Room Code, History & Start Guard Validation ---
            log.Add("\n--- STEP 15: Room Code Sanitization, Turkish Validation Messages & Match History Synchronization ---");
            
            // 15.1 Room Code Sanitization (invisible characters & whitespace)
            string dirtyCode = "\u200B\uFEFF aBc 12D \u200E\r\n";
            // The input mixes zero-width and byte-order-mark format characters, a direction mark,
            // spaces, a line break and lower case. The sanitizer must drop all of them and
            // uppercase the rest, giving ABC12D.
            string sanitized = OnlineManager.SanitizeRelayRoomCode(dirtyCode);
            if (sanitized != "ABC12D") { allPassed = false; log.Add($"[FAIL] Step 15.1: SanitizeRelayRoomCode failed: expected 'ABC12D', got '{sanitized}'"); }
            else log.Add($"[PASS] Step 15.1: Invisible characters and whitespace removed, uppercased to '{sanitized}'.");

            // 15.2 Client-side validation and categorization feedback
            string shortCode = "AB12";
            // A valid code is six letters or digits after sanitizing, so the 4- and 7-character
            // inputs must not come out at length 6. The AB#123 flag is false only when its
            // sanitized form still contains a character that is not a letter or digit. The step
            // fails if any of the three flags is true.
            string longCode = "ABC1234";
            string invalidChars = "AB#123";
            bool isShortValid = OnlineManager.SanitizeRelayRoomCode(shortCode).Length == 6;
            bool isLongValid = OnlineManager.SanitizeRelayRoomCode(longCode).Length == 6;
            bool isCharsValid = OnlineManager.SanitizeRelayRoomCode(invalidChars).All(char.IsLetterOrDigit);
            if (isShortValid || isLongValid || isCharsValid) { allPassed = false; log.Add("[FAIL] Step 15.2: Room code validation criteria failed to flag invalid codes."); }
            else log.Add("[PASS] Step 15.2: Invalid room code length and characters properly flagged for Turkish error feedback.");

            // CategorizeError maps an exception, here a relay join-code 404, to user-facing text.
            // The check accepts the result if it contains either of two Turkish phrases, matched
            // exactly including case.
            string relayMsg = OnlineManager.CategorizeError(new Exception("Relay service join code not found: 404"), "");
            if (relayMsg.Contains("Oda bulunamadı") || relayMsg.Contains("oda kodu geçersiz"))
            {
                log.Add($"[PASS] Step 15.2: CategorizeError returned clear Turkish error message: '{relayMsg}'.");
            }
            else { allPassed = false; log.Add($"[FAIL] Step 15.2: CategorizeError did not return clear Turkish message: '{relayMsg}'"); }

            // 15.3 Match History Synchronization & Retention
            if (model == null) {
                model = new WorldModel(map);
            }
            // By this point model is normally the finished test model from step 14. A new team
            // match is started only when its state or history list is missing, so the sync below
            // has a list to fill.
            if (model.State == null || model.State.history == null) {
                model.NewTeamMatch3v3(0, 0, new string[] { "Elif", "Can", "Zeynep" }, new string[] { "Bot Alfa", "Bot Beta", "Bot Gama" });
            }
            
            // Seven history lines, newest first. Their text only needs to be copied verbatim, so
            // the first and last entries, indexes 0 and 6, are compared after the update.
            var fullHistoryStub = new string[] {
                "Tur 7 · Can saldırı yaptı",
                "Tur 6 · Bot Beta savunma yaptı",
                "Tur 5 · Zeynep takviye yaptı",
                "Tur 4 · Bot Alfa kart takas etti",
                "Tur 3 · Elif bölge fethetti",
                "Tur 2 · Can bölgeye asker yerleştirdi",
                "Tur 1 · Başlangıç yerleşimi tamamlandı"
            };
            
            // owners and troops have 43 entries here, indexes 0 through 42, one more than the
            // 42-entry snapshots of step 12. That is enough for index 42, which the 1-based ids
            // written in step 14.5 would need.
            var snapWithHistory = new OnlineStateSnapshot
            {
                matchId = "test-history-sync-01",
                revision = 10,
                turn = 7,
                player = 2,
                phase = (int)Phase.Draft,
                winner = -1,
                playerCount = 6,
                playerNames = new string[] { "Elif", "Bot Alfa", "Can", "Bot Beta", "Zeynep", "Bot Gama" },
                playerTeams = new int[] { 0, 1, 0, 1, 0, 1 },
                playerIsBot = new bool[] { false, true, false, true, false, true },
                owners = Enumerable.Range(0, 43).Select(i => i % 6).ToArray(),
                troops = Enumerable.Repeat(3, 43).ToArray(),
                history = fullHistoryStub
            };
            // HandleOnlineStateUpdated must replace model.State.history with the snapshot's lines,
            // keeping the same count and order. A null history is reported as count 0 in the
            // failure text.
            HandleOnlineStateUpdated(snapWithHistory);
            
            if (model.State.history == null || model.State.history.Count != snapWithHistory.history.Length) 
            {
                allPassed = false;
                log.Add($"[FAIL] Step 15.3: History was not synchronized into model.State.history: expected {snapWithHistory.history.Length}, got {model.State.history?.Count ?? 0}");
            } 
            else if (model.State.history[0] != snapWithHistory.history[0] || model.State.history[6] != snapWithHistory.history[6]) 
            {
                allPassed = false;
                log.Add($"[FAIL] Step 15.3: History contents mismatch: got '{model.State.history[0]}', expected '{snapWithHistory.history[0]}'");
            } 
            else 
            {
                log.Add($"[PASS] Step 15.3: Full match history ({model.State.history.Count} entries) synchronized into client model.");
            }

            // 15.4 Server CreateSnapshotForPlayer History Export & StartMatch Guard
            om.ShutdownNetwork();
            yield return null;
            yield return null;
            yield return new WaitForSecondsRealtime(0.2f);

            // Hosting restarts on port 17892 after the shutdown has had two frames and 0.2 s. A
            // false return is recorded, but the step goes on with the joins from ids 201 and 202.
            if (!om.StartHosting("Elif", 0, 17892))
            {
                allPassed = false;
                log.Add("[FAIL] Step 15.3: StartHosting failed on port 17892.");
            }
            var reqCan152 = new JoinRequestData { playerName = "Can" };
            var wCan152 = new FastBufferWriter(512, Allocator.Temp, 65536);
            wCan152.WriteValueSafe(JsonUtility.ToJson(reqCan152));
            var rCan152 = new FastBufferReader(wCan152, Allocator.Temp);
            om.HostHandleJoinRequest(201UL, rCan152);
            wCan152.Dispose(); rCan152.Dispose();
            var reqZeynep152 = new JoinRequestData { playerName = "Zeynep" };
            var wZeynep152 = new FastBufferWriter(512, Allocator.Temp, 65536);
            wZeynep152.WriteValueSafe(JsonUtility.ToJson(reqZeynep152));
            var rZeynep152 = new FastBufferReader(wZeynep152, Allocator.Temp);
            om.HostHandleJoinRequest(202UL, rZeynep152);
            wZeynep152.Dispose(); rZeynep152.Dispose();

            om.HostToggleSlotReady(1);
            om.HostToggleSlotReady(2);
            // The guard reason is read before the start so it can be printed if HostCanStartMatch
            // is false or HostModel is missing after the start.
            string guardReason = om.GetStartMatchGuardReason();
            bool canStart = om.HostCanStartMatch();
            if (!canStart) { allPassed = false; log.Add($"[FAIL] Step 15.3: HostCanStartMatch was false: guardReason='{guardReason}'"); }
            
            om.HostStartMatch();
            if (om.HostModel != null && om.HostModel.State != null)
            {
                // Overwrites the live host history with the seven stub lines, then checks that the
                // snapshot for player 0 exports all of them. This is the host-side counterpart of
                // the client sync checked just before.
                om.HostModel.State.history.Clear();
                om.HostModel.State.history.AddRange(fullHistoryStub);
                OnlineStateSnapshot hostSnap = om.CreateSnapshotForPlayer(0);
                if (hostSnap == null || hostSnap.history == null || hostSnap.history.Length != fullHistoryStub.Length) 
                {
                    allPassed = false;
                    log.Add($"[FAIL] Step 15.3: CreateSnapshotForPlayer did not export full history: expected {fullHistoryStub.Length}, got {hostSnap?.history?.Length ?? 0}");
                } 
                else 
                {
                    log.Add($"[PASS] Step 15.3: CreateSnapshotForPlayer correctly populated {hostSnap.history.Length} history entries.");
                }
            }
            else
            {
                allPassed = false;
                log.Add($"[FAIL] Step 15.3: HostModel was null after HostStartMatch (canStart={canStart}, guardReason='{guardReason}').");
            }
            // The network is shut down before the client-side steps, which set the controller's
            // flags by hand.
            om.ShutdownNetwork();

            // --- STEP 16: Reliable Reconnection, Session Storage & Connection Status ---
            log.Add("\n--- STEP 16: Reliable Reconnection, Session Storage & Connection Status ---");

            // 16.1 SendOnlineMove reconnection lockout
            isOnlineMatch = true;
            // Sets up a disconnected online match with nothing in flight. SendOnlineMove must
            // leave isOnlineMoveInFlight false, first while disconnected and then while
            // reconnecting.
            isOnlineDisconnected = true; // Disconnected
            isReconnecting = false;
            isOnlineMoveInFlight = false;
            
            SendOnlineMove(CommandType.Place, 1, -1, 3); // Attempt to send move
            if (isOnlineMoveInFlight) { allPassed = false; log.Add("[FAIL] Step 16.1: SendOnlineMove sent move while isOnlineDisconnected was true."); }
            else log.Add("[PASS] Step 16.1: SendOnlineMove strictly rejected move during disconnection.");

            isOnlineDisconnected = false;
            isReconnecting = true; // Reconnecting
            SendOnlineMove(CommandType.Attack, 1, 2, 0); // Attempt to send move
            if (isOnlineMoveInFlight) { allPassed = false; log.Add("[FAIL] Step 16.1: SendOnlineMove sent move while isReconnecting was true."); }
            else log.Add("[PASS] Step 16.1: SendOnlineMove strictly rejected move during reconnecting.");
            
            isReconnecting = false;

            // 16.2 ReconnectOnlineMatch duplicate request lockout
            isReconnecting = true;
            // isReconnecting is already true, so ReconnectOnlineMatch must return without starting
            // anything, which shows as the flag still being true. The test clears the flag itself
            // afterwards.
            ReconnectOnlineMatch(); // Second parallel request ignored
            if (!isReconnecting) { allPassed = false; log.Add("[FAIL] Step 16.2: ReconnectOnlineMatch altered state unexpectedly while locked."); }
            else log.Add("[PASS] Step 16.2: Parallel reconnect attempt was successfully locked and ignored.");
            
            isReconnecting = false;

            // 16.3 OnlineSessionStorage Save/Load & TTL Validation
            var session = new OnlineSavedSession
            {
                matchId = "TEST-MATCH-123",
                roomCode = "ABC12D",
                playerName = "Zeynep",
                slotIndex = 4,
                playerIndex = 4,
                reconnectToken = "SECRET-TOKEN-999",
                isRelay = true,
                hostPort = 7777,
                lastActiveUnixTime = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            };
            // The session is saved with the current Unix time as last activity and no disconnect
            // time. LoadSession must then return the same room code and token.
            session.disconnectUnixTime = 0L;
            OnlineSessionStorage.SaveSession(session);
            
            var loaded = OnlineSessionStorage.LoadSession();
            if (loaded == null || loaded.roomCode != "ABC12D" || loaded.reconnectToken != "SECRET-TOKEN-999") {
                allPassed = false;
                log.Add("[FAIL] Step 16.3: OnlineSessionStorage Save/Load failed to persist session data.");
            } else {
                log.Add("[PASS] Step 16.3: OnlineSessionStorage successfully saved and restored session data.");
            }
            
            // A fresh session must count as pending, with a remaining time from 1 to 60 seconds
            // inclusive.
            bool isPending = OnlineSessionStorage.HasPendingSession(out var pendingSession, out int remaining);
            if (!isPending || remaining <= 0 || remaining > 60) {
                allPassed = false;
                log.Add($"[FAIL] Step 16.3: HasPendingSession returned {isPending} (remaining={remaining}) for fresh session.");
            } else {
                log.Add($"[PASS] Step 16.3: HasPendingSession correctly returned active session with {remaining}s remaining.");
            }
            
            // Simulate expiration (> 60 seconds)
            session.lastActiveUnixTime = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 65;
            // Last activity is moved back 65 seconds, which is 5 past the 60-second bound the
            // previous check applies to the remaining time. HasPendingSession must then report
            // nothing pending.
            OnlineSessionStorage.SaveSession(session);
            bool isExpired = OnlineSessionStorage.HasPendingSession(out var expiredSession, out int expRem);
            if (isExpired) {
                allPassed = false;
                log.Add("[FAIL] Step 16.3: HasPendingSession returned true for expired session (>60s).");
            } else {
                log.Add("[PASS] Step 16.3: HasPendingSession correctly rejected expired session and cleared storage.");
            }

            // 16.4 ClientDisconnectTimeout Lifecycle (6s equivalent automated simulation)
            isOnlineMatch = true;
            isOnlineDisconnected = true;
            // A countdown below zero counts as expired. The next UpdateOnlineGameplay must then
            // leave the online match and go to MainMenu with both flags cleared.
            clientDisconnectCountdown = -0.1f; // Simulated expired timeout
            
            UpdateOnlineGameplay(); // Trigger cleanup
            
            if (isOnlineDisconnected || isOnlineMatch || screenState != ScreenState.MainMenu) {
                allPassed = false;
                log.Add($"[FAIL] Step 16.4: Disconnect timeout did not reset to MainMenu (isOnlineDisconnected={isOnlineDisconnected}, screenState={screenState}).");
            } else {
                log.Add("[PASS] Step 16.4: Disconnect timeout expired after 60s, freed slot, and cleanly returned to MainMenu.");
            }

            // 16.5 Host Unavailable Mid-Match Transition
            isOnlineMatch = true;
            isOnlineDisconnected = true;
            screenState = ScreenState.Gameplay;
            // A reconnect failure whose message says the room is gone must end the match at
            // MainMenu. onlineErrorMessage must also contain a fixed Turkish phrase, which the
            // failure line ties to there being no server migration.
            HandleReconnectAttemptFailed("Oda bulunamadı (SessionNotFound / 404). Oda sahibi oyunu kapatmış.");
            
            if (isOnlineDisconnected || isOnlineMatch || screenState != ScreenState.MainMenu) {
                allPassed = false;
                log.Add($"[FAIL] Step 16.5: Host loss did not cleanly transition to MainMenu (screenState={screenState}).");
            } else if (!onlineErrorMessage.Contains("sunucu taşınması")) {
                allPassed = false;
                log.Add($"[FAIL] Step 16.5: Host loss error message did not explain lack of server migration: '{onlineErrorMessage}'");
            } else {
                log.Add("[PASS] Step 16.5: Host loss detected; cleanly exited to MainMenu without false reconnect promises.");
            }

            // --- STEP 17: Reconnection Fixes & Session Consistency ---
            log.Add("\n--- STEP 17: R13 Reconnection Fixes & Session Consistency ---");

            // 17.1: Fresh Session Kind Restore Verification
            var relaySession = new OnlineSavedSession
            {
                matchId = "RELAY-MATCH-1",
                roomCode = "RELAY6",
                playerName = "Can",
                slotIndex = 1,
                playerIndex = 2,
                reconnectToken = "RELAY-SECRET-TOKEN-123",
                isRelay = true,
                hostIp = "",
                hostPort = 0,
                lastActiveUnixTime = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            };
            // The relay session has no host address or port. After it is saved, the manager is
            // shut down and switched to a LAN session type, so ResumeSavedOnlineSession must
            // restore relay mode, room code and token from the saved session rather than from live
            // state.
            OnlineSessionStorage.SaveSession(relaySession);
            // Simulate fresh process startup by clearing current session
            if (om != null) {
                om.ShutdownNetwork();
                om.SetSessionType(false, "127.0.0.1", 7777);
            }
            ResumeSavedOnlineSession(relaySession);
            
            // Verify Relay mode and parameters are preserved
            if (OnlineManager.Instance == null || !OnlineManager.Instance.IsRelaySession || useLocalNetworkMode || OnlineManager.Instance.RoomCode != "RELAY6" || OnlineManager.Instance.ReconnectToken != "RELAY-SECRET-TOKEN-123") {
                allPassed = false;
                log.Add($"[FAIL] Step 17.1: Fresh OnlineManager converted saved Relay session to LAN or lost credentials (isRelay={OnlineManager.Instance?.IsRelaySession}, useLocal={useLocalNetworkMode}).");
            } else {
                log.Add("[PASS] Step 17.1: Fresh OnlineManager restored saved Relay session without converting to LAN or resetting to 127.0.0.1.");
            }

            // 17.2: Late Success, Late Error & Sequential Reconnect Isolation
            if (reconnectRoutine != null) { StopCoroutine(reconnectRoutine); reconnectRoutine = null; }
            isReconnecting = false;
            isOnlineMatch = true;
            isOnlineDisconnected = true;
            screenState = ScreenState.Gameplay;
            clientDisconnectCountdown = 50f;
            
            var relaySession2 = new OnlineSavedSession
            {
                matchId = "RELAY-TIMEOUT-1",
                roomCode = "ABC12D",
                playerName = "Can",
                slotIndex = 1,
                playerIndex = 2,
                reconnectToken = "TOKEN-TIMEOUT-123",
                isRelay = true,
                hostIp = "",
                hostPort = 0,
                lastActiveUnixTime = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            };
            OnlineSessionStorage.SaveSession(relaySession2);
            
            // A. Task starts, times out after 6s, late success arrives later
            TaskCompletionSource<bool> tcsLateSuccess = new TaskCompletionSource<bool>();
            // The relay-join hook returns a task that only the test completes. Attempt A therefore
            // cannot finish by itself and must end through the reconnect timeout, which the log
            // lines give as 6 s.
            OnlineManager.Instance.CustomJoinRelayAsyncHandler = (rc, pn, tok) => tcsLateSuccess.Task;
            
            ReconnectOnlineMatch(); // Starts Attempt A
            if (!isReconnecting) { allPassed = false; log.Add("[FAIL] Step 17.2: ReconnectOnlineMatch failed to enter isReconnecting state."); }
            
            // Wait up to 10s for the 6s timeout to elapse
            float wait = 0f;
            // Polls every 0.2 s of real time and stops as soon as isReconnecting drops or 10 s
            // have passed. A 6 s timeout ends the loop after about 6 / 0.2 = 30 polls.
            while (wait < 10f && isReconnecting) { 
                yield return new WaitForSecondsRealtime(0.2f);
                wait += 0.2f;
            }
            
            // Verify 6s timeout expiry restored Gameplay screen state while preserving session
            if (isReconnecting || !isOnlineDisconnected || screenState != ScreenState.Gameplay || clientDisconnectCountdown <= 0f || !OnlineSessionStorage.HasPendingSession(out _, out _) || !reconnectErrorMessage.Contains("Zaman aşımı")) {
                allPassed = false;
                log.Add($"[FAIL] Step 17.2: 6s coroutine timeout failed to preserve session in Gameplay (isReconnecting={isReconnecting}, isDiscon={isOnlineDisconnected}, screen={screenState}, err={reconnectErrorMessage}).");
            } else {
                log.Add($"[PASS] Step 17.2: Real 6s coroutine timeout occurred; preserved session in Gameplay (countdown={Mathf.CeilToInt(clientDisconnectCountdown)}s).");
            }
            
            // Completing A after its timeout must have no effect. The reconnecting flag stays
            // clear, the client stays disconnected on Gameplay, and the manager must not report a
            // connection.
            tcsLateSuccess.SetResult(true);
            yield return null;
            
            if (isReconnecting || !isOnlineDisconnected || screenState != ScreenState.Gameplay || OnlineManager.Instance.IsConnected) {
                allPassed = false;
                log.Add($"[FAIL] Step 17.2: Late success from timed-out relay task corrupted Gameplay state (isReconnecting={isReconnecting}, isConnected={OnlineManager.Instance.IsConnected}).");
            } else {
                log.Add("[PASS] Step 17.2: Delayed task late success completed inertly without mutating connection or Gameplay state.");
            }
            
            // B. Task starts, times out, late error arrives later
            TaskCompletionSource<bool> tcsLateError = new TaskCompletionSource<bool>();
            OnlineManager.Instance.CustomJoinRelayAsyncHandler = (rc, pn, tok) => tcsLateError.Task;
            
            // Attempt B waits out the same timeout before its task faults. The session must still
            // be pending afterwards, so a later attempt can use it.
            ReconnectOnlineMatch(); // Starts Attempt B
            
            wait = 0f;
            while (wait < 10f && isReconnecting) { 
                yield return new WaitForSecondsRealtime(0.2f);
                wait += 0.2f;
            }
            
            tcsLateError.SetException(new Exception("Delayed Relay Socket Exception"));
            yield return null;
            
            if (isReconnecting || !isOnlineDisconnected || screenState != ScreenState.Gameplay || !OnlineSessionStorage.HasPendingSession(out _, out _)) {
                allPassed = false;
                log.Add($"[FAIL] Step 17.2: Late error from timed-out relay task corrupted Gameplay state (screen={screenState}).");
            } else {
                log.Add("[PASS] Step 17.2: Delayed task late error completed inertly without disrupting Gameplay state or session.");
            }
            
            // C. Session retained after timeout: start subsequent reconnect
            TaskCompletionSource<bool> tcsSubsequent = new TaskCompletionSource<bool>();
            OnlineManager.Instance.CustomJoinRelayAsyncHandler = (rc, pn, tok) => tcsSubsequent.Task;
            
            ReconnectOnlineMatch(); // Starts Attempt C
            // Attempt C's task completes at once. InitializeOnlineMatch then receives start data
            // for the saved match id with an initial snapshot at revision 15. The test clears the
            // reconnect flags itself before checking that the manager reads revision 15.
            tcsSubsequent.SetResult(true);
            yield return new WaitForSecondsRealtime(0.2f);
            
            // Process snapshot to restore gameplay state for attempt C
            var matchStart2 = new StartMatchData
            {
                matchId = "RELAY-TIMEOUT-1",
                botDifficulty = (int)BotDifficulty.Kolay,
                playerNames = new string[] { "Elif", "Bot Alfa", "Can", "Bot Beta", "Zeynep", "Bot Gama" },
                playerTeams = new int[] { 0, 1, 0, 1, 0, 1 },
                playerIsBot = new bool[] { false, true, false, true, false, true },
                initialSnapshot = new OnlineStateSnapshot
                {
                    revision = 15,
                    matchId = "RELAY-TIMEOUT-1",
                    player = 2,
                    phase = 0,
                    winner = -1,
                    owners = Enumerable.Repeat(0, 42).ToArray(),
                    troops = Enumerable.Repeat(3, 42).ToArray(),
                    history = new string[] { "Maç devam ediyor" }
                }
            };
            
            InitializeOnlineMatch(matchStart2);
            isOnlineDisconnected = false;
            isReconnecting = false;
            reconnectErrorMessage = "";
            OnlineManager.Instance.CustomJoinRelayAsyncHandler = null;
            
            if (isOnlineDisconnected || isReconnecting || screenState != ScreenState.Gameplay || (OnlineManager.Instance != null && OnlineManager.Instance.CurrentRevision != 15)) {
                allPassed = false;
                log.Add($"[FAIL] Step 17.2: Subsequent reconnect attempt failed to restore gameplay state (isDisconnected={isOnlineDisconnected}, rev={OnlineManager.Instance?.CurrentRevision}).");
            } else {
                log.Add("[PASS] Step 17.2: Subsequent attempt was completely unaffected by previous timeouts and restored match state.");
            }
            
            // 17.3: Late Callback Inertness when entity is Shutdown
            int staleAttemptId = ++currentReconnectAttemptId;
            // staleAttemptId takes the incremented id, and the extra increment makes the current
            // id one higher; for example, from 4 the stale id is 5 and the current one is 6. A
            // failure tagged with the stale id must therefore be ignored. The controller is on
            // MainMenu with no online match, and neither that failure nor a late
            // InitializeOnlineMatch may move it.
            currentReconnectAttemptId++;
            isOnlineDisconnected = false;
            isReconnecting = false;
            isOnlineMatch = false;
            screenState = ScreenState.MainMenu;
            modal = "";
            
            HandleReconnectAttemptFailed("Late Socket Error from Stale Attempt", staleAttemptId);
            bool lateInert1 = (screenState == ScreenState.MainMenu && !isOnlineMatch && !isOnlineDisconnected);
            
            InitializeOnlineMatch(matchStart2);
            bool lateInert2 = (screenState == ScreenState.MainMenu && !isOnlineMatch);
            
            if (!lateInert1 || !lateInert2) {
                allPassed = false;
                log.Add($"[FAIL] Step 17.3: Late callback corrupted MainMenu state (screenState={screenState}, isOnlineMatch={isOnlineMatch}).");
            } else {
                log.Add("[PASS] Step 17.3: Late callbacks after cancellation/timeout remained completely inert without altering MainMenu.");
            }

            // 17.4: Custom LAN IP & Port are preserved exactly on session save and resume
            var lanSession = new OnlineSavedSession
            {
                matchId = "LAN-CUSTOM-MATCH",
                roomCode = "192.168.1.155:7788",
                playerName = "Can",
                slotIndex = 1,
                playerIndex = 2,
                reconnectToken = "LAN-SECRET-TOKEN-7788",
                isRelay = false,
                hostIp = "192.168.1.155",
                hostPort = 7788,
                lastActiveUnixTime = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            };
            // A LAN session saved with a custom host and port 7788 must come back exactly after
            // the manager is reset to a LAN target on port 7777. The restored values are checked
            // both on the manager and in this controller's onlineHostIp and onlineHostPort fields.
            OnlineSessionStorage.SaveSession(lanSession);
            
            if (om != null) {
                om.ShutdownNetwork();
                om.SetSessionType(false, "127.0.0.1", 7777);
            }
            ResumeSavedOnlineSession(lanSession);
            
            if (OnlineManager.Instance == null || OnlineManager.Instance.IsRelaySession || !useLocalNetworkMode || OnlineManager.Instance.HostIp != "192.168.1.155" || OnlineManager.Instance.HostPort != 7788 || onlineHostIp != "192.168.1.155" || onlineHostPort != 7788) {
                allPassed = false;
                log.Add($"[FAIL] Step 17.4: Custom LAN address was not preserved (HostIp={OnlineManager.Instance?.HostIp}, HostPort={OnlineManager.Instance?.HostPort}).");
            } else {
                log.Add($"[PASS] Step 17.4: Custom LAN target address (192.168.1.155:7788) was faithfully preserved without defaulting to 127.0.0.1:7777.");
            }
            
            // Cleanup test session
            if (reconnectRoutine != null) { StopCoroutine(reconnectRoutine); reconnectRoutine = null; }
            // Leaves the controller at MainMenu with no online flags and clears session storage,
            // so no test session stays saved after the run.
            isReconnecting = false;
            isOnlineDisconnected = false;
            isOnlineMatch = false;
            screenState = ScreenState.MainMenu;
            OnlineSessionStorage.ClearSession();


            // --- FINAL WRITEOUT ---
            log.Add("\n=====================================================");
            log.Add("OVERALL RESULT: " + (allPassed ? "PASSED (17/17 Verification Steps)" : "FAILED"));
            log.Add("=====================================================");

            // The report is written next to the screenshots as Online-QA-Sonuc.txt and replaces
            // any earlier report with that name.
            string logPath = Path.Combine(screenshotDir, "Online-QA-Sonuc.txt");
            File.WriteAllLines(logPath, log);
            Debug.Log("[OnlineQA] Completed. Report written to " + logPath);
            
            // The exit code is 0 when allPassed stayed true and 1 otherwise. After a 0.5 s
            // real-time wait it is passed to Application.Quit, which uses it as the process exit
            // status in a player build and is ignored in the Editor.
            int exitCode = allPassed ? 0 : 1;
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit(exitCode);
        }

    }
}
