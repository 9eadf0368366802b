using System;
using System.IO;
using System.Linq;
using BraleMex.Online;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BraleMex.Tests
{
    public class OnlineTests
    {
        public OnlineTests()
        {
            // The stored session lives under persistentDataPath when no game profile is set.
            if (UnityStandIn.Engine.PersistentDataPath == null) UnityStandIn.Engine.PersistentDataPath = Path.Combine(Path.GetTempPath(), "bralemex-tests");
        }

        private static OnlineManager Manager()
        {
            return OnlineManager.Instance ?? new GameObject("OnlineManager").AddComponent<OnlineManager>();
        }

        // Feeds a message to a host handler in its wire form, as a client's would arrive.
        private static void Deliver(Action<ulong, FastBufferReader> handler, ulong sender, object payload)
        {
            using var writer = new FastBufferWriter(512, Allocator.Temp, 65536);
            writer.WriteValueSafe(JsonUtility.ToJson(payload));
            using var reader = new FastBufferReader(writer, Allocator.Temp);
            handler(sender, reader);
        }

        // Host Elif with Can (client 101, seat 2) and Zeynep (client 102, seat 4), all ready, match started.
        private static OnlineManager StartedRoom()
        {
            OnlineManager om = Manager();
            Assert.True(om.StartHosting("Elif", 0, 0));
            Deliver(om.HostHandleJoinRequest, 101, new JoinRequestData { playerName = "Can" });
            Deliver(om.HostHandleJoinRequest, 102, new JoinRequestData { playerName = "Zeynep" });
            Assert.False(om.HostCanStartMatch());
            om.HostToggleSlotReady(1);
            om.HostToggleSlotReady(2);
            om.HostStartMatch();
            Assert.True(om.MatchStarted);
            return om;
        }

        private static OnlineMoveCommand Place(OnlineManager om, string id, int player, int region)
        {
            return new OnlineMoveCommand { matchId = om.MatchId, commandId = id, commandType = CommandType.Place, playerIndex = player, sourceRegion = region, amount = 1, expectedRevision = om.CurrentRevision };
        }

        [Fact]
        public void LobbySeatsJoinersInOrderAndRefusesAFourthHumanAndAWrongToken()
        {
            OnlineManager om = Manager();
            Assert.True(om.StartHosting("Elif", 0, 0));
            Deliver(om.HostHandleJoinRequest, 101, new JoinRequestData { playerName = "Can" });
            Deliver(om.HostHandleJoinRequest, 102, new JoinRequestData { playerName = "Zeynep" });
            Deliver(om.HostHandleJoinRequest, 103, new JoinRequestData { playerName = "Fazla" });

            Assert.Equal(new[] { 0, 2, 4 }, om.CurrentLobby.humanSlots.Select(s => s.playerIndex));
            Assert.Equal(new[] { "Elif", "Can", "Zeynep" }, om.CurrentLobby.humanSlots.Select(s => s.playerName));
            Assert.Contains("Can", om.GetStartMatchGuardReason());

            OnlineLobbySlot can = om.CurrentLobby.humanSlots[1];
            can.isConnected = false;
            Deliver(om.HostHandleReconnectRequest, 201, new ReconnectRequestData { matchId = om.MatchId, reconnectToken = "yanlis", playerName = "Can" });
            Assert.False(can.isConnected);
            om.ShutdownNetwork();
        }

        [Fact]
        public void HostRefusesMovesOutOfTurnStaleDuplicateOrFromAnotherMatch()
        {
            OnlineManager om = StartedRoom();
            WorldModel m = om.HostModel;
            Assert.Equal(1, om.CurrentRevision);
            int own = m.Map.regions.First(r => m.State.owners[r.id] == 0).id;
            int canRegion = m.Map.regions.First(r => m.State.owners[r.id] == 2).id;

            Deliver(om.HostHandleMoveCommand, 101, Place(om, "c1", 2, canRegion));
            Assert.Equal(1, om.CurrentRevision);

            OnlineMoveCommand valid = Place(om, "c2", 0, own);
            int troops = m.State.troops[own];
            Deliver(om.HostHandleMoveCommand, om.LocalClientId, valid);
            Assert.Equal(2, om.CurrentRevision);
            Assert.Equal(troops + 1, m.State.troops[own]);

            valid.expectedRevision = om.CurrentRevision;
            Deliver(om.HostHandleMoveCommand, om.LocalClientId, valid);
            OnlineMoveCommand stale = Place(om, "c3", 0, own);
            stale.expectedRevision = 1;
            Deliver(om.HostHandleMoveCommand, om.LocalClientId, stale);
            OnlineMoveCommand otherMatch = Place(om, "c4", 0, own);
            otherMatch.matchId = "baska-mac";
            Deliver(om.HostHandleMoveCommand, om.LocalClientId, otherMatch);
            OnlineMoveCommand impostor = Place(om, "c5", 0, own);
            Deliver(om.HostHandleMoveCommand, 101, impostor);

            Assert.Equal(2, om.CurrentRevision);
            Assert.Equal(troops + 1, m.State.troops[own]);
            om.ShutdownNetwork();
        }

        [Fact]
        public void SnapshotCarriesOnlyTheSeatsOwnCards()
        {
            OnlineManager om = StartedRoom();
            om.HostModel.Hand(0).AddRange(new[] { 1, 2, 0 });
            om.HostModel.Hand(2).Add(2);

            OnlineStateSnapshot forCan = om.CreateSnapshotForPlayer(2);
            Assert.Equal(new[] { 2 }, forCan.myCards);
            Assert.Equal(3, forCan.cardCounts[0]);
            Assert.Equal(6, forCan.cardCounts.Length);
            forCan.troops[1] = 999;
            Assert.NotEqual(999, om.HostModel.State.troops[1]);
            om.ShutdownNetwork();
        }

        [Fact]
        public void AttackOpensARaceThatResolvesOnceTheHumanSideCommits()
        {
            OnlineManager om = StartedRoom();
            MatchState s = om.HostModel.State;
            Region src = om.HostModel.Map.regions.First(r => s.owners[r.id] == 0 && r.neighbors.Any(n => s.owners[n] == 1));
            int tgt = src.neighbors.First(n => s.owners[n] == 1);
            s.reserve = 0;
            s.phase = Phase.Attack;
            s.troops[src.id] = 6;
            s.troops[tgt] = 2;

            om.SendMoveCommand(CommandType.Attack, src.id, tgt, 0);
            OnlineBattlePrepareData race = om.CreateSnapshotForPlayer(0).activeBattlePrepare;
            Assert.Equal(2, om.CurrentRevision);
            Assert.Equal(3, race.requestedAttackDice);
            Assert.True(race.defenderCommitted);
            Assert.False(race.attackerCommitted);

            om.SendMoveCommand(CommandType.NextPhase, -1, -1, 0);
            Assert.Equal(2, om.CurrentRevision);
            om.SendAttackInput(race.battleId, 3, 0.5f, true, 1f, 0);
            Assert.Equal(3, om.CurrentRevision);
            Assert.Null(om.CreateSnapshotForPlayer(0).activeBattlePrepare);
            // Three dice against two: exactly two troops are lost between the sides.
            Assert.Equal(6, s.troops[src.id] + s.troops[tgt]);
            om.ShutdownNetwork();
        }

        [Fact]
        public void ReturnToLobbyWaitsForTheEndAndRefusesAStaleMatchId()
        {
            OnlineManager om = StartedRoom();
            string first = om.MatchId;
            Assert.False(om.HostReturnToLobby(first));

            om.HostModel.State.winner = 0;
            om.HostModel.State.phase = Phase.Finished;
            Deliver(om.HostHandleReturnToLobby, 101, new ReturnToLobbyRequestData { matchId = first, slotIndex = 1, playerIndex = 2 });
            Assert.False(om.MatchStarted);
            Assert.NotEqual(first, om.MatchId);
            Assert.Equal(0, om.CurrentRevision);
            Assert.Equal(new[] { true, false, false }, om.CurrentLobby.humanSlots.Select(s => s.isReady));

            om.HostToggleSlotReady(1);
            om.HostToggleSlotReady(2);
            om.HostStartMatch();
            string second = om.MatchId;
            Assert.False(om.HostReturnToLobby(first, true));
            Assert.True(om.MatchStarted);
            Assert.Equal(second, om.MatchId);
            om.ShutdownNetwork();
        }

        [Fact]
        public void SavedSessionIsPendingForSixtySecondsFromTheDisconnect()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var session = new OnlineSavedSession { roomCode = "ABC12D", reconnectToken = "t", lastActiveUnixTime = now - 120, disconnectUnixTime = now - 10 };
            OnlineSessionStorage.SaveSession(session);
            Assert.True(OnlineSessionStorage.HasPendingSession(out _, out int remaining));
            Assert.InRange(remaining, 49, 50);

            session.disconnectUnixTime = 0;
            OnlineSessionStorage.SaveSession(session);
            Assert.False(OnlineSessionStorage.HasPendingSession(out _, out _));
            Assert.Null(OnlineSessionStorage.LoadSession());

            session.lastActiveUnixTime = now - 300;
            OnlineSessionStorage.SaveSession(session);
            OnlineSessionStorage.UpdateDisconnectTime(0);
            Assert.True(OnlineSessionStorage.HasPendingSession(out _, out remaining));
            Assert.InRange(remaining, 59, 60);
            OnlineSessionStorage.ClearSession();
        }
    }
}
