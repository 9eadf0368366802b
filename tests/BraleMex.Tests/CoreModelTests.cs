/*
 * Checks the game's rules model directly, without frames or drawing: WorldModel turns and
 * refusals, MatchConfig setup checks, WorldSave round trips and backups, AttackForecast odds and
 * TacticalBattleEngine replays. Every WorldModel case starts from the real map, read once into the
 * static Map. It then stages a position by writing MatchState arrays (owners, troops, reserve)
 * directly before calling a move. Refused moves throw InvalidOperationException, while AttackError
 * returns its reason as a string. Both are compared with the game's exact Turkish text, so
 * rewording a message breaks these checks.
 */
using System;
using System.IO;
using System.Linq;
using BraleMex;
using BraleMex.TacticalBattle;
using UnityEngine;
using Xunit;

namespace BraleMex.Tests
{
    public class CoreModelTests
    {
        // The real map, read as the game reads World/Map.
        private static readonly WorldMap Map = JsonUtility.FromJson<WorldMap>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", "World", "Map.json")));

        /// <summary>
        /// Gives a model on the shared map with a new two-player match started; the first case
        /// shows it opens in Draft with 21 regions for each side.
        /// </summary>
        private static WorldModel Classic()
        {
            var model = new WorldModel(Map);
            model.NewMatch(false, true, 0, 0);
            return model;
        }

        /// <summary>
        /// Assert.Throws passes only for exactly InvalidOperationException, not a subclass, and
        /// hands back the message so callers can compare the refusal text.
        /// </summary>
        private static string Refused(Action move) => Assert.Throws<InvalidOperationException>(move).Message;

        [Fact]
        public void OneVsOneMatchPlaysAWholeTurnAndIsWon()
        {
            var model = Classic();
            var s = model.State;
            Assert.Equal(21, model.Owned(0));
            Assert.Equal(21, model.Owned(1));
            Assert.Equal(Phase.Draft, s.phase);

            // Draft: the whole reserve goes onto 27, which then attacks 22.
            s.owners[27] = 0; s.owners[22] = 1; s.troops[22] = 1;
            // NextPhase is refused while reserve is left (see
            // IllegalMovesAreRefusedWithTheirReason), so all 30 go onto 27 at once.
            s.reserve = 30; model.Place(27, 30);
            model.NextPhase();
            // Keeps the last battle of the loop below, which attacks until 22 belongs to player 0,
            // so it holds the roll that made the capture.
            Battle battle = null;
            while (s.owners[22] != 0) battle = model.Attack(27, 22);
            Assert.True(battle.captured);
            // A capture leaves a pending advance naming source and target; FinishCaptureAdvance(2)
            // takes two more troops off the source and clears advanceSource to 0.
            Assert.Equal(new[] { 27, 22 }, new[] { s.advanceSource, s.advanceTarget });
            int source = s.troops[27];
            model.FinishCaptureAdvance(2);
            Assert.Equal(source - 2, s.troops[27]);
            Assert.Equal(0, s.advanceSource);

            // Fortify is allowed once per turn: the same move a second time is refused with the
            // turn-limit message.
            model.NextPhase();
            model.Fortify(27, 22, 1);
            Assert.Contains("Bu tur aktarım hakkını", Refused(() => model.Fortify(27, 22, 1)));
            // Ending the turn hands over to player 1, gives player 0 a single card for the turn
            // with a capture, and the turn counter then reads 2.
            model.EndTurn();
            Assert.Equal(1, s.player);
            Assert.Single(model.Hand(0));
            Assert.Equal(2, s.turn);

            // Player 1 trades three cards of one kind for the first bonus.
            model.Hand(1).AddRange(new[] { 2, 2, 2 });
            int reserve = s.reserve;
            Assert.Equal(4, model.TradeCards(new[] { 0, 1, 2 }));
            Assert.Equal(reserve + 4, s.reserve);

            // Player 0 holds everything but 22 and takes it: the match is won.
            s.reserve = 0; model.NextPhase(); model.NextPhase(); model.EndTurn();
            // Before this, the zeroed reserve, two NextPhase calls and EndTurn gave the turn back
            // to player 0; now every region but 22 is player 0's and 27 holds 50, so taking 22
            // wins.
            foreach (var r in Map.regions) s.owners[r.id] = 0;
            s.owners[22] = 1; s.troops[22] = 1; s.troops[27] = 50;
            s.reserve = 0; model.NextPhase();
            while (s.winner < 0) model.Attack(27, 22);
            // Once winner is set the phase is Finished, and AttackError reports the ended match
            // instead of any board rule.
            Assert.Equal(0, s.winner);
            Assert.Equal(Phase.Finished, s.phase);
            Assert.Equal("Maç sona erdi.", model.AttackError(27, 22));
        }

