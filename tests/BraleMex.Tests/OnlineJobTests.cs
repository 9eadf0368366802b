/*
 * Drives online rooms through WorldGame's form and lobby methods and the OnlineManager, in some
 * cases against separate player processes started with -qaOnline... switches. A client message is
 * fed to a host handler by turning the payload into JSON, writing that string into a
 * FastBufferWriter and passing a reader over it, the same shape the transport delivers; private
 * handlers and fields are reached by reflection. CreateRoom and StartedRoom build a room in stages
 * (form, lobby, seated joiner, started match) that most cases start from. Child processes write
 * evidence logs under their own directory in host.Profile, which Evidence reads back while the
 * main thread polls with host.RunUntil.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BraleMex.Online;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BraleMex.Tests
{
    /// <summary>
    /// Online rooms as the game runs them: WorldGame's form and lobby over the OnlineManager, on
    /// loopback; a second process is examples/Player with the game's own -qaOnline... runs.
    /// </summary>
    public class OnlineJobTests
    {
        /// <summary>
        /// Writes a private instance field by name; a misspelt name makes GetField return null, so
        /// SetValue throws.
        /// </summary>
        private static void SetField(WorldGame g, string name, object value)
        {
            typeof(WorldGame).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(g, value);
        }

        /// <summary>
        /// Reads the form's private error text, used both as an assertion message and as the
        /// condition polled after a failed join.
        /// </summary>
        private static string ErrorText(WorldGame g)
        {
            return (string)typeof(WorldGame).GetField("onlineErrorMessage", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(g);
        }

        // Feeds a client's message to a host handler in its wire form.
        private static void Deliver(Action<ulong, FastBufferReader> handler, ulong sender, object payload)
        {
            // The buffer starts at 512 bytes and may grow to 65536; WriteValueSafe writes the JSON
            // as a length-prefixed string, so a payload beyond the maximum cannot be written.
            using var writer = new FastBufferWriter(512, Allocator.Temp, 65536);
            writer.WriteValueSafe(JsonUtility.ToJson(payload));
            // The reader is built over what the writer holds, so the handler reads back exactly
            // the string just written.
            using var reader = new FastBufferReader(writer, Allocator.Temp);
            handler(sender, reader);
        }

        // A client message to a host handler that only the transport calls.
        private static void DeliverTo(OnlineManager om, string handler, ulong sender, object payload)
        {
            // The handler must be a private instance method taking (ulong, FastBufferReader); an
            // exception inside it reaches the caller wrapped in a TargetInvocationException.
            MethodInfo m = typeof(OnlineManager).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance);
            Deliver((id, reader) => m.Invoke(om, new object[] { id, reader }), sender, payload);
        }

        // Elif creates a 2v2 room (she plays first) from the form, on LAN at the port given or by code.
        private static OnlineManager CreateRoom(GameHost host, WorldGame g, bool lan, int port = 0, MatchConfig config = null)
        {
            // Port 0 is stored when no port is given, and the default config is a 2v2 in which the
            // creator plays first.
            g.OnlinePlayerName = "Elif";
            g.UseLocalNetworkMode = lan;
            SetField(g, "onlineHostPort", (ushort)port);
            g.setupConfig = config ?? MatchConfig.Create2v2(1, 0, "Elif");
            // The form step only moves to the Setup screen; the room is created by
            // TriggerCreateRoomFlow, after which the host must be connected and the modal closed.
            g.TryTriggerCreateRoomFromForm();
            Assert.Equal(ScreenState.Setup, g.screenState);
            g.TriggerCreateRoomFlow();
            Assert.True(host.RunUntil(() => OnlineManager.Instance != null && OnlineManager.Instance.IsConnected && !g.IsOnlineModalOpen), "no room: " + ErrorText(g));
            Assert.Equal(ScreenState.OnlineLobby, g.screenState);
            return OnlineManager.Instance;
        }

        // The room with Can seated as client 101 (a wire message), ready, and the match started.
        private static OnlineManager StartedRoom(GameHost host, WorldGame g, bool cardMode = false, MatchConfig config = null)
        {
            OnlineManager om = CreateRoom(host, g, true, 0, config);
            // Client id 101 stands for the joiner; until that seat is marked ready the start guard
            // names it as not ready.
            Deliver(om.HostHandleJoinRequest, 101, new JoinRequestData { playerName = "Can" });
            Assert.Equal("Can henüz hazır değil.", om.GetStartMatchGuardReason());
            // The host marks the joiner's slot ready itself, so no ready message from a client is
            // needed before the start.
            om.HostToggleSlotReady(om.CurrentLobby.humanSlots[1].slotIndex);
            om.HostSetCombatCardPrototype(cardMode);
            g.TriggerHostStartMatch();
            Assert.True(om.MatchStarted);
            Assert.Equal(ScreenState.Gameplay, g.screenState);
            return om;
        }

        /// <summary>
        /// Each process gets its own directory under host.Profile, with a profile inside it, and
        /// runs on Task.Run so the test thread stays free to pump host.RunUntil; reading Result
        /// blocks until the process exits.
        /// </summary>
        private static Task<(int code, string output)> Player(GameHost host, string name, params string[] args)
        {
            string dir = Path.Combine(host.Profile, name);
            Directory.CreateDirectory(dir);
            return Task.Run(() => GameHost.RunPlayer(dir, host.Server.Url("surum.json"), 90, new[] { "-batchmode", "-profile", Path.Combine(dir, "profile") }.Concat(args).ToArray()));
        }

        /// <summary>
        /// Gives the empty string while the log does not yet exist, so polling before the child has
        /// written anything does not throw.
        /// </summary>
        private static string Evidence(GameHost host, string name, string log)
        {
            string path = Path.Combine(host.Profile, name, "player", "Reports", "Online-Kanitlar", log);
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        [Fact]
        public void OnlineWorkflowRunPassesAllSeventeenSteps()
        {
            using var host = new GameHost();
            // The whole 17-step run happens in the child process; only its exit code and the
            // summary file it writes are checked here.
            var (code, output) = Player(host, "qa", "-qaOnlineWorkflow").Result;
            Assert.True(code == 0, output);
            Assert.Contains("OVERALL RESULT: PASSED (17/17 Verification Steps)", Evidence(host, "qa", "Online-QA-Sonuc.txt"));
        }

        [Fact]
        public void LanRoomIsJoinedFromAnotherProcessPlayedRejoinedWithTheTokenAndEndedByTheHost()
        {
            using var host = new GameHost();
            WorldGame g = host.Start();
            // A free port is taken first because both this host and the child process have to be
            // given the same number.
            int port = ManifestServer.FreePort();
            OnlineManager om = CreateRoom(host, g, true, port);
            Assert.Equal("Oyuncular bekleniyor (1/2 bağlı).", om.GetStartMatchGuardReason());
            // The child joins as the second human, drops and reconnects once after the start, and
            // expects the host to close the room at the end.
            var can = Player(host, "can", "-qaOnlineClient", "-port", port.ToString(), "-playerName", "Can", "-qaSimulateReconnect", "-expectHostShutdown");

            // Waits, with the limit 40, until the child has joined and readied, printing the guard
            // reason if it never does.
            Assert.True(host.RunUntil(om.HostCanStartMatch, 40), om.GetStartMatchGuardReason());
            g.TriggerHostStartMatch();
            Assert.Equal(ScreenState.Gameplay, g.screenState);
            OnlineLobbySlot canSlot = om.CurrentLobby.humanSlots[1];
            // Can drops: the seat is held for 60 s; it comes back with its token to the same slot.
            Assert.True(host.RunUntil(() => canSlot.hasReservation, 20));
            Assert.Equal("Can", om.ActiveDisconnect.playerName);
            Assert.Equal(60f, om.ActiveDisconnect.timeoutSeconds, 0);
            Assert.True(host.RunUntil(() => canSlot.isConnected, 20));
            Assert.Equal(1, canSlot.slotIndex);
            Assert.False(canSlot.hasReservation);
            Assert.Null(om.ActiveDisconnect);

            // The first region owned by player 0, the host, who moves first.
            int region = g.Model.Map.regions.First(r => g.Model.State.owners[r.id] == 0).id;
            int troops = g.Model.State.troops[region], revision = om.CurrentRevision;
            // A host move is applied at once: the revision and the region's troops each go up by
            // one and nothing stays pending.
            g.SendOnlineMove(CommandType.Place, region, -1, 1);
            Assert.Equal(revision + 1, om.CurrentRevision);
            Assert.Equal(troops + 1, g.Model.State.troops[region]);
            Assert.False(g.HasPendingOnlineMove);
            // Cards 1 and 2 go to the host's hand and card 0 to the joiner's; the joiner's
            // snapshot lists only its own card, [0], and sees the host's hand merely as a count of
            // 2.
            om.HostModel.Hand(0).AddRange(new[] { 1, 2 });
            om.HostModel.Hand(canSlot.playerIndex).Add(0);
            OnlineStateSnapshot forCan = om.CreateSnapshotForPlayer(canSlot.playerIndex);
            Assert.Equal(new[] { 0 }, forCan.myCards);
            Assert.Equal(2, forCan.cardCounts[0]);

            // Leaving before the child has checked the state would end its run early, so the host
            // waits for its CLIENT_STATE_VERIFIED line.
            Assert.True(host.RunUntil(() => Evidence(host, "can", "Client-Can.log").Contains("CLIENT_STATE_VERIFIED"), 20));
            g.TriggerLeaveConfirmation();
            g.ConfirmLeaveRoom();
            Assert.Equal(ScreenState.MainMenu, g.screenState);
            Assert.False(om.IsConnected);
            // The child's exit code and log both show the reconnect to slot 1 and the host
            // shutdown it expected.
            var (code, output) = can.Result;
            string log = Evidence(host, "can", "Client-Can.log");
            Assert.True(code == 0, log + output);
            Assert.Contains("CLIENT_RECONNECT_SUCCESS restoredSlot=1", log);
            Assert.Contains("CLIENT_HOST_SHUTDOWN_VERIFIED", log);
        }

        [Fact]
        public void ClientJoinsFromTheFormIsRefusedOutOfTurnAndGoesToTheMenuWhenTheWindowExpires()
        {
            using var host = new GameHost();
            WorldGame g = host.Start();
            int port = ManifestServer.FreePort();
            // Here the host is the separate process, and this process joins it by LAN address.
            var elif = Player(host, "elif", "-qaOnlineHost", "-port", port.ToString());
            Assert.True(host.RunUntil(() => Evidence(host, "elif", "Host-Process.log").Contains("HOST_STARTED"), 30));

            g.OnlinePlayerName = "Can";
            g.UseLocalNetworkMode = true;
            g.SetOnlineSubStateJoinForTest();
            g.OnlineRoomCodeInput = "127.0.0.1:" + port;
            g.TryTriggerJoinRoomFromForm();
            Assert.True(host.RunUntil(() => OnlineManager.Instance?.CurrentLobby != null && OnlineManager.Instance.MySlotIndex == 1 && !g.IsOnlineModalOpen), ErrorText(g));
            OnlineManager om = OnlineManager.Instance;
            // The ready toggle is a round trip to the host, so the slot's ready flag is checked
            // only once nothing is in flight.
            g.TriggerToggleReadyClient();
            Assert.True(host.RunUntil(() => !g.IsToggleReadyInFlight));
            Assert.True(om.CurrentLobby.humanSlots[1].isReady);
            // A third process fills the remaining human seat, and the external host then starts
            // the match.
            var zeynep = Player(host, "zeynep", "-qaOnlineClient", "-port", port.ToString(), "-playerName", "Zeynep");
            Assert.True(host.RunUntil(() => g.screenState == ScreenState.Gameplay && om.CurrentRevision >= 2, 40));
            Assert.Equal(2, om.MyPlayerIndex);

            // Elif's turn: Can's placement is refused and nothing changes.
            int revision = om.CurrentRevision;
            // The region belongs to this client's player 2, but it is the host's turn, so the
            // placement has to be refused.
            int region = g.Model.Map.regions.First(r => g.Model.State.owners[r.id] == 2).id;
            int troops = g.Model.State.troops[region];
            g.SendOnlineMove(CommandType.Place, region, -1, 1);
            // The refusal clears the pending move while the revision and troops stay as they were.
            Assert.True(host.RunUntil(() => !g.HasPendingOnlineMove, 5));
            Assert.Equal(revision, om.CurrentRevision);
            Assert.Equal(troops, g.Model.State.troops[region]);

            // The host goes away: a 60 s window, then the expired window returns to the menu.
            Assert.True(host.RunUntil(() => g.isOnlineDisconnected, 30));
            Assert.Equal(ScreenState.Gameplay, g.screenState);
            Assert.True(OnlineSessionStorage.HasPendingSession(out _, out _));
            // A negative countdown skips the wait, so one frame runs the expiry, which returns to
            // the menu and clears the saved session.
            g.clientDisconnectCountdown = -0.1f;
            UnityStandIn.Engine.RunFrame();
            Assert.Equal(ScreenState.MainMenu, g.screenState);
            Assert.False(g.isOnlineDisconnected);
            Assert.False(OnlineSessionStorage.HasPendingSession(out _, out _));
            Assert.Equal(0, elif.Result.code);
            Assert.Equal(0, zeynep.Result.code);
        }

        [Fact]
        public void RoomByCodeIsCreatedAndItsCodeIsNotFoundOnceTheHostEndsIt()
        {
            using var host = new GameHost();
            WorldGame g = host.Start();
            // Without LAN mode the room is a relay session, identified by a six-character code of
            // upper-case letters and digits.
            OnlineManager om = CreateRoom(host, g, false);
            string code = om.RoomCode;
            Assert.Matches("^[A-Z0-9]{6}$", code);
            Assert.True(om.IsRelaySession);
            g.ConfirmLeaveRoom();
            Assert.Equal(ScreenState.MainMenu, g.screenState);

            g.SetOnlineSubStateJoinForTest();
            // Joining with the ended room's code, lower-cased, reports that the room is not found
            // and leaves the manager disconnected.
            g.OnlineRoomCodeInput = code.ToLowerInvariant();
            g.TryTriggerJoinRoomFromForm();
            Assert.True(host.RunUntil(() => ErrorText(g) != ""));
            Assert.Contains("Oda bulunamadı", ErrorText(g));
            Assert.False(om.IsConnected);
        }

        [Fact]
        public void FormRefusesAnEmptyNameAndARoomCodeThatIsNotSixCharacters()
        {
            using var host = new GameHost();
            WorldGame g = host.Start();
            // A name that is only whitespace is refused, and the create trigger does not reach the
            // Setup screen.
            g.OnlinePlayerName = " ";
            Assert.False(g.CanCreateRoomFromForm());
            g.TryTriggerCreateRoomFromForm();
            Assert.NotEqual(ScreenState.Setup, g.screenState);

            g.OnlinePlayerName = "Can";
            g.SetOnlineSubStateJoinForTest();
            // Codes of 0, 5 and 7 characters are refused, a 6-character code is accepted, and an
            // empty name is refused even with a good code.
            foreach (string code in new[] { "", "ABC12", "ABC1234" })
            {
                g.OnlineRoomCodeInput = code;
                Assert.False(g.CanJoinRoomFromForm(), code);
            }
            g.OnlineRoomCodeInput = "ABC123";
            Assert.True(g.CanJoinRoomFromForm());
            g.OnlinePlayerName = "";
            Assert.False(g.CanJoinRoomFromForm());
            // A LAN address is not a room code.
            g.OnlinePlayerName = "Can";
            g.UseLocalNetworkMode = true;
            g.OnlineRoomCodeInput = "127.0.0.1:7777";
            Assert.True(g.CanJoinRoomFromForm());
        }

        [Fact]
        public void LobbySeatsJoinersInOrderAndRefusesAnExtraHumanAndAWrongToken()
        {
            using var host = new GameHost();
            WorldGame g = host.Start();
            OnlineManager om = CreateRoom(host, g, true);
            Deliver(om.HostHandleJoinRequest, 101, new JoinRequestData { playerName = "Can" });
            // A 2v2 has two human seats, so the third human, client 102, is not seated and the
            // slots stay in join order.
            Deliver(om.HostHandleJoinRequest, 102, new JoinRequestData { playerName = "Fazla" });
            Assert.Equal(new[] { "Elif", "Can" }, om.CurrentLobby.humanSlots.Select(s => s.playerName));
            Assert.Equal(new[] { 0, 1 }, om.CurrentLobby.humanSlots.Select(s => s.slotIndex));

            OnlineLobbySlot can = om.CurrentLobby.humanSlots[1];
            // The seat is marked disconnected so that a reconnect could apply; the wrong token
            // leaves it disconnected.
            can.isConnected = false;
            Deliver(om.HostHandleReconnectRequest, 201, new ReconnectRequestData { matchId = om.MatchId, reconnectToken = "yanlis", playerName = "Can" });
            Assert.False(can.isConnected);
        }

        [Fact]
        public void WaitingRoomSwitchesSlotsRecoloursOwnSlotTogglesTheCardModeAndFreesALeaversSlot()
        {
            using var host = new GameHost();
            WorldGame g = host.Start();
            OnlineManager om = CreateRoom(host, g, true);
            MatchConfig cfg = om.CurrentLobby.config;
            // The host's own switch applies at once, moving it to slot 1 with the player index
            // that slot maps to.
            om.SendSwitchSlotRequest(1);
            Assert.Equal(1, om.MySlotIndex);
            Assert.Equal(cfg.GetPlayerIndexForSlot(1), om.MyPlayerIndex);
            // The joiner takes the free slot 0, so the human slots, listed by slot, read the
            // joiner first.
            Deliver(om.HostHandleJoinRequest, 101, new JoinRequestData { playerName = "Can" });
            Assert.Equal(new[] { "Can", "Elif" }, om.CurrentLobby.humanSlots.Select(x => x.playerName));

            // The joiner, in slot 0, sends three colour requests, including one for the host's
            // slot 1; the active slots end with effective colours 2, 1, 3, 4.
            DeliverTo(om, "HostHandleSlotColor", 101, new SlotColorRequestData { slotId = 0, colorIndex = 2 });
            DeliverTo(om, "HostHandleSlotColor", 101, new SlotColorRequestData { slotId = 1, colorIndex = 5 });
            DeliverTo(om, "HostHandleSlotColor", 101, new SlotColorRequestData { slotId = 0, colorIndex = 3 });
            Assert.Equal(new[] { 2, 1, 3, 4 }, cfg.ActiveSlots.Select(x => cfg.GetEffectiveColorIndex(x.slotId)));
            // The outcome 2, 3, 1, 4 matches colours 1 and 3 being exchanged between the slots
            // that hold them.
            om.SendSwapSlotColorsRequest(1, 3);
            Assert.Equal(new[] { 2, 3, 1, 4 }, cfg.ActiveSlots.Select(x => cfg.GetEffectiveColorIndex(x.slotId)));

            // Switching the card mode on also turns on skill dice, and the start is still refused
            // because the joiner is not ready.
            om.HostSetCombatCardPrototype(true);
            Assert.True(cfg.isCombatCardPrototype && cfg.allowSkillDice);
            Assert.Equal("Can henüz hazır değil.", om.GetStartMatchGuardReason());
            g.TriggerHostStartMatch();
            Assert.False(om.MatchStarted);

            // Can leaves the room: the slot is free for the next joiner.
            DeliverTo(om, "HostHandleLeave", 101, new EmptyMessageData());
            // After the leave, the guard is back to waiting for players and the next joiner,
            // client 102, is seated in the freed slot 0.
            Assert.Equal("Oyuncular bekleniyor (1/2 bağlı).", om.GetStartMatchGuardReason());
            Deliver(om.HostHandleJoinRequest, 102, new JoinRequestData { playerName = "Zeynep" });
            Assert.Equal("Zeynep", om.CurrentLobby.humanSlots[0].playerName);
        }

        [Fact]
        public void SavedSessionIsPendingForSixtySecondsFromTheDisconnect()
        {
            using var host = new GameHost();
            host.Start();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Active 120 s ago but disconnected 10 s ago: the 60 s window counts from the
            // disconnect, leaving 49 or 50 s depending on the second boundary.
            var session = new OnlineSavedSession { roomCode = "ABC12D", reconnectToken = "t", lastActiveUnixTime = now - 120, disconnectUnixTime = now - 10 };
            OnlineSessionStorage.SaveSession(session);
            Assert.True(OnlineSessionStorage.HasPendingSession(out _, out int remaining));
            Assert.InRange(remaining, 49, 50);

            // With no disconnect time the session is neither pending nor loaded.
            session.disconnectUnixTime = 0;
            OnlineSessionStorage.SaveSession(session);
            Assert.False(OnlineSessionStorage.HasPendingSession(out _, out _));
            Assert.Null(OnlineSessionStorage.LoadSession());

            session.lastActiveUnixTime = now - 300;
            OnlineSessionStorage.SaveSession(session);
            // Updating the disconnect time restarts the window from now, so 59 or 60 s remain even
            // though the last activity was 300 s ago.
            OnlineSessionStorage.UpdateDisconnectTime(0);
            Assert.True(OnlineSessionStorage.HasPendingSession(out _, out remaining));
            Assert.InRange(remaining, 59, 60);
        }

        [Fact]
        public void HostRefusesMovesOutOfTurnStaleDuplicateOrFromAnotherMatch()
        {
            using var host = new GameHost();
            WorldGame g = host.Start();
            OnlineManager om = StartedRoom(host, g);
            WorldModel m = om.HostModel;
            int can = om.CurrentLobby.humanSlots[1].playerIndex;
            int own = m.Map.regions.First(r => m.State.owners[r.id] == 0).id;
            int canRegion = m.Map.regions.First(r => m.State.owners[r.id] == can).id;
            // Each command takes the revision current when it is built, so later ones carry the
            // revision after the accepted move.
            OnlineMoveCommand Place(string id, int player, int region) => new OnlineMoveCommand { matchId = om.MatchId, commandId = id, commandType = CommandType.Place, playerIndex = player, sourceRegion = region, amount = 1, expectedRevision = om.CurrentRevision };

            // The joiner's move during the host's turn is refused and the revision stays at 1.
            Deliver(om.HostHandleMoveCommand, 101, Place("c1", can, canRegion));
            Assert.Equal(1, om.CurrentRevision);
            OnlineMoveCommand valid = Place("c2", 0, own);
            int troops = m.State.troops[own];
            Deliver(om.HostHandleMoveCommand, om.LocalClientId, valid);
            Assert.Equal(2, om.CurrentRevision);

            // Resending the accepted command id with a fresh revision is a duplicate; the stale
            // revision, the foreign match id and client 101 claiming player 0 are refused too.
            valid.expectedRevision = om.CurrentRevision;
            Deliver(om.HostHandleMoveCommand, om.LocalClientId, valid);
            OnlineMoveCommand stale = Place("c3", 0, own);
            stale.expectedRevision = 1;
            Deliver(om.HostHandleMoveCommand, om.LocalClientId, stale);
            OnlineMoveCommand otherMatch = Place("c4", 0, own);
            otherMatch.matchId = "baska-mac";
            Deliver(om.HostHandleMoveCommand, om.LocalClientId, otherMatch);
            Deliver(om.HostHandleMoveCommand, 101, Place("c5", 0, own));

            // Only c2 took effect: the revision stays at 2 and both the host model and the game's
            // own model show the single extra troop.
            Assert.Equal(2, om.CurrentRevision);
            Assert.Equal(troops + 1, m.State.troops[own]);
            Assert.Equal(troops + 1, g.Model.State.troops[own]);
        }

        [Fact]
        public void BattleRaceBetweenAttackerAndDefenderResolvesWithTheirCombatCards()
        {
            using var host = new GameHost();
            WorldGame g = host.Start();
            // Can (slot 3) plays for the other team.
            MatchConfig config = MatchConfig.Create2v2(1, 0, "Elif");
            // The second and fourth slots are swapped between bot and human, so the joiner sits on
            // the other team and can defend against the host.
            config.slots[1].slotType = SlotType.Bot;
            config.slots[3].slotType = SlotType.Human;
            OnlineManager om = StartedRoom(host, g, true, config);
            int can = om.CurrentLobby.humanSlots[1].playerIndex;
            MatchState s = om.HostModel.State;
            Region src = om.HostModel.Map.regions.First(r => s.owners[r.id] == 0 && r.neighbors.Any(n => s.owners[n] == can));
            int tgt = src.neighbors.First(n => s.owners[n] == can);
            // The phase, reserve and troops are forced so that an attack of 3 dice from 6 troops
            // on 2 is legal right away.
            s.reserve = 0;
            s.phase = Phase.Attack;
            s.troops[src.id] = 6;
            s.troops[tgt] = 2;
            int focus = s.combatCardFocusStocks[0], precision = s.combatCardPrecisionStocks[can];
            Assert.True(focus > 0 && precision > 0);

            // The attack does not resolve yet; it opens a battle both sides must commit to,
            // raising the revision to 2 with neither side committed.
            g.SendOnlineAttackMove(src.id, tgt, 3, 0f, false);
            OnlineBattlePrepareData race = om.CreateSnapshotForPlayer(can).activeBattlePrepare;
            Assert.Equal(2, om.CurrentRevision);
            Assert.False(race.attackerCommitted || race.defenderCommitted);
            // A snapshot sent while the battle is open, as when a player rejoins, keeps the attacker's dice choice.
            g.ChosenAttackDiceForTest = 2;
            // A full snapshot to everyone (both arguments null) is pushed mid-battle.
            typeof(OnlineManager).GetMethod("BroadcastFullSnapshot", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(om, new object[] { null, null });
            Assert.Equal(2, g.ChosenAttackDiceForTest);
            // The race holds every other move.
            om.SendMoveCommand(CommandType.NextPhase, -1, -1, 0);
            Assert.Equal(2, om.CurrentRevision);

            // The host picks Focus directly and the joiner sends Precision through the handler;
            // the attacker's frequency comes from the Focus platform setting.
            g.SelectCombatCard(CombatCardType.Focus, 0);
            DeliverTo(om, "HostHandleSelectCard", 101, new SelectCombatCardRequestData { battleId = race.battleId, cardType = (int)CombatCardType.Precision });
            race = om.CreateSnapshotForPlayer(0).activeBattlePrepare;
            Assert.Equal(CombatCardType.Focus, race.attackerCard);
            Assert.Equal(CombatCardType.Precision, race.defenderCard);
            Assert.Equal(CombatSkillConfig.GetPlatformFrequency(CombatCardType.Focus, false), race.attackerFrequency);
            g.SendOnlineAttackInput(race.battleId, 3, 0.5f, true, 1f, (int)CombatCardType.Focus);
            Assert.True(om.CreateSnapshotForPlayer(0).activeBattlePrepare.attackerCommitted);
            // With both sides committed the battle resolves: the revision reaches 3, the battle is
            // gone and each side spends one card of the chosen kind.
            DeliverTo(om, "HostHandleBattleInput", 101, new BattleInputData { battleId = race.battleId, dice = 2, timingValue = 0.5f, hasTiming = true, cardUsed = (int)CombatCardType.Precision });

            Assert.Equal(3, om.CurrentRevision);
            Assert.Null(om.CreateSnapshotForPlayer(0).activeBattlePrepare);
            Assert.Equal(focus - 1, s.combatCardFocusStocks[0]);
            Assert.Equal(precision - 1, s.combatCardPrecisionStocks[can]);
            // Three dice against two: exactly two troops are lost between the sides.
            Assert.Equal(6, s.troops[src.id] + s.troops[tgt]);
        }

        [Fact]
        public void ALeavingPlayersSeatIsTakenOverAndPlayedByTheComputer()
        {
            using var host = new GameHost();
            WorldGame g = host.Start();
            OnlineManager om = StartedRoom(host, g);
            MatchState s = om.HostModel.State;
            int can = om.CurrentLobby.humanSlots[1].playerIndex;
            // A leave after the start does not free the seat; the computer takes it over and the
            // snapshot flags that player as both bot and takeover.
            DeliverTo(om, "HostHandleLeave", 101, new EmptyMessageData());

            Assert.True(om.ActiveDisconnect.isBotTakeover);
            Assert.Equal("Can'in kontrolünü bot devraldı.", g.ActiveMessage);
            Assert.True(om.IsPlayerBotTakeover(can));
            OnlineStateSnapshot snap = om.CreateSnapshotForPlayer(0);
            Assert.True(snap.playerIsBot[can] && snap.playerIsBotTakeover[can]);

            // Elif ends her turn; the computer plays the bot seats and Can's.
            int region = g.Model.Map.regions.First(r => s.owners[r.id] == 0).id;
            // Place uses the whole reserve, read afresh each step, then two NextPhase steps and
            // EndTurn; each is applied on the host at once, so nothing stays pending.
            foreach (CommandType step in new[] { CommandType.Place, CommandType.NextPhase, CommandType.NextPhase, CommandType.EndTurn })
            {
                g.SendOnlineMove(step, region, -1, s.reserve);
                Assert.False(g.HasPendingOnlineMove);
            }
            // The turn must reach the joiner's player with the bot running, then pass on from it.
            Assert.True(host.RunUntil(() => s.player == can, 30));
            Assert.True(om.IsBotRunning);
            Assert.True(host.RunUntil(() => s.player != can, 30));
        }

        [Fact]
        public void FinishedMatchReturnsToTheLobbyAndAStaleReturnCannotEndTheSecondMatch()
        {
            using var host = new GameHost();
            WorldGame g = host.Start();
            OnlineManager om = StartedRoom(host, g);
            string first = om.MatchId;
            // A return request while the match is still being played is ignored.
            Deliver(om.HostHandleReturnToLobby, 101, new ReturnToLobbyRequestData { matchId = first, slotIndex = 1 });
            Assert.True(om.MatchStarted);

            om.HostModel.State.winner = 0;
            om.HostModel.State.phase = Phase.Finished;
            // Once the match is finished, the return resets to the lobby with a new match id,
            // revision 0, the host ready and the joiner not.
            Deliver(om.HostHandleReturnToLobby, 101, new ReturnToLobbyRequestData { matchId = first, slotIndex = 1 });
            Assert.False(om.MatchStarted);
            Assert.Equal(ScreenState.OnlineLobby, g.screenState);
            Assert.NotEqual(first, om.MatchId);
            Assert.Equal(0, om.CurrentRevision);
            Assert.Equal(new[] { true, false }, om.CurrentLobby.humanSlots.Select(x => x.isReady));

            om.HostToggleSlotReady(1);
            g.TriggerHostStartMatch();
            string second = om.MatchId;
            Assert.Equal(ScreenState.Gameplay, g.screenState);
            // A return naming the first match's id is refused and the second match continues.
            Assert.False(om.HostReturnToLobby(first, true));
            Assert.Equal(second, om.MatchId);
            Assert.Equal(ScreenState.Gameplay, g.screenState);
        }
    }
}
