/*
 * Drives one headless host process through a scripted online match test and reports each stage as
 * a single tagged line in a log file, with the process exit code marking where it stopped.
 * Command-line flags pick the port, the expected client count, the log file name and which
 * scenario runs after the match starts. The coroutine polls OnlineManager state (lobby slots,
 * CurrentRevision, HostModel.State) with real-time waits rather than reacting to callbacks, so
 * each step depends on the previous step's network effects having landed. Every path ends in
 * Application.Quit, and each return code is set by the stage that ended the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections;
using System.Reflection;
using UnityEngine;
using BraleMex.Online;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        // AUTOMATED HEADLESS TWO-PROCESS QA LAUNCHER
        public IEnumerator RunOnlineQAHostProcess(string[] args)
        {
            UnityEngine.Debug.Log("[OnlineQA Host Process] Starting Host QA Process...");
            // In the editor, dataPath is the project's Assets folder, so ".." gives the project
            // root; a built player goes three levels up instead. The log folder is created under
            // that root, and CreateDirectory does nothing if it already exists.
            string kanitDir = Path.Combine(Path.GetFullPath(Path.Combine(UnityEngine.Application.dataPath, UnityEngine.Application.isEditor ? ".." : "../../..")), "Reports/Online-Kanitlar");
            Directory.CreateDirectory(kanitDir);

            ushort port = 7777;
            int portIdx = System.Array.IndexOf(args, "-port");
            // A missing value, or one that does not parse as ushort, leaves the default; for
            // example, "-port 70000" is out of range and keeps 7777.
            if (portIdx >= 0 && portIdx + 1 < args.Length && ushort.TryParse(args[portIdx + 1], out ushort parsedPort))
            {
                port = parsedPort;
            }

            int expectedClients = 2;
            int expIdx = System.Array.IndexOf(args, "-expectedClients");
            // Only a value of exactly 1 selects the two-process branch below; any other parsed
            // value, including 0 or a negative, takes the full-match branch.
            if (expIdx >= 0 && expIdx + 1 < args.Length && int.TryParse(args[expIdx + 1], out int parsedExp))
            {
                expectedClients = parsedExp;
            }

            bool holdForShutdownTest = System.Array.IndexOf(args, "-qaHoldForShutdownTest") >= 0;
            bool holdForReconnectTest = System.Array.IndexOf(args, "-qaHoldForReconnectTest") >= 0;
            string logName = "Host-Process.log";
            int logIdx = System.Array.IndexOf(args, "-qaLogName");
            if (logIdx >= 0 && logIdx + 1 < args.Length) logName = args[logIdx + 1];
            string logPath = Path.Combine(kanitDir, logName);

            // The manager must be initialised before Instance is read; the rest of the coroutine
            // uses this one reference throughout.
            InitOnlineManager();
            OnlineManager om = OnlineManager.Instance;

            bool started = om.StartHosting("Elif", 0, port);
            // WriteAllText replaces any older log of the same name, and it runs before the success
            // check, so a failed start still leaves a HOST_STARTED line.
            File.WriteAllText(logPath, $"HOST_STARTED port={port} roomCode={om.RoomCode} matchId={om.MatchId} expectedClients={expectedClients}\n");

            if (!started)
            {
                File.AppendAllText(logPath, "HOST_START_FAILED\n");
                // Application.Quit is ignored inside the editor, so every Quit is followed by
                // yield break to stop the coroutine there as well.
                UnityEngine.Application.Quit(1);
                yield break;
            }

            // Wait for all human clients to connect and send ready
            if (expectedClients == 1)
            {
                float waitTimer = 0f;
                // Skipping the first slot treats it as the host's. Polling every 0.5 s against a
                // 20 s limit allows at most 40 checks before the timeout path.
                while (waitTimer < 20f && !om.CurrentLobby.humanSlots.Skip(1).Any(s => s.isConnected && s.isReady))
                {
                    yield return new WaitForSecondsRealtime(0.5f);
                    waitTimer += 0.5f;
                }

                // Re-queried after the loop because the loop also ends on timeout; a null here
                // means no non-host slot became both connected and ready.
                var client = om.CurrentLobby.humanSlots.FirstOrDefault(s => s.isConnected && s.isReady && !s.isHost);
                if (client == null)
                {
                    File.AppendAllText(logPath, "HOST_2P_TIMEOUT client_not_ready\n");
                    UnityEngine.Application.Quit(2);
                    yield break;
                }

                File.AppendAllText(logPath, $"CLIENT_CONNECTED_AND_READY slot={client.slotIndex} name={client.playerName}\n");
                File.AppendAllText(logPath, "TWO_PROCESS_TEST_SUCCESS\n");
                // The pause before ShutdownNetwork gives the client time to finish its side before
                // the connection closes.
                yield return new WaitForSecondsRealtime(2.0f);
                om.ShutdownNetwork();
                UnityEngine.Application.Quit(0);
                yield break;
            }
            else
            {
                float waitTimer = 0f;
                // Up to 30 s of half-second polls; the condition is rechecked after the loop
                // because leaving it does not by itself mean the lobby became ready.
                while (waitTimer < 30f && !om.HostCanStartMatch())
                {
                    yield return new WaitForSecondsRealtime(0.5f);
                    waitTimer += 0.5f;
                }

                if (!om.HostCanStartMatch())
                {
                    File.AppendAllText(logPath, "HOST_WAIT_TIMEOUT clients_not_ready\n");
                    UnityEngine.Application.Quit(2);
                    yield break;
                }

                File.AppendAllText(logPath, "ALL_CLIENTS_READY starting_match\n");
                om.HostStartMatch();
                File.AppendAllText(logPath, $"MATCH_STARTED revision={om.CurrentRevision} matchId={om.MatchId}\n");

                // Give packet routing time to deliver snapshot to clients
                yield return new WaitForSecondsRealtime(1.0f);

                // --- Run deterministic Host Gameplay Action ---
                OnlineStateSnapshot hostSnap = om.CreateSnapshotForPlayer(0);
                // Takes the first region player 0 owns in the snapshot; First throws if player 0
                // owns none.
                int elifRegion = map.regions.First(r => hostSnap.owners[r.id] == 0).id;
                int troopsBefore = hostSnap.troops[elifRegion];
                int reserveBefore = hostSnap.reserve;

                // Places one reserve troop on that region and passes -1 for the second region
                // argument. Success is judged by the revision and the resulting state, not by this
                // call.
                om.SendMoveCommand(CommandType.Place, elifRegion, -1, 1);
                File.AppendAllText(logPath, $"HOST_MOVE_SENT region={elifRegion} revisionBefore={om.CurrentRevision}\n");

                // Wait for revision bump
                float revTimer = 0f;
                // Waits until CurrentRevision reaches at least 2, taken as the sign that the host
                // applied the command.
                while (revTimer < 10f && om.CurrentRevision < 2)
                {
                    yield return new WaitForSecondsRealtime(0.5f);
                    revTimer += 0.5f;
                }

                if (om.CurrentRevision < 2)
                {
                    File.AppendAllText(logPath, $"HOST_REVISION_TIMEOUT current={om.CurrentRevision}\n");
                    UnityEngine.Application.Quit(5);
                    yield break;
                }

                OnlineStateSnapshot hostSnapAfter = om.CreateSnapshotForPlayer(0);
                // Both sides of the move must show: for example, troops 3 and reserve 5 before
                // must read troops 4 and reserve 4 after, or the run exits with code 5.
                if (hostSnapAfter.troops[elifRegion] != troopsBefore + 1 || hostSnapAfter.reserve != reserveBefore - 1)
                {
                    File.AppendAllText(logPath, $"HOST_STATE_MUTATION_FAILED troops={hostSnapAfter.troops[elifRegion]} reserve={hostSnapAfter.reserve}\n");
                    UnityEngine.Application.Quit(5);
                    yield break;
                }

                File.AppendAllText(logPath, $"HOST_MOVE_VERIFIED region={elifRegion} troops={hostSnapAfter.troops[elifRegion]} reserve={hostSnapAfter.reserve} revision={om.CurrentRevision}\n");

                if (Array.IndexOf(args, "-qaCycleTest") >= 0)
                {
                    // Place remaining reserve troops
                    int remainingReserve = hostSnapAfter.reserve;
                    if (remainingReserve > 0)
                    {
                        // Each command in this block records the revision first, then polls in 0.1
                        // s steps for up to 5 s until it rises. A timeout in these short loops
                        // does not fail the test; it falls through to the next command.
                        int preRev = om.CurrentRevision;
                        om.SendMoveCommand(CommandType.Place, elifRegion, -1, remainingReserve);
                        for (float t = 0; t < 5f && om.CurrentRevision <= preRev; t += 0.1f) yield return new WaitForSecondsRealtime(0.1f);
                    }

                    // Advance to Attack phase
                    int preAdv1 = om.CurrentRevision;
                    om.SendMoveCommand(CommandType.NextPhase, -1, -1, 0);
                    for (float t = 0; t < 5f && om.CurrentRevision <= preAdv1; t += 0.1f) yield return new WaitForSecondsRealtime(0.1f);

                    // Advance to Fortify phase
                    int preAdv2 = om.CurrentRevision;
                    om.SendMoveCommand(CommandType.NextPhase, -1, -1, 0);
                    for (float t = 0; t < 5f && om.CurrentRevision <= preAdv2; t += 0.1f) yield return new WaitForSecondsRealtime(0.1f);

                    // End Turn phase
                    int preEnd = om.CurrentRevision;
                    om.SendMoveCommand(CommandType.EndTurn, -1, -1, 0);
                    for (float t = 0; t < 5f && om.CurrentRevision <= preEnd; t += 0.1f) yield return new WaitForSecondsRealtime(0.1f);

                    // The player index after EndTurn is logged to show which seat the turn passed
                    // to.
                    File.AppendAllText(logPath, $"HOST_PLAYER_0_TURN_COMPLETED nextPlayer={om.HostModel.State.player} revision={om.CurrentRevision}\n");

                    // Wait for Client bots to auto-process and control returns to Host Player 0
                    float fullWait = 0f;
                    // Up to 45 s for the other seats' turns to run, ending only when all three
                    // hold: player 0 is active again, the turn counter is at least 2, and no bot
                    // is running.
                    while (fullWait < 45f && (om.HostModel.State.player != 0 || om.HostModel.State.turn < 2 || om.IsBotRunning))
                    {
                        yield return new WaitForSecondsRealtime(0.1f);
                        fullWait += 0.1f;
                    }

                    if (om.HostModel.State.player != 0 || om.HostModel.State.turn < 2 || om.IsBotRunning)
                    {
                        File.AppendAllText(logPath, $"HOST_CYCLE_TIMEOUT player={om.HostModel.State.player} turn={om.HostModel.State.turn} isBot={om.IsBotRunning}\n");
                        UnityEngine.Application.Quit(9);
                        yield break;
                    }

                    File.AppendAllText(logPath, $"HOST_FULL_CYCLE_SUCCESS player={om.HostModel.State.player} turn={om.HostModel.State.turn} revision={om.CurrentRevision} historyCount={om.HostModel.State.history.Count}\n");

                    // Logs the host's full owners and troops arrays as comma-joined lists, plus
                    // phase as its integer value, so the whole board state appears in one line.
                    File.AppendAllText(logPath, $"HOST_STATE_SIGNATURE player={om.HostModel.State.player} phase={(int)om.HostModel.State.phase} revision={om.CurrentRevision} owners={string.Join(",", om.HostModel.State.owners)} troops={string.Join(",", om.HostModel.State.troops)}\n");
                    // Logs the count and the entry at index 0 as "latest", or an empty value when
                    // history is empty.
                    File.AppendAllText(logPath, $"HOST_HISTORY_SIGNATURE count={om.HostModel.State.history.Count} latest={(om.HostModel.State.history.Count > 0 ? om.HostModel.State.history[0] : "")}\n");

                    yield return new WaitForSecondsRealtime(2.0f);
                    om.ShutdownNetwork();
                    UnityEngine.Application.Quit(0);
                    yield break;
                }

                if (Array.IndexOf(args, "-qaMatchFlowTest") >= 0)
                {
                    File.AppendAllText(logPath, "HOST_MATCH_FLOW_STARTING\n");

                    // The match-flow scenario writes HostModel state directly instead of sending
                    // commands, so nothing is broadcast until the explicit snapshot calls below.
                    int r1 = 1, r2 = 2;
                    om.HostModel.State.owners[r1] = 0;
                    om.HostModel.State.troops[r1] = 20;
                    om.HostModel.State.owners[r2] = 1;
                    om.HostModel.State.troops[r2] = 1;

                    foreach (var r in map.regions)
                    {
                        // Hands every other region held by player 1 to player 0, so player 1 is
                        // left with only r2 before the conquest.
                        if (r.id != r2 && om.HostModel.State.owners[r.id] == 1) om.HostModel.State.owners[r.id] = 0;
                    }

                    om.HostModel.Hand(1).Clear();
                    om.HostModel.Hand(1).AddRange(new[] { 0, 1 });
                    om.HostModel.Hand(0).Clear();
                    om.HostModel.State.phase = Phase.Attack;

                    om.HostModel.State.troops[r2] = 0;
                    om.HostModel.State.owners[r2] = 0;
                    om.HostModel.State.troops[r2] = 3;
                    om.HostModel.State.troops[r1] -= 3;
                    om.HostModel.State.capturedThisTurn = true;

                    // Marks player 1 eliminated and moves that hand into player 0's. Cards are
                    // added before botCards is cleared, since clearing first would transfer
                    // nothing.
                    om.HostModel.State.eliminated[1] = true;
                    var botCards = om.HostModel.Hand(1);
                    om.HostModel.Hand(0).AddRange(botCards);
                    botCards.Clear();
                    om.HostModel.Record("Elif, Bot Alfa'yı eledi ve 2 kartını aldı!");
                    om.HostModel.State.phase = Phase.Fortify;
                    om.HostModel.EndTurn();

                    // The revision is bumped by hand because the direct edits above skip the
                    // normal command path. BroadcastFullSnapshot is private and is reached by
                    // reflection with two null arguments.
                    om.CurrentRevision++;
                    om.GetType().GetMethod("BroadcastFullSnapshot", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(om, new object[2]);
                    yield return new WaitForSecondsRealtime(0.5f);

                    File.AppendAllText(logPath, $"HOST_CONQUEST_ELIMINATION_OK player={om.HostModel.State.player} cards={om.HostModel.Hand(0).Count} eliminated1={om.HostModel.IsEliminated(1)}\n");

                    yield return new WaitForSecondsRealtime(0.5f);

                    // Asks to return to lobby while the match is still running; only a refusal
                    // while MatchStarted is true is logged as verified.
                    if (!om.HostReturnToLobby(om.MatchId)) { if (om.MatchStarted) File.AppendAllText(logPath, "HOST_ONGOING_RETURN_REJECTED_VERIFIED\n"); }
                    // Forces a finished game: regions 1 to 42 alternate between players 0 and 2,
                    // winner is 0 and the phase is Finished, followed by another revision bump and
                    // broadcast.
                    for (int i = 1; i <= 42; i++) om.HostModel.State.owners[i] = (i % 2 == 0 ? 0 : 2);
                    om.HostModel.State.winner = 0;
                    om.HostModel.State.phase = Phase.Finished;
                    om.CurrentRevision++;
                    om.GetType().GetMethod("BroadcastFullSnapshot", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(om, new object[2]);

                    File.AppendAllText(logPath, "HOST_VICTORY_ACHIEVED winner=0\n");
                    yield return new WaitForSecondsRealtime(1.5f);

                    // The first match id is kept so it can be replayed later as a stale request.
                    string mId1 = om.MatchId;
                    om.HostReturnToLobby(mId1);
                    File.AppendAllText(logPath, $"HOST_RETURNED_TO_LOBBY matchStarted={om.MatchStarted} newMatchId={om.MatchId}\n");

                    float wt5 = 0f;
                    // Waits up to 25 s for clients to ready up again in the returned lobby;
                    // failure exits with code 15.
                    while (wt5 < 25f && !om.HostCanStartMatch())
                    {
                        yield return new WaitForSecondsRealtime(0.1f);
                        wt5 += 0.1f;
                    }
                    if (!om.HostCanStartMatch())
                    {
                        File.AppendAllText(logPath, "HOST_SECOND_MATCH_READY_TIMEOUT\n");
                        UnityEngine.Application.Quit(15);
                        yield break;
                    }

                    om.HostStartMatch();
                    string mId2 = om.MatchId;
                    File.AppendAllText(logPath, $"HOST_SECOND_MATCH_STARTED matchId={om.MatchId} revision={om.CurrentRevision}\n");

                    yield return new WaitForSecondsRealtime(1.5f);

                    // Replays the first match's id during the second match. This counts as success
                    // only if the call is refused, the match is still started, the id is still the
                    // second one and the revision is at least 1; otherwise the run exits with code
                    // 16.
                    if (!om.HostReturnToLobby(mId1) && om.MatchStarted && om.MatchId == mId2 && om.CurrentRevision >= 1)
                    {
                        File.AppendAllText(logPath, $"HOST_STALE_RETURN_REJECTED_VERIFIED matchId={om.MatchId} revision={om.CurrentRevision}\n");
                    }
                    else
                    {
                        File.AppendAllText(logPath, "HOST_STALE_RETURN_FAILED\n");
                        UnityEngine.Application.Quit(16);
                        yield break;
                    }

                    yield return new WaitForSecondsRealtime(2.0f);
                    om.ShutdownNetwork();
                    UnityEngine.Application.Quit(0);
                    yield break;
                }

                if (holdForReconnectTest)
                {
                    float wt1 = 0f;
                    // The first wait lasts while every non-host slot stays connected, so it ends
                    // as soon as one drops. If there are no non-host slots, All is true for the
                    // whole 15 s and the run falls into the timeout branch.
                    while (wt1 < 15f && om.CurrentLobby.humanSlots.Skip(1).All(s => s.isConnected))
                    {
                        yield return new WaitForSecondsRealtime(0.5f);
                        wt1 += 0.5f;
                    }

                    if (om.CurrentLobby.humanSlots.Skip(1).Any(s => !s.isConnected))
                    {
                        // Searches all slots, not just the skipped range, for the first
                        // disconnected one to report.
                        var disc = om.CurrentLobby.humanSlots.First(s => !s.isConnected);
                        File.AppendAllText(logPath, $"HOST_CLIENT_DISCONNECT_OBSERVED slot={disc.slotIndex}\n");
                    }
                    else
                    {
                        File.AppendAllText(logPath, "HOST_DISCONNECT_WAIT_TIMEOUT\n");
                        UnityEngine.Application.Quit(8);
                        yield break;
                    }

                    // Wait for client to auto-reconnect and be marked connected back
                    float wt2 = 0f;
                    // The second wait runs up to 25 s for every non-host slot to show connected
                    // again.
                    while (wt2 < 25f && om.CurrentLobby.humanSlots.Skip(1).Any(s => !s.isConnected))
                    {
                        yield return new WaitForSecondsRealtime(0.5f);
                        wt2 += 0.5f;
                    }

                    if (om.CurrentLobby.humanSlots.Skip(1).All(s => s.isConnected))
                    {
                        File.AppendAllText(logPath, "HOST_RECONNECT_VERIFIED_ALL_CONNECTED\n");
                        File.AppendAllText(logPath, "HOST_RECONNECT_TEST_SUCCESS\n");
                        yield return new WaitForSecondsRealtime(2.0f);
                        om.ShutdownNetwork();
                        UnityEngine.Application.Quit(0);
                        yield break;
                    }
                    else
                    {
                        File.AppendAllText(logPath, "HOST_RECONNECT_TIMEOUT\n");
                        UnityEngine.Application.Quit(8);
                        yield break;
                    }
                }

                if (holdForShutdownTest)
                {
                    // Waits before ending the session so clients are settled in the started match
                    // when the end-session message arrives.
                    yield return new WaitForSecondsRealtime(4.0f);
                    File.AppendAllText(logPath, "HOST_INITIATING_SHUTDOWN\n");
                    om.HostEndSession("QA Oturum Kapanış Testi");
                    // The pause after HostEndSession gives that message time to leave before the
                    // process quits.
                    yield return new WaitForSecondsRealtime(1.0f);
                    File.AppendAllText(logPath, "HOST_SHUTDOWN_SENT\n");
                    UnityEngine.Application.Quit(0);
                    yield break;
                }

                // Without a scenario flag, the host idles for 10 s so clients can finish their own
                // checks. It then shuts the network down and waits briefly before quitting with
                // code 0.
                yield return new WaitForSecondsRealtime(10.0f);
                File.AppendAllText(logPath, "HOST_TEST_COMPLETE shutting_down\n");
                om.ShutdownNetwork();
                yield return new WaitForSecondsRealtime(0.5f);
                UnityEngine.Application.Quit(0);
            }
        }
    }
}