        [Fact]
        public void ThreeVsThreeFromConfigDealsSevenEachAndSavesAtEveryBotLevel()
        {
            var config = MatchConfig.Create3v3((int)BotDifficulty.Uzman, 0, "Elif");
            Assert.Null(config.Validate(false));
            var model = new WorldModel(Map);
            model.NewTeamMatch(config);
            var s = model.State;
            // Six seats alternate between team 0 and team 1, the team-1 seats are the bots, and
            // the deal gives each player 7 regions.
            Assert.Equal(6, model.PlayerCount);
            Assert.Equal(new[] { 0, 1, 0, 1, 0, 1 }, s.playerTeams);
            Assert.Equal(new[] { false, true, false, true, false, true }, s.playerIsBot);
            Assert.All(Enumerable.Range(0, 6), p => Assert.Equal(7, model.Owned(p)));
            Assert.Equal(5, model.BotLevel(1));
            Assert.Equal(4, config.GetPlayerIndexForSlot(2));

            // A teammate's region is no target.
            s.owners[27] = 0; s.owners[22] = 2; s.troops[27] = 5;
            // Player 2 is on player 0's team, so after zeroing the reserve to reach Attack, the
            // attack from 27 on player 2's region 22 is refused.
            s.reserve = 0; model.NextPhase();
            Assert.Equal("Takım arkadaşının bölgesine saldıramazsın.", model.AttackError(27, 22));

            // Uzman bots must not stop the match from being saved (save format 7 or later).
            string path = Path.Combine(Path.GetTempPath(), "bralemex-" + Guid.NewGuid().ToString("N"), "team.json");
            // The path lies in a new folder under the temp directory, so Write has to create it;
            // loading back must give the same owners array.
            WorldSave.Write(path, Map, s);
            Assert.Equal(s.owners, WorldSave.Load(path, Map).state.owners);

            // Every new match deals from its own random stream.
            var other = new WorldModel(Map);
            other.NewTeamMatch(config);
            Assert.NotEqual(s.owners, other.State.owners);
        }

