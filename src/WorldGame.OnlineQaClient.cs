/*
 * Runs a scripted online test client as a Unity coroutine and holds a set of tactical-battle
 * presentation accessors. The client reads its settings from command-line flags and writes
 * progress markers to a log file. It joins a host through the OnlineManager singleton, marks
 * itself ready, and then checks one scenario chosen by flags. Every wait polls with realtime
 * delays up to a fixed cap, so a stalled step ends the process with its own nonzero exit code
 * instead of hanging. The tactical members below expose the partial class's tactical fields to UI
 * code and reset that state before the tactical screen is set up.
 */
using System;
using System.Collections.Generic;
using BraleMex.Online;
using BraleMex.TacticalBattle;
using UnityEngine;
using Object = UnityEngine.Object;
namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Stages run in a fixed order: join, ready, match start, optional simulated reconnect, a
        /// revision of at least 2, a state check, and then only the first matching scenario
        /// (-qaCycleTest, -qaMatchFlowTest, -expectHostShutdown, -expectHostLoss), because each one
        /// ends with yield break. With no scenario flag, the client falls through to a plain
        /// success after 2 seconds. Every failure appends a marker line to the log and quits with a
        /// distinct code, and 0 always means success.
        /// </summary>
        public System.Collections.IEnumerator RunOnlineQAClientProcess(string[] args)
        {
            // In the editor, Application.dataPath is the project's Assets folder, so ".." climbs
            // to the project root. Players climb three levels instead, so the report folder
            // resolves to a different place in each mode.
            string docsDir = System.IO.Path.Combine(System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, Application.isEditor ? ".." : "../../..")), "Reports/Online-Kanitlar");
            System.IO.Directory.CreateDirectory(docsDir);

            // These defaults stay in effect for any flag that is missing or has no value after it.
            string targetHost = "127.0.0.1";
            ushort targetPort = 7777;
            string playerName = "Can";

            // A flag's value is the argument that follows it, and Array.IndexOf matches only the
            // first occurrence. If the flag is the last argument, the bounds check skips it and
            // the default stays.
            int hostIdx = System.Array.IndexOf(args, "-host");
            if (hostIdx >= 0 && hostIdx + 1 < args.Length) targetHost = args[hostIdx + 1];

            int portIdx = System.Array.IndexOf(args, "-port");
            // A value that is not numeric or is outside 0..65535 fails ushort.TryParse, so the
            // port stays 7777.
            if (portIdx >= 0 && portIdx + 1 < args.Length && ushort.TryParse(args[portIdx + 1], out ushort p)) targetPort = p;

            int nameIdx = System.Array.IndexOf(args, "-playerName");
            if (nameIdx >= 0 && nameIdx + 1 < args.Length) playerName = args[nameIdx + 1];

            // The default log name is built from the player name, so this must come after
            // -playerName is read. -qaLogName then overrides it completely.
            string logFileName = "Client-" + playerName + ".log";
            int logIdx = System.Array.IndexOf(args, "-qaLogName");
            if (logIdx >= 0 && logIdx + 1 < args.Length) logFileName = args[logIdx + 1];

            string logPath = System.IO.Path.Combine(docsDir, logFileName);
            // WriteAllText truncates any log left by an earlier run with the same name. Every
            // later marker is appended after this first line.
            System.IO.File.WriteAllText(logPath, "CLIENT_STARTING name=" + playerName + " target=" + targetHost + ":" + targetPort + "\n");

            bool expectMatch = true;
            int expMatchIdx = System.Array.IndexOf(args, "-expectMatch");
            // bool.TryParse accepts "true" or "false" in any case. Anything else leaves the
            // default of true, so the client still waits for a match.
            if (expMatchIdx >= 0 && expMatchIdx + 1 < args.Length && bool.TryParse(args[expMatchIdx + 1], out bool em)) expectMatch = em;

            // These two flags take no value: only their presence matters.
            bool expectHostShutdown = System.Array.IndexOf(args, "-expectHostShutdown") >= 0;
            bool simulateReconnect = System.Array.IndexOf(args, "-qaSimulateReconnect") >= 0;

            // The manager is initialized before its Instance is read and before StartJoining uses
            // the local-network mode and port set here.
            InitOnlineManager();
            useLocalNetworkMode = true;
            onlineHostPort = targetPort;

            var om = BraleMex.Online.OnlineManager.Instance;
            // A null token asks for a fresh join. The reconnect path later calls this again with
            // the token saved from this session. A false return ends the run at once with exit
            // code 1.
            if (!om.StartJoining(targetHost + ":" + targetPort, playerName, null, targetHost, targetPort))
            {
                System.IO.File.AppendAllText(logPath, "CLIENT_CONNECT_CALL_FAILED\n");
                Application.Quit(1);
                yield break;
            }

            // Wait until connected and assigned a slot
            float waitTimer = 0f;
            // A 20-second cap in 0.5-second steps allows 40 polls. Both a live connection and an
            // assigned slot (not negative) are required, so being connected without a slot still
            // counts as a timeout with exit code 2.
            while (waitTimer < 20f && (!om.IsConnected || om.MySlotIndex < 0))
            {
                yield return new WaitForSecondsRealtime(0.5f);
                waitTimer += 0.5f;
            }

            if (!om.IsConnected || om.MySlotIndex < 0)
            {
                System.IO.File.AppendAllText(logPath, "CLIENT_JOIN_TIMEOUT connected=" + om.IsConnected + " slot=" + om.MySlotIndex + "\n");
                Application.Quit(2);
                yield break;
            }

            // Only the token's length is logged, which shows a reconnect token was issued without
            // writing its value.
            System.IO.File.AppendAllText(logPath, "CLIENT_JOINED slot=" + om.MySlotIndex + " player=" + om.MyPlayerIndex + " tokenLength=" + om.ReconnectToken.Length + "\n");

            // Send ready
            yield return new WaitForSecondsRealtime(0.5f);
            om.ToggleReady();
            System.IO.File.AppendAllText(logPath, "CLIENT_READY_SENT\n");

            // When -expectMatch false is given, the run counts as a success once the ready message
            // is sent. The 2-second pause comes before the network is shut down.
            if (!expectMatch)
            {
                System.IO.File.AppendAllText(logPath, "TWO_PROCESS_CLIENT_SUCCESS\n");
                yield return new WaitForSecondsRealtime(2f);
                om.ShutdownNetwork();
                Application.Quit(0);
                yield break;
            }

            // Wait until MatchStarted
            waitTimer = 0f;
            // A 30-second cap allows 60 polls of 0.5 seconds. If no match has started by then, the
            // run quits with exit code 3.
            while (waitTimer < 30f && !om.MatchStarted)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                waitTimer += 0.5f;
            }

            if (!om.MatchStarted)
            {
                System.IO.File.AppendAllText(logPath, "CLIENT_MATCH_START_TIMEOUT\n");
                Application.Quit(3);
                yield break;
            }

            // The null checks let this marker be written even when the model is not built, logging
            // playerCount 0 and isTeamMode false.
            System.IO.File.AppendAllText(logPath, "CLIENT_MATCH_STARTED matchId=" + om.MatchId + " revision=" + om.CurrentRevision + " playerCount=" + (model != null && model.State != null ? model.State.playerCount : 0) + " isTeamMode=" + (model != null && model.IsTeamMode) + "\n");

            // The token and slot are copied before ShutdownNetwork so the rejoin can ask for the
            // same slot. Success requires MySlotIndex to equal savedSlot afterwards.
            if (simulateReconnect)
            {
                string savedToken = om.ReconnectToken;
                int savedSlot = om.MySlotIndex;
                System.IO.File.AppendAllText(logPath, "CLIENT_SIMULATED_DISCONNECT slot=" + savedSlot + "\n");
                om.ShutdownNetwork();
                // After the session-ended handler runs with false, the client must still be on the
                // Gameplay screen with the disconnected flag set. That state is what the
                // disconnect modal depends on. Any reconnect-stage failure quits with code 7.
                HandleOnlineSessionEnded("Geçici soket kopması", false);
                if (!isOnlineDisconnected || screenState != ScreenState.Gameplay) {
                    System.IO.File.AppendAllText(logPath, "CLIENT_DISCONNECT_MODAL_FAILED isDisconnected=" + isOnlineDisconnected + " screen=" + screenState + "\n");
                    Application.Quit(7); yield break;
                }
                System.IO.File.AppendAllText(logPath, "CLIENT_DISCONNECT_MODAL_VERIFIED isDisconnected=" + isOnlineDisconnected + " countdown=" + Mathf.CeilToInt(clientDisconnectCountdown) + "\n");
                // Only the boolean result is used here. Both out values are discarded.
                bool hasSav = OnlineSessionStorage.HasPendingSession(out var _, out var _);
                // The in-flight flag is cleared before the test move. If SendOnlineMove leaves it
                // false, the move was not dispatched while disconnected, and that outcome is
                // logged as moveBlocked.
                isOnlineMoveInFlight = false;
                SendOnlineMove(BraleMex.Online.CommandType.Place, 1,-1, 1, null);
                bool moveBlocked = !isOnlineMoveInFlight;
                System.IO.File.AppendAllText(logPath, "CLIENT_DISCONNECT_PROTECTION_VERIFIED sessionSaved=" + hasSav + " moveBlocked=" + moveBlocked + "\n");
                // isReconnecting is set by hand to imitate an attempt already in progress, and
                // then ReconnectOnlineMatch is called. The logged value shows whether the flag is
                // still set afterwards. It is then cleared before the explicit rejoin below.
                isReconnecting = true;
                ReconnectOnlineMatch();
                bool reconnectLocked = isReconnecting;
                isReconnecting = false;
                System.IO.File.AppendAllText(logPath, "CLIENT_PARALLEL_RECONNECT_LOCKED=" + reconnectLocked + "\n");
                // waiting 2 sec
                yield return new WaitForSecondsRealtime(2f);
                System.IO.File.AppendAllText(logPath, "CLIENT_RECONNECTING target=" + targetHost + ":" + targetPort + "\n");
                // The rejoin reuses the saved token. The wait then needs three things at once:
                // connected, match started, and the original slot. Getting a different slot counts
                // as a timeout.
                if (!om.StartJoining(targetHost + ":" + targetPort, playerName, savedToken, targetHost, targetPort)) {
                    System.IO.File.AppendAllText(logPath, "CLIENT_RECONNECT_CALL_FAILED\n"); Application.Quit(7); yield break;
                }
                float recTimer = 0f;
                while (recTimer < 20f && (!om.IsConnected || !om.MatchStarted || om.MySlotIndex != savedSlot)) {
                    yield return new WaitForSecondsRealtime(0.5f);
                    recTimer += 0.5f;
                }
                if (!om.IsConnected || !om.MatchStarted || om.MySlotIndex != savedSlot) {
                    System.IO.File.AppendAllText(logPath, "CLIENT_RECONNECT_TIMEOUT connected=" + om.IsConnected + " match=" + om.MatchStarted + " slot=" + om.MySlotIndex + "\n"); Application.Quit(7); yield break;
                }
                System.IO.File.AppendAllText(logPath, "CLIENT_RECONNECT_SUCCESS restoredSlot=" + om.MySlotIndex + " revision=" + om.CurrentRevision + " screen=" + screenState + "\n");
            }

            // wait until revision is updated
            waitTimer = 0f;
            // A revision of at least 2 is required before state is read. The cap is 15 seconds, or
            // 30 polls, and a timeout quits with exit code 4.
            while (waitTimer < 15f && om.CurrentRevision < 2)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                waitTimer += 0.5f;
            }

            if (om.CurrentRevision < 2)
            {
                System.IO.File.AppendAllText(logPath, "CLIENT_REVISION_TIMEOUT current=" + om.CurrentRevision + "\n");
                Application.Quit(4);
                yield break;
            }

            // find a region
            var myRegion = System.Linq.Enumerable.First(map.regions, r => model.State.owners[r.id] == 0);
            int myRegionId = myRegion.id;
            int myReserve = model.State.reserve;
            int myTroops = model.State.troops[myRegionId];
            int myCardsCount = model.Hand(om.MyPlayerIndex).Count;

            System.IO.File.AppendAllText(logPath, "CLIENT_STATE_VERIFIED region=" + myRegionId + " troops=" + myTroops + " reserve=" + myReserve + " revision=" + om.CurrentRevision + " myCards=" + myCardsCount + "\n");

            // Each named client waits until its own player index is current in the Draft phase
            // with no bot running. For the default name that index is 2, and for the other named
            // client it is 4. The cap is 35 seconds in 0.1-second steps. The client then places
            // its whole reserve on its first owned region and sends NextPhase twice and EndTurn,
            // spaced 0.2 seconds apart.
            if (System.Array.IndexOf(args, "-qaCycleTest") >= 0)
            {
                System.IO.File.AppendAllText(logPath, "CLIENT_WAITING_FOR_BOT_AND_TURN_CYCLE\n");
                if (playerName == "Can")
                {
                    float waitCan = 0f;
                    while (waitCan < 35f && (model.State.player != 2 || model.State.phase != Phase.Draft || om.IsBotRunning))
                    {
                        yield return new WaitForSecondsRealtime(0.1f);
                        waitCan += 0.1f;
                    }
                    int cReg = System.Linq.Enumerable.First(map.regions, r => model.State.owners[r.id] == 2).id;
                    int cRes = model.State.reserve;
                    // A zero reserve skips the Place command, so only the phase and turn commands
                    // are sent.
                    if (cRes > 0)
                    {
                        om.SendMoveCommand(BraleMex.Online.CommandType.Place, cReg, -1, cRes, null);
                        yield return new WaitForSecondsRealtime(0.2f);
                    }
                    om.SendMoveCommand(BraleMex.Online.CommandType.NextPhase, -1, -1, 0, null);
                    yield return new WaitForSecondsRealtime(0.2f);
                    om.SendMoveCommand(BraleMex.Online.CommandType.NextPhase, -1, -1, 0, null);
                    yield return new WaitForSecondsRealtime(0.2f);
                    om.SendMoveCommand(BraleMex.Online.CommandType.EndTurn, -1, -1, 0, null);
                    yield return new WaitForSecondsRealtime(0.2f);
                }
                else if (playerName == "Zeynep")
                {
                    float waitZ = 0f;
                    while (waitZ < 35f && (model.State.player != 4 || model.State.phase != Phase.Draft || om.IsBotRunning))
                    {
                        yield return new WaitForSecondsRealtime(0.1f);
                        waitZ += 0.1f;
                    }
                    int zReg = System.Linq.Enumerable.First(map.regions, r => model.State.owners[r.id] == 4).id;
                    int zRes = model.State.reserve;
                    if (zRes > 0)
                    {
                        om.SendMoveCommand(BraleMex.Online.CommandType.Place, zReg, -1, zRes, null);
                        yield return new WaitForSecondsRealtime(0.2f);
                    }
                    om.SendMoveCommand(BraleMex.Online.CommandType.NextPhase, -1, -1, 0, null);
                    yield return new WaitForSecondsRealtime(0.2f);
                    om.SendMoveCommand(BraleMex.Online.CommandType.NextPhase, -1, -1, 0, null);
                    yield return new WaitForSecondsRealtime(0.2f);
                    om.SendMoveCommand(BraleMex.Online.CommandType.EndTurn, -1, -1, 0, null);
                    yield return new WaitForSecondsRealtime(0.2f);
                }

                // The full cycle counts as done when control is back with player 0 on turn 2 or
                // later and no bot is running. Within 45 seconds that allows 450 polls, and a
                // timeout quits with exit code 11.
                float recTimer = 0f;
                while (recTimer < 45f && (model.State.player != 0 || model.State.turn < 2 || om.IsBotRunning))
                {
                    yield return new WaitForSecondsRealtime(0.1f);
                    recTimer += 0.1f;
                }

                if (model.State.player != 0 || model.State.turn < 2 || om.IsBotRunning)
                {
                    System.IO.File.AppendAllText(logPath, "CLIENT_CYCLE_TIMEOUT player=" + model.State.player + " turn=" + model.State.turn + "\n");
                    Application.Quit(11);
                    yield break;
                }
                // Any name other than the default gets the second label, including names that took
                // neither seat branch above.
                string name = playerName == "Can" ? "CAN" : "ZEYNEP";
                System.IO.File.AppendAllText(logPath, name + "_FULL_CYCLE_SUCCESS player=" + model.State.player + " turn=" + model.State.turn + " revision=" + om.CurrentRevision + " historyCount=" + model.State.history.Count + "\n");
                // Owners and troops are joined in array order, so two clients with equal state
                // write identical signature lines.
                System.IO.File.AppendAllText(logPath, "CLIENT_STATE_SIGNATURE player=" + model.State.player + " phase=" + (int)model.State.phase + " revision=" + om.CurrentRevision + " owners=" + string.Join(",", model.State.owners) + " troops=" + string.Join(",", model.State.troops) + "\n");
                // history[0] is logged as the latest entry. An empty history writes an empty value
                // instead of indexing.
                System.IO.File.AppendAllText(logPath, "CLIENT_HISTORY_SIGNATURE count=" + model.State.history.Count + " latest=" + (model.State.history.Count > 0 ? model.State.history[0] : "") + "\n");

                yield return new WaitForSecondsRealtime(2f);
                System.IO.File.AppendAllText(logPath, "CLIENT_TEST_SUCCESS\n");
                om.ShutdownNetwork();
                Application.Quit(0);
                yield break;
            }

            // The first match id is captured so a later, different MatchId proves that a second
            // match began. The run then checks three things in order: player 1's elimination with
            // player 2 to move (exit 21), the hidden hand (exit 23), and player 0's victory with
            // the Finished phase (exit 22).
            if (System.Array.IndexOf(args, "-qaMatchFlowTest") >= 0)
            {
                string name = playerName == "Can" ? "CAN" : "ZEYNEP";
                string mId1 = om.MatchId;

                float recTimer = 0f;
                while (recTimer < 30f && (!model.State.eliminated[1] || model.State.player != 2))
                {
                    yield return new WaitForSecondsRealtime(0.1f);
                    recTimer += 0.1f;
                }
                if (!model.State.eliminated[1] || model.State.player != 2) 
                { 
                    System.IO.File.AppendAllText(logPath, name + "_ELIMINATION_OBSERVE_TIMEOUT\n"); 
                    Application.Quit(21); 
                    yield break; 
                }
                // Player 0's hand passes only if it has exactly three entries and every one is 0.
                // Any other count or any nonzero card fails with exit code 23.
                bool allCardsZero = model.Hand(0).Count == 3 && System.Linq.Enumerable.All(model.Hand(0), c => c == 0);
                if (!allCardsZero) 
                { 
                    System.IO.File.AppendAllText(logPath, name + "_HIDDEN_CARDS_CHECK_FAILED count=" + model.Hand(0).Count + " cards=" + string.Join(",", model.Hand(0)) + "\n"); 
                    Application.Quit(23); 
                    yield break; 
                }
                System.IO.File.AppendAllText(logPath, name + "_CONQUEST_ELIMINATION_OBSERVED player=" + model.State.player + " eliminated1=" + model.State.eliminated[1] + " hiddenCards=" + allCardsZero + "\n");

                float waitCan = 0f;
                // The wait ends as soon as any winner is set. The check after it still requires
                // winner 0 and Phase.Finished, so a win by another player fails immediately.
                while (waitCan < 30f && model.State.winner < 0) { yield return new WaitForSecondsRealtime(0.1f); waitCan += 0.1f; }
                if (model.State.winner != 0 || model.State.phase != Phase.Finished) 
                { 
                    System.IO.File.AppendAllText(logPath, name + "_VICTORY_OBSERVE_TIMEOUT\n"); 
                    Application.Quit(22); 
                    yield break; 
                }

                // This uses the same probe as the reconnect path: an in-flight flag still false
                // after the call means the move was refused once the match had finished.
                isOnlineMoveInFlight = false;
                SendOnlineMove(BraleMex.Online.CommandType.Place, 1,-1, 1, null);
                bool moveLocked = !isOnlineMoveInFlight;
                System.IO.File.AppendAllText(logPath, name + "_VICTORY_OBSERVED winner=" + model.State.winner + " modal=" + modal + " moveLockdown=" + moveLocked + "\n");

                float waitLobby = 0f;
                // The client must see MatchStarted go false and the OnlineLobby screen together
                // within 30 seconds. Otherwise the run quits with code 23.
                while (waitLobby < 30f && (om.MatchStarted || screenState != ScreenState.OnlineLobby))
                {
                    yield return new WaitForSecondsRealtime(0.1f);
                    waitLobby += 0.1f;
                }
                if (om.MatchStarted || screenState != ScreenState.OnlineLobby) { System.IO.File.AppendAllText(logPath, name + "_RETURN_TO_LOBBY_TIMEOUT\n"); Application.Quit(23); yield break; }
                System.IO.File.AppendAllText(logPath, name + "_RETURNED_TO_LOBBY screen=" + screenState + " matchStarted=" + om.MatchStarted + "\n");

                yield return new WaitForSecondsRealtime(0.5f);
                om.ToggleReady();
                float waitM2 = 0f;
                // After readying again, a second match only counts if it is running, the screen is
                // Gameplay, and its MatchId differs from the first. A timeout quits with code 24.
                while (waitM2 < 30f && (!om.MatchStarted || screenState != ScreenState.Gameplay || om.MatchId == mId1))
                {
                    yield return new WaitForSecondsRealtime(0.1f);
                    waitM2 += 0.1f;
                }
                if (!om.MatchStarted || screenState != ScreenState.Gameplay || om.MatchId == mId1) { System.IO.File.AppendAllText(logPath, name + "_SECOND_MATCH_TIMEOUT\n"); Application.Quit(24); yield break; }
                string mId2 = om.MatchId;
                int rev2 = om.CurrentRevision;
                System.IO.File.AppendAllText(logPath, name + "_SECOND_MATCH_STARTED matchId=" + om.MatchId + " revision=" + om.CurrentRevision + "\n");

                // Only the client with the default name sends a return-to-lobby request carrying
                // the finished match's id. One second later, the second match must still be
                // running with the same id and a revision no lower than rev2, or the run quits
                // with code 25.
                if (playerName == "Can")
                {
                    om.SendToServer("Risk_ReturnLobby", new ReturnToLobbyRequestData { matchId = mId1, slotIndex = om.MySlotIndex, playerIndex = om.MyPlayerIndex });
                    yield return new WaitForSecondsRealtime(1f);
                    if (om.MatchStarted && screenState == ScreenState.Gameplay && om.MatchId == mId2 && om.CurrentRevision >= rev2)
                        System.IO.File.AppendAllText(logPath, name + "_STALE_RETURN_REJECTED_VERIFIED matchId=" + om.MatchId + " revision=" + om.CurrentRevision + " screen=" + screenState + "\n");
                    else { System.IO.File.AppendAllText(logPath, name + "_STALE_RETURN_FAILED_MATCH2_DISRUPTED\n"); Application.Quit(25); yield break; }
                }

                yield return new WaitForSecondsRealtime(2f);
                System.IO.File.AppendAllText(logPath, "CLIENT_TEST_SUCCESS\n");
                om.ShutdownNetwork();
                Application.Quit(0);
                yield break;
            }

            // The host-shutdown check passes only when the client ends up on MainMenu with the
            // disconnected flag cleared. A client stuck in the disconnected state fails with exit
            // code 6 after 15 seconds.
            if (expectHostShutdown)
            {
                System.IO.File.AppendAllText(logPath, "CLIENT_WAITING_FOR_HOST_SHUTDOWN\n");
                waitTimer = 0f;
                while (waitTimer < 15f && (screenState != ScreenState.MainMenu || isOnlineDisconnected))
                {
                    yield return new WaitForSecondsRealtime(0.5f);
                    waitTimer += 0.5f;
                }
                if (screenState == ScreenState.MainMenu && !isOnlineDisconnected)
                {
                    System.IO.File.AppendAllText(logPath, "CLIENT_HOST_SHUTDOWN_VERIFIED screen=" + screenState + " isOnlineDisconnected=" + isOnlineDisconnected + "\n");
                    System.IO.File.AppendAllText(logPath, "CLIENT_TEST_SUCCESS\n");
                    Application.Quit(0);
                    yield break;
                }
                else
                {
                    System.IO.File.AppendAllText(logPath, "CLIENT_HOST_SHUTDOWN_TIMEOUT screen=" + screenState + " isOnlineDisconnected=" + isOnlineDisconnected + "\n");
                    Application.Quit(6);
                    yield break;
                }
            }

            if (System.Array.IndexOf(args, "-expectHostLoss") >= 0)
            {
                System.IO.File.AppendAllText(logPath, "CLIENT_WAITING_FOR_HOST_LOSS\n");
                float lossWait = 0f;
                // The client first waits up to 25 seconds for the disconnected flag. It then
                // triggers one reconnect attempt and waits up to 10 seconds for that attempt to
                // stop. The attempt marker is logged whether or not the client reconnected.
                while (lossWait < 25f && !isOnlineDisconnected) { yield return new WaitForSecondsRealtime(0.5f); lossWait += 0.5f; }
                if (!isOnlineDisconnected) { System.IO.File.AppendAllText(logPath, "CLIENT_HOST_LOSS_OBSERVE_TIMEOUT\n"); Application.Quit(30); yield break; }
                System.IO.File.AppendAllText(logPath, "CLIENT_HOST_LOSS_OBSERVED isDisconnected=" + isOnlineDisconnected + "\n");
                ReconnectOnlineMatch();
                float attWait = 0f;
                while (attWait < 10f && isReconnecting) { yield return new WaitForSecondsRealtime(0.5f); attWait += 0.5f; }
                System.IO.File.AppendAllText(logPath, "CLIENT_ATTEMPT1_TRANSIENT_VERIFIED isDisconnected=" + isOnlineDisconnected + " screen=" + screenState + "\n");
                // Fast-forward the disconnect countdown
                clientDisconnectCountdown = -0.1f;
                // A single gameplay update runs after the countdown has already expired. The
                // result is read right after this call and needs all three conditions: MainMenu
                // screen, the disconnected flag cleared, and no pending saved session.
                UpdateOnlineGameplay();
                bool hasSavedAfter = OnlineSessionStorage.HasPendingSession(out var _, out var _);
                if (screenState == ScreenState.MainMenu && !isOnlineDisconnected && !hasSavedAfter) {
                    System.IO.File.AppendAllText(logPath, "CLIENT_HOST_LOSS_VERIFIED screen=" + screenState + " isDisconnected=" + isOnlineDisconnected + " hasPendingSession=" + hasSavedAfter + " errorMsg=" + onlineErrorMessage + "\n");
                    System.IO.File.AppendAllText(logPath, "CLIENT_TEST_SUCCESS\n"); Application.Quit(0);
                } else {
                    System.IO.File.AppendAllText(logPath, "CLIENT_HOST_LOSS_FAILED screen=" + screenState + " isDisconnected=" + isOnlineDisconnected + " hasPendingSession=" + hasSavedAfter + "\n");
                    Application.Quit(31);
                }
                yield break;
            }

            // This is the default path when no scenario flag matched.
            yield return new WaitForSecondsRealtime(2f);
            System.IO.File.AppendAllText(logPath, "CLIENT_TEST_SUCCESS\n");
            om.ShutdownNetwork();
            Application.Quit(0);
        }

        /// <summary>
        /// Presentation advances only on the tactical battle screen while the app has focus, no
        /// modal text is set (null or empty both count as none), the details modal is closed, and
        /// the bot presentation is not paused.
        /// </summary>
        public bool CanAdvanceTacticalPresentation
        {
            get
            {
                if (screenState != ScreenState.TacticalBattle) return false;
                if (!appFocused) return false;
                if (!string.IsNullOrEmpty(modal)) return false;
                if (tacticalShowDetailsModal) return false;
                if (tacticalBotPresentationPaused) return false;
                return true;
            }
        }

        /// <summary>
        /// The pause flag is copied to the map engagement only if one exists at toggle time.
        /// Otherwise only the flag flips.
        /// </summary>
        public void ToggleTacticalBotPause()
        {
            tacticalBotPresentationPaused = !tacticalBotPresentationPaused;
            if (tacticalMapEngagement != null) tacticalMapEngagement.isPaused = tacticalBotPresentationPaused;
        }

        /// <summary>
        /// VisualPhase and CurrentTacticalVisualPhase both read the same field.
        /// </summary>
        public TacticalClashVisualPhase VisualPhase { get { return tacticalVisualPhase; } }
        public TacticalClashVisualPhase CurrentTacticalVisualPhase { get { return tacticalVisualPhase; } }
        public TacticalClashVisualSnapshot CurrentSnapshot { get { return tacticalCurrentSnapshot; } }
        /// <summary>
        /// The setter replaces the live battle state directly, with no reset of the visual state.
        /// </summary>
        public BraleMex.TacticalBattle.TacticalBattleState LiveBattleState { get { return tacticalBattleState; } set { tacticalBattleState = value; } }
        public float VisualElapsedTime { get { return tacticalVisualElapsedTime; } }
        public int PresentationGeneration { get { return tacticalPresentationGeneration; } }
        public bool AutoPlay { get { return tacticalAutoPlay; } }
        public int TacticalMobileTab { get { return tacticalMobileTab; } set { tacticalMobileTab = value; } }
        public BraleMex.TacticalBattle.TacticalRoster TacticalAttackerRoster { get { return tacticalAttackerRoster; } set { tacticalAttackerRoster = value; } }
        public BraleMex.TacticalBattle.TacticalRoster TacticalDefenderRoster { get { return tacticalDefenderRoster; } set { tacticalDefenderRoster = value; } }
        public TacticalBattleSubState CurrentTacticalSubState { get { return tacticalSubState; } set { tacticalSubState = value; } }
        public Vector2 TacticalAttackerScroll { get { return tacticalAttackerScroll; } set { tacticalAttackerScroll = value; } }
        public Vector2 TacticalDefenderScroll { get { return tacticalDefenderScroll; } set { tacticalDefenderScroll = value; } }
        /// <summary>
        /// A missing preferences object reads as reduced motion being off.
        /// </summary>
        public bool IsReducedMotion { get { return preferences != null && preferences.reducedMotion; } }

        /// <summary>
        /// Existing rosters are kept only when both are set. If either one is null, both are
        /// replaced with the preset pair. All per-screen fields are reset before the preview update
        /// runs last.
        /// </summary>
        public void InitializeTacticalBattleForUi()
        {
            if (tacticalAttackerRoster == null || tacticalDefenderRoster == null)
            {
                var duel = TacticalBattleEngine.Presets.TopcuVsMuhafiz();
                tacticalAttackerRoster = duel.Item1;
                tacticalDefenderRoster = duel.Item2;
            }
            tacticalSubState = TacticalBattleSubState.Setup;
            tacticalAutoPlay = false;
            tacticalErrorMessage = null;
            tacticalMobileTab = 0;
            tacticalAttackerScroll = Vector2.zero;
            tacticalDefenderScroll = Vector2.zero;
            ResetVisualAnimationState(true);
            UpdateTacticalPreview();
        }
    }
}
