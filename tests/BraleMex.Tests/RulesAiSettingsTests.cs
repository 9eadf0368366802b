/*
 * Tests the rules, computer player and settings layer against the real map. PlayTurn is the shared
 * driver: it calls WorldAi.Plan then Execute until the current player changes or a winner appears,
 * and it passes back the number of attack rounds fought so far this turn. SeriesBoard replaces the
 * dice source with a queue, so each battle in the series tests has a fixed outcome. The file-based
 * tests work in a fresh temporary directory for each call. The remaining tests check dice pairing,
 * timing-meter maths, match summaries and history, preference loading and the save lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BraleMex;
using UnityEngine;
using Xunit;

namespace BraleMex.Tests
{
    public class RulesAiSettingsTests
    {
        // The real map, read as the game reads World/Map.
        private static readonly WorldMap Map = JsonUtility.FromJson<WorldMap>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", "World", "Map.json")));

        private static string TempDir()
        {
            // The "N" format gives the Guid as 32 hex digits without dashes, so each call gets its
            // own directory; the directories are left in place afterwards.
            string dir = Path.Combine(Path.GetTempPath(), "brale-rules-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Plays Plan/Execute as the game's loops do until the turn passes or someone wins.
        private static List<AiMove> PlayTurn(WorldModel model)
        {
            var moves = new List<AiMove>();
            // Remembers whose turn it is and counts the attack rounds already fought, which both
            // Plan and Execute receive.
            int player = model.State.player, attacks = 0;
            while (model.State.player == player && model.State.winner < 0)
            {
                // Caps a turn at 200 moves so a planner that never ends its turn fails the test
                // instead of hanging.
                Assert.True(moves.Count < 200, "the computer's turn does not end");
                var move = WorldAi.Plan(model, attacks);
                var battle = WorldAi.Execute(model, move, attacks);
                // Only attack moves add rounds; placements, fortifies and the end of turn leave
                // the count as it is.
                if (move.action == AiAction.Attack) attacks += battle.rounds;
                moves.Add(move);
            }
            return moves;
        }

        [Theory]
        [InlineData(0)]
        [InlineData(5)]
        public void ComputerPlaysALegalTurnAtLowAndHighLevel(int level)
        {
            // The vs-computer match of the new-match dialog, the bot (player 1) moving first.
            var model = new WorldModel(Map);
            model.NewTeamMatch(MatchConfig.Create1v1(level, 1, "Elif"));
            Assert.Equal(level, model.BotLevel(1));
            // The reserve is read before the turn so the placements can be checked to spend
            // exactly that amount.
            int reserve = model.State.reserve;
            var moves = PlayTurn(model);

            Assert.Equal(reserve, moves.Where(m => m.action == AiAction.Place).Sum(m => m.amount));
            Assert.Equal(AiAction.EndTurn, moves.Last().action);
            // A legal turn fortifies at most once, ends with EndTurn and hands play to player 0.
            Assert.True(moves.Count(m => m.action == AiAction.Fortify) <= 1);
            Assert.Equal(0, model.State.player);
            // The state the computer left is one the save accepts.
            WorldSave.Write(Path.Combine(TempDir(), "world-match-v3.json"), Map, model.State);
        }

        [Fact]
        public void MatchesBetweenComputersEndWithAWinner()
        {
            // Seeded dice keep the run repeatable. -qaFullMatch: both seats of a classic match
            // played by WorldAi.
            var classic = new WorldModel(Map, new System.Random(1).Next);
            classic.NewMatch(false, false, 0, 0, "Elif", "Kerem");
            // A 3v3 team match with every seat played by the computer.
            var team = new WorldModel(Map, new System.Random(2).Next);
            team.NewTeamMatch(MatchConfig.Create3v3(2, -1, "Elif"));
            foreach (var model in new[] { classic, team })
            {
                // 5000 turns is the limit before the match counts as stuck without a winner.
                for (int turns = 0; model.State.winner < 0; turns++)
                {
                    Assert.True(turns < 5000, "no winner");
                    PlayTurn(model);
                }
                Assert.Equal(Phase.Finished, model.State.phase);
                // The winner is a team, so every region must belong to a player on that team.
                Assert.All(Map.regions, r => Assert.Equal(model.State.winner, model.Team(model.State.owners[r.id])));
            }
        }

        [Fact]
        public void DicePairHighestFirstAndTiesGoToTheDefender()
        {
            // The 6 and 4 are paired against the 6 and 3 in descending order; the third attack die
            // has no partner, so there are two rows.
            var rows = BattleComparison.Rows(new Battle { attackDice = new[] { 6, 4, 1 }, defenseDice = new[] { 6, 3 } });
            Assert.Equal(2, rows.Length);
            Assert.Equal("=", rows[0].Symbol);
            Assert.True(rows[0].DefenderWins && !rows[0].AttackerWins);
            Assert.Equal(">", rows[1].Symbol);
            Assert.True(rows[1].AttackerWins && !rows[1].DefenderWins);
        }

        private static (WorldModel model, Queue<int> dice) SeriesBoard(int attackers, int defenders)
        {
            var dice = new Queue<int>();
            // Scripted values are served in order, and 0 once the queue runs out; per the test
            // comments, 0 rolls a 1 and 5 rolls a 6.
            var model = new WorldModel(Map, n => dice.Count > 0 ? dice.Dequeue() : 0);
            model.NewMatch(false);
            var s = model.State;
            // The state is set directly: attack phase, no reserve, and region 27 (player 0) facing
            // region 22 (player 1) with the given troops.
            s.phase = Phase.Attack; s.reserve = 0;
            s.owners[27] = 0; s.owners[22] = 1; s.troops[27] = attackers; s.troops[22] = defenders;
            return (model, dice);
        }

        [Fact]
        public void SeriesStopsWhenTheAdvantageIsLostOrTheRegionFalls()
        {
            // Each roll the attacker's three 1s lose to two 6s: 8 → 6 still leads 3 by two, 6 → 4 does not.
            var (model, dice) = SeriesBoard(8, 3);
            // Each roll uses five queued values, three attack dice then two defence dice; ten
            // rolls are queued, more than the five requested.
            for (int i = 0; i < 10; i++) foreach (int d in new[] { 0, 0, 0, 5, 5 }) dice.Enqueue(d);
            var battle = BattleSeries.Resolve(model, 27, 22, 5, true);
            // Trace: 8 → 6 after the first roll (still 3 above 3), 6 → 4 after the second, so the
            // series stops after 2 of the 5 rounds, with 4 attackers lost and none defending.
            Assert.Equal((2, 5, 4, 0), (battle.rounds, battle.requestedRounds, battle.lostAttack, battle.lostDefense));
            Assert.Equal((8, 4, 3, 3), (battle.sourceBefore, battle.sourceAfter, battle.targetBefore, battle.targetAfter));

            // Three 6s against two 1s take the region at the first roll.
            (model, dice) = SeriesBoard(10, 2);
            // The defenders' two troops both fall in the first roll, so the region is captured and
            // the advance from 27 into 22 is recorded.
            foreach (int d in new[] { 5, 5, 5, 0, 0 }) dice.Enqueue(d);
            battle = BattleSeries.Resolve(model, 27, 22, 5, true);
            Assert.True(battle.captured);
            Assert.Equal(1, battle.rounds);
            Assert.Equal(new[] { 27, 22 }, new[] { model.State.advanceSource, model.State.advanceTarget });

            // An illegal first roll throws the model's reason.
            (model, _) = SeriesBoard(1, 2);
            // A single troop in the source cannot attack; the exact message the model gives is
            // checked.
            Assert.Equal("Kaynakta en az iki asker olmalı.", Assert.Throws<InvalidOperationException>(() => BattleSeries.Resolve(model, 27, 22, 5, true)).Message);
        }

        [Fact]
        public void TimingMeterZonesAndCards()
        {
            float plain = CombatSkillConfig.GetPlatformZoneMultiplier(CombatCardType.None, false);
            // Distances from 0.5 grade the bonus: 0.5 gives 3, 0.52 gives 2, 0.56 gives 1 and 0.6
            // gives 0.
            Assert.Equal(new[] { 3, 2, 1, 0 }, new[] { 0.5f, 0.52f, 0.56f, 0.6f }.Select(v => CombatSkillConfig.EvaluateBonus(v, plain)));
            // Precision widens the +1 zone to 8.75% each side.
            Assert.Equal(1, CombatSkillConfig.EvaluateBonus(0.58f, CombatSkillConfig.GetPlatformZoneMultiplier(CombatCardType.Precision, false)));
            float normal = CombatSkillConfig.GetPlatformFrequency(CombatCardType.None, false);
            float focus = CombatSkillConfig.GetPlatformFrequency(CombatCardType.Focus, false);
            // The Focus card runs the needle at three quarters of the normal frequency.
            Assert.Equal(0.75f * normal, focus, 4);
            // Changing card after 2 s keeps the needle where it was.
            float phase = CombatSkillConfig.CalculateSmoothPhaseOnFrequencyChange(2f, normal, focus, 0.1f);
            // Switching at 2 s must keep 2 * frequency + phase unchanged, so the new phase is 2 *
            // (normal - focus) + 0.1.
            Assert.Equal(2f * normal + 0.1f, 2f * focus + phase, 4);
        }

        [Fact]
        public void OverviewAndHistoryOfAPlayedTurn()
        {
            var model = new WorldModel(Map);
            model.NewMatch(false, false, 0, 0);
            PlayTurn(model);
            var s = model.State;
            var red = MatchOverview.For(model, 0);
            Assert.Equal(model.Owned(0), red.territories);
            // The largest region's troops must match both the recorded region and the maximum over
            // the regions player 0 owns.
            Assert.Equal(s.troops[red.largestRegion], red.largestTroops);
            Assert.Equal(Map.regions.Where(r => s.owners[r.id] == 0).Max(r => s.troops[r.id]), red.largestTroops);
            var teamA = MatchOverview.ForTeam(model, 0);
            // In a classic match team 0 has only player 0, so the team totals match that player's
            // totals and one player is active.
            Assert.Equal((red.territories, red.troops, 1), (teamA.territories, teamA.troops, teamA.activePlayers));

            var thisTurn = MatchHistory.Rows(s, true);
            Assert.NotEmpty(thisTurn);
            // After one played turn the match is on turn 2, so every row for the current turn
            // carries that prefix.
            Assert.All(thisTurn, row => Assert.StartsWith("Tur 2 · ", row));
            Assert.Equal(s.history.Count, MatchHistory.Rows(s, false).Length);
            // The unfiltered history has one row per entry and holds more than the current turn
            // alone.
            Assert.True(s.history.Count > thisTurn.Length);
        }

        [Fact]
        public void PreferencesAreWrittenAndReadBackAndBadFilesGiveDefaults()
        {
            string path = Path.Combine(TempDir(), "world-preferences.json");
            // No file exists yet, so loading gives the defaults, with aiPace 1.
            Assert.Equal(1, PreferencesFile.Load(path).aiPace);

            var prefs = new GamePreferences { aiPace = 2, reducedMotion = true, soundVolume = 0.3f, guideEnabled = false };
            PreferencesFile.Write(path, prefs);
            var read = PreferencesFile.Load(path);
            // updateNotificationsEnabled was never set, so its default of true comes back after
            // the write and the reload.
            Assert.Equal((2, true, 0.3f, false, true), (read.aiPace, read.reducedMotion, read.soundVolume, read.guideEnabled, read.updateNotificationsEnabled));
            // With aiPace 2 the delay is 1.3 * 2 = 2.6 when true is passed.
            Assert.Equal(1.3f * 2f, read.ComputerDelay(true), 4);

            // Both truncated JSON and an aiPace of 7 load as the full defaults, not as partial
            // values.
            foreach (string broken in new[] { "{ \"aiPace\": 2, ", "{ \"aiPace\": 7 }" })
            {
                File.WriteAllText(path, broken);
                var defaults = PreferencesFile.Load(path);
                Assert.Equal((1, false, true), (defaults.aiPace, defaults.reducedMotion, defaults.guideEnabled));
            }
            // Validate rejects a sound volume of 1.5.
            Assert.Throws<InvalidOperationException>(() => new GamePreferences { soundVolume = 1.5f }.Validate());
        }

        [Fact]
        public void SaveLockRefusesASecondHolderUntilReleased()
        {
            string lockPath = Path.Combine(TempDir(), "world-match-v3.json.lock");
            var first = new SaveSession(lockPath);
            // While the first session is held, a second one on the same lock path throws an
            // IOException or a subtype of it.
            Assert.ThrowsAny<IOException>(() => new SaveSession(lockPath));
            first.Dispose();
            // Once the first session has been disposed, the lock can be taken and released again.
            new SaveSession(lockPath).Dispose();
        }
    }
}