        [Fact]
        public void SaveIsLoadedBackAndTheBackupTakesOverWhenTheFileIsDamaged()
        {
            string path = Path.Combine(Path.GetTempPath(), "bralemex-" + Guid.NewGuid().ToString("N"), "world-match-v3.json");
            var model = Classic();
            WorldSave.Write(path, Map, model.State);
            model.Place(Map.regions.First(r => model.State.owners[r.id] == 0).id, 1);
            WorldSave.Write(path, Map, model.State);

            var loaded = WorldSave.Load(path, Map);
            Assert.False(loaded.recovered);
            Assert.Equal(model.State.reserve, loaded.state.reserve);
            Assert.Equal(model.State.history, loaded.state.history);

            // Cut-off JSON makes the main file unreadable; Load falls back and sets recovered, and
            // the reserve one higher shows the fallback is the first Write's state, before one
            // troop was placed.
            File.WriteAllText(path, "{\"version\":");
            loaded = WorldSave.Load(path, Map);
            Assert.True(loaded.recovered);
            Assert.Equal(model.State.reserve + 1, loaded.state.reserve);

            // Writing over the damaged file keeps a copy of it and leaves the valid backup alone.
            WorldSave.Write(path, Map, model.State);
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path), "*.damaged-*"));
            Assert.True(WorldSave.Load(path, Map).state.reserve == model.State.reserve);
            // With the phase set to the value 7, Write throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => { model.State.phase = (Phase)7; WorldSave.Write(path, Map, model.State); });
        }

        [Fact]
        public void TacticalBattleIsResolvedAndReplayed()
        {
            // Taarruz hits Muhafiz for 4 and takes 6: it falls, Muhafiz keeps 2.
            var (attacker, defender) = TacticalBattleEngine.Presets.TaarruzVsMuhafiz();
            var state = TacticalBattleEngine.SimulateAll(attacker, defender);
            Assert.Equal(TacticalBattleOutcome.DefenderVictory, state.Outcome);
            Assert.Equal(2, state.Defender.Units[0].CurrentHp);

            // A recorded engagement replays to the same result with the seeded luck rules.
            var engagement = new TacticalMapEngagement { combatRulesVersion = 2, rngSeed = 77 };
            engagement.attackingWave.AddRange(new[] { new TacticalMapUnit(TacticalUnitType.Topcu), new TacticalMapUnit(TacticalUnitType.Taarruz) });
            engagement.defendingWave.Add(new TacticalMapUnit(TacticalUnitType.Muhafiz));
            var result = TacticalBattleEngine.SimulateAll(TacticalMapEngagement.BuildRosterFromWave(engagement.attackingWave), TacticalMapEngagement.BuildRosterFromWave(engagement.defendingWave), 100, 2, 77);
            Assert.NotEqual(TacticalBattleOutcome.Ongoing, result.Outcome);
            // The engagement stores what the run ended with (round count, random steps drawn,
            // outcome, each side's units with hit points and ids), which ValidateReplay compares
            // against a fresh run from the same waves.
            engagement.currentRound = result.RoundCount; engagement.rngStepCount = result.Rng.StepCount; engagement.outcome = result.Outcome;
            engagement.liveAttackerUnits = result.Attacker.Units.Select(u => new TacticalMapUnit(u.Type, u.CurrentHp, u.Id)).ToList();
            engagement.liveDefenderUnits = result.Defender.Units.Select(u => new TacticalMapUnit(u.Type, u.CurrentHp, u.Id)).ToList();
            Assert.True(TacticalMapEngagement.ValidateReplay(engagement, out _, out string error), error);
            // Changing only the stored outcome to Draw is enough to fail the replay check.
            engagement.outcome = TacticalBattleOutcome.Draw;
            Assert.False(TacticalMapEngagement.ValidateReplay(engagement, out _, out error));
            Assert.StartsWith("Outcome mismatch", error);
        }

        [Fact]
        public void IllegalMovesAreRefusedWithTheirReason()
        {
            var model = Classic();
            var s = model.State;
            s.owners[27] = 0; s.owners[22] = 0; s.owners[23] = 1; s.troops[27] = 5;
            // The new match still has reserve to place, so leaving Draft is refused.
            Assert.Equal("Önce kalan askerlerini yerleştir.", Refused(model.NextPhase));
            Assert.Equal("Kendi bölgeni seç.", Refused(() => model.Place(23, 1)));
            Assert.Equal("Geçerli bir asker miktarı seç.", Refused(() => model.Place(27, s.reserve + 1)));
            Assert.Equal("Saldırı aşamasına geç.", model.AttackError(27, 23));
            s.reserve = 0; model.NextPhase();
            Assert.Equal("Bu işlem için uygun aşamada değilsin.", Refused(() => model.Place(27, 1)));
            Assert.Equal("Yalnız bağlantılı bölgeye saldırabilirsin.", model.AttackError(27, 23));
            Assert.Equal("Rakibin bölgesini hedef seç.", model.AttackError(27, 22));
            s.owners[1] = 0; s.owners[37] = 1; s.troops[1] = 1;
            Assert.Equal("Kaynakta en az iki asker olmalı.", model.AttackError(1, 37));
            // The first NextPhase goes from Attack to fortifying; the second is refused, since
            // ending the turn has its own call.
            Assert.Equal("Turu bitir düğmesini kullan.", Refused(() => { model.NextPhase(); model.NextPhase(); }));
        }

        [Fact]
        public void ContinentBonusAndRoutesFollowTheMap()
        {
            var model = Classic();
            var s = model.State;
            foreach (var r in Map.regions) s.owners[r.id] = r.continent == "Okyanusya" || r.continent == "Güney Amerika" ? 0 : 1;
            s.owners[27] = 0; s.owners[22] = 0;
            // Player 0 holds Okyanusya and Güney Amerika plus 27 and 22; Income gives 10 owned
            // regions, 3 for territory and 4 from continent bonuses.
            var income = model.Income(0);
            Assert.Equal((10, 3, 4), (income.owned, income.territory, income.continents));
            Assert.Equal(6, Map.regions.Select(r => r.continent).Distinct().Count());
            s.owners[23] = 0;
            Assert.Equal(new[] { 27, 22, 23 }, model.OwnedPath(27, 23));
            var alaska = model.Region(1); var kamchatka = model.Region(37);
            Assert.Contains(37, alaska.neighbors);
            // Neighbours come from the map's lists, not from distance on the drawing: region 1
            // lists 37 though their centres lie over 1100 apart horizontally.
            Assert.True(Math.Abs(alaska.cx - kamchatka.cx) > 1100);
        }

        [Fact]
        public void CardSetsMustMatchOrAllDiffer()
        {
            var model = Classic();
            var hand = model.Hand(0);
            hand.AddRange(new[] { 0, 0, 1, 1 });
            Assert.Null(model.FindCardSet());
            Assert.False(model.ValidCardSet(new[] { 0, 1, 2 }, 0));
            hand.Add(2);
            Assert.True(model.MustTrade);
            // After a kind-2 card is added the hand is 0, 0, 1, 1, 2; positions 0, 2 and 4 give
            // one of each kind, and five cards force a trade.
            Assert.Equal(new[] { 0, 2, 4 }, model.FindCardSet());
            model.State.reserve = 0;
            Assert.Equal("Önce 5 kartından geçerli bir üçlü takas et.", Refused(model.NextPhase));
            Assert.Equal("Üç aynı türden veya her türden bir kart seç.", Refused(() => model.TradeCards(new[] { 0, 1, 2 })));
            model.TradeCards(new[] { 0, 2, 4 });
            // Trading those positions leaves the cards from positions 1 and 3, kinds 0 and 1; the
            // next trade is worth 6, after 4 for the first.
            Assert.Equal(new[] { 0, 1 }, hand);
            Assert.Equal(6, model.NextCardBonus);
        }

        [Fact]
        public void ForecastGivesTheExactOddsOfOneRoll()
        {
            var f = AttackForecast.ForDice(3, 2);
            Assert.Equal(3, f.outcomes.Count);
            // Three attack dice against two make three possible outcomes whose chances sum to 1
            // within nine decimals; 7776 is 6 to the 5th, the count of equally likely five-dice
            // rolls.
            Assert.Equal(1.0, f.outcomes.Sum(f.Probability), 9);
            Assert.Equal(2890 / 7776.0, f.AttackerWinRate, 9);
            // With one die each the attacker must roll strictly higher, true for 15 of 36 pairs;
            // one defender die costs at most one troop, so the expected defence loss equals the
            // attacker's win chance.
            Assert.Equal(15 / 36.0, AttackForecast.ForDice(1, 1).AttackerWinRate, 9);
            // +1 on the attacker's lone die lifts 15/36 to 20/36.
            Assert.Equal(20 / 36.0, AttackForecast.ForDice(1, 1, 1).ExpectedDefenseLoss, 9);
        }

        [Fact]
        public void SetupValidationNamesTheFault()
        {
            var config = MatchConfig.Create2v2(3, -1, "Elif");
            // The match order interleaves slots 0 and 1 with slots 3 and 4; the checks below each
            // break one rule and read the message Validate returns.
            Assert.Equal(new[] { 0, 3, 1, 4 }, config.GetOrderedMatchSlots().Select(x => x.slotId));
            config.slots[1].colorIndex = 3;
            Assert.Equal("Oyuncu renkleri farklı olmalı.", config.Validate(false));
            config.slots[1].colorIndex = 1;
            config.maxArmyPerTerritory = 7;
            Assert.Equal("Bölge asker sınırı geçersiz.", config.Validate(false));
            config.CycleArmyCap();
            Assert.Equal(0, config.maxArmyPerTerritory);
            foreach (var slot in config.slots) slot.slotType = SlotType.Bot;
            Assert.Equal("En az bir insan oyuncu gerekli.", config.Validate(false));
            Assert.Equal("En az bir insan oyuncu gerekli.", Refused(() => new WorldModel(Map).NewTeamMatch(config)));
        }
    }
}
