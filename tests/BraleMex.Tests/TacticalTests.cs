/*
 * Covers the tactical battle from the stand-alone roster screen and from the map match. Every test
 * builds its host through NewHost, which collects logged exceptions; Dispose then fails the test
 * if any were logged. Screens are driven with real clicks at rectangles taken from
 * TacticalBattleLayout for a 1600 by 900 container, or with direct calls such as ExecuteClashStep.
 * The presentation is moved on in quarter-second ticks, because a clash step is refused while the
 * previous clash is still being shown. Private fields are read through reflection to check the
 * preview, the modal flags, the scroll and the map feedback.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BraleMex.TacticalBattle;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace BraleMex.Tests
{
    public class TacticalTests : System.IDisposable
    {
        // A frame or a screen that throws fails the test.
        readonly List<string> thrown = new List<string>();

        GameHost NewHost()
        {
            GameHost host = new GameHost();
            // Only exceptions are collected here, not errors. The handler is added to a static
            // event once for each host that is built.
            Application.logMessageReceived += (text, stack, type) => { if (type == LogType.Exception) thrown.Add(text); };
            return host;
        }

        /// <summary>
        /// Runs after every test, so a thrown frame fails the test even if all of its own
        /// assertions passed.
        /// </summary>
        public void Dispose() => Assert.Empty(thrown);

        // The tactical screen at the host's 1600x900: the layout the game draws with.
        static readonly TacticalBattleLayout.Metrics M = TacticalBattleLayout.CalculateMetrics(1600, 900, new Rect(0, 0, 1600, 900), 1f, false, false);

        static void Click(Rect r)
        {
            // A press and a release at the centre of the rectangle, followed by one frame, so the
            // GUI sees a complete click.
            Engine.QueueEvent(new Event { type = EventType.MouseDown, mousePosition = r.center });
            Engine.QueueEvent(new Event { type = EventType.MouseUp, mousePosition = r.center });
            Engine.RunFrame();
        }

        /// <summary>
        /// Reads a private instance field by name. A name that does not exist gives a null
        /// FieldInfo, and the call then throws.
        /// </summary>
        static T Field<T>(WorldGame g, string name) => (T)typeof(WorldGame).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(g);

        // The setup screen's preset bar, bottom bar and attacker column, and its start button.
        static (Rect presets, Rect bottom, Rect left) SetupRects()
        {
            Rect presets = TacticalBattleLayout.GetPresetsBarRect(TacticalBattleLayout.GetSetupHeaderRect(M), M);
            Rect bottom = TacticalBattleLayout.GetSetupBottomBarRect(M);
            // The attacker column fills the space between the preset bar and the bottom bar.
            return (presets, bottom, TacticalBattleLayout.GetPCLeftColumnRect(M, presets, bottom));
        }

        /// <summary>
        /// A 190 by 50 button, 10 in from the right edge of the bottom bar and 15 down from its
        /// top.
        /// </summary>
        static Rect StartButton(Rect bottom) => new Rect(bottom.xMax - 200f, bottom.y + 15f, 190f, 50f);

        // The stand-alone battle's buttons: 0 the clash step, 1 auto-play, 2 restart, 3 details.
        static Rect Control(int i)
        {
            Rect ctrl = TacticalBattleLayout.GetBattlefieldVisualCoords(M).ControlsBarRect;
            // Layout: a 14 margin, the 200-wide clash button, then three equal buttons with a 12
            // gap before each and a 14 margin, so width = 264 + 3w. With a 1000-wide bar, w = 736
            // / 3 ≈ 245.3. Button 1 starts at x + 226, button 2 at x + 226 + 257.3, and every
            // button is 50 high, centred vertically.
            float w = (ctrl.width - 28f - 200f - 36f) / 3f, y = ctrl.y + (ctrl.height - 50f) / 2f;
            return i == 0 ? new Rect(ctrl.x + 14f, y, 200f, 50f) : new Rect(ctrl.x + 226f + (i - 1) * (w + 12f), y, w, 50f);
        }

        /// <summary>
        /// Joins the unit types of a roster in their order, for example "Taarruz,Topcu,Muhafiz", so
        /// rosters can be compared as strings.
        /// </summary>
        static string Types(TacticalRoster r) => string.Join(",", r.Units.Select(u => u.Type));

        // Runs the presentation as the frame loop does, a quarter second per call.
        static void Tick(WorldGame game, int quarters = 6)
        {
            // The default of six quarters moves the presentation and the result auto-advance on by
            // 1.5 seconds.
            for (int i = 0; i < quarters; i++)
            {
                game.TickTacticalBattlePresentation(0.25f);
                game.TickTacticalResultAutoAdvance(0.25f);
            }
        }

        static void FightToTheEnd(WorldGame game)
        {
            // Takes at most 80 steps. When a clash is refused because the last one is still
            // playing, the presentation is ticked 1.5 seconds instead. The battle must be decided
            // by the end.
            for (int i = 0; i < 80 && game.LiveBattleState.Outcome == TacticalBattleOutcome.Ongoing; i++)
            {
                if (!game.ExecuteClashStep()) Tick(game);
            }
            Assert.NotEqual(TacticalBattleOutcome.Ongoing, game.LiveBattleState.Outcome);
        }

        // A tactical map match from the menu, the human (player 0) to move, with the fast computer pace.
        static WorldGame StartMapMatch(GameHost host)
        {
            WorldGame game = host.Start();
            game.TriggerMenuOptionTacticalBattle();
            // The map match can take several frames to appear, so frames run until the gameplay
            // screen shows a tactical match.
            Assert.True(host.RunUntil(() => game.screenState == ScreenState.Gameplay && game.Model?.State?.isTacticalBirlikMatch == true));
            game.ClearModal();
            // The computer's fastest pace keeps the later computer turns within the RunUntil time
            // limits.
            game.preferences.aiPace = 0;
            MatchState s = game.Model.State;
            Assert.Equal(9, s.version);
            Assert.Equal(0, s.player);
            Assert.Equal(Phase.Draft, s.phase);
            // Every region starts with exactly two units, one Taarruz and one Muhafiz. Later tests
            // count on that, for example in the 2 + reserve check in DeployAndAttack.
            Assert.All(game.Model.Map.regions, r => Assert.Equal("Taarruz,Muhafiz", string.Join(",", s.tacticalArmies[r.id].units.Select(u => u.type))));
            return game;
        }

        // Deploys the whole reserve as Topçu into a border region, moves to the attack and opens an engagement.
        static (int a, int b) DeployAndAttack(WorldGame game)
        {
            MatchState s = game.Model.State;
            // The source a is the first region of the human that borders any region not held by
            // the human, and b is the first such neighbour.
            int a = game.Model.Map.regions.First(r => s.owners[r.id] == 0 && r.neighbors.Any(n => s.owners[n] != 0)).id;
            int b = game.Model.Region(a).neighbors.First(n => s.owners[n] != 0);
            int reserve = s.reserve;
            Assert.True(game.DeployTacticalUnits(a, TacticalUnitType.Topcu, reserve));
            Assert.Equal(0, s.reserve);
            // Each deployed unit adds one troop on top of the region's two starting units.
            Assert.Equal(2 + reserve, s.troops[a]);
            Assert.Equal(reserve, s.tacticalArmies[a].units.Count(u => u.type == TacticalUnitType.Topcu));
            Assert.True(game.TryTriggerAdvancePhase());
            Assert.Equal(Phase.Attack, s.phase);
            // Starting the attack moves straight to the tactical battle screen, already in its
            // battle sub-state.
            game.StartTacticalMapAttack(a, b);
            Assert.Equal(ScreenState.TacticalBattle, game.screenState);
            Assert.Equal(WorldGame.TacticalBattleSubState.Battle, game.CurrentTacticalSubState);
            return (a, b);
        }

        [Fact]
        public void RosterBattleGoesFromSetupThroughTheClashesToTheResult()
        {
            using (GameHost host = NewHost())
            {
                WorldGame game = host.Start();
                game.gameObject.name = "TacticalTestRunner";
                game.TriggerMenuOptionTacticalBattle();
                Assert.True(host.RunUntil(() => game.screenState == ScreenState.TacticalBattle));
                Engine.RunFrame();
                Assert.Equal(WorldGame.TacticalBattleSubState.Setup, game.CurrentTacticalSubState);
                // The setup screen opens with a single Topcu as the attacker.
                Assert.Equal("Topcu", Types(game.TacticalAttackerRoster));

                // Setup: the "Taarruz➔Muhafız" preset, + Topçu, + Muhafız, ▼ on the second card, ✕ on the front one.
                (Rect presets, Rect bottom, Rect left) = SetupRects();
                // The second preset button, 122 + 130 from the bar's left edge. It replaces both
                // rosters: Taarruz attacks Muhafiz.
                Click(new Rect(presets.x + 122f + 130f, presets.y + 4f, 124f, 40f));
                Assert.Equal("Taarruz", Types(game.TacticalAttackerRoster));
                Assert.Equal("Muhafiz", Types(game.TacticalDefenderRoster));
                // Three add buttons share the column width with a 12 margin on each side and a 6
                // gap between them: 12 + 3·addW + 2·6 + 12 = width. Index 2 adds Topcu and index 1
                // adds Muhafiz, as the roster below shows.
                float addW = (left.width - 36f) / 3f;
                Click(new Rect(left.x + 12f + 2 * (addW + 6f), left.y + 58f, addW, 48f));
                Click(new Rect(left.x + 12f + (addW + 6f), left.y + 58f, addW, 48f));
                Assert.Equal("Taarruz,Topcu,Muhafiz", Types(game.TacticalAttackerRoster));
                // Unit cards are 64 high and stacked every 68, starting 116 below the column's
                // top. Card(1) is therefore at y + 184.
                Rect Card(int i) => new Rect(left.x + 12f, left.y + 116f + i * 68f, left.width - 40f, 64f);
                // Moving the second card down swaps it with the third.
                Click(TacticalBattleLayout.GetUnitCardMoveDownRect(Card(1)));
                Assert.Equal("Taarruz,Muhafiz,Topcu", Types(game.TacticalAttackerRoster));
                Click(TacticalBattleLayout.GetUnitCardDeleteRect(Card(0)));
                Assert.Equal("Muhafiz,Topcu", Types(game.TacticalAttackerRoster));
                // The preview was recomputed for this roster: it foretells the battle below.
                TacticalBattleState preview = Field<TacticalBattleState>(game, "tacticalPreviewState");
                Assert.Equal("Muhafiz,Topcu", Types(preview.InitialAttacker));
                // The preview was worked out from the edited roster. The live battle below has to
                // end with the same outcome after the same number of rounds.
                Assert.True(preview.RoundCount > 2);

                Click(StartButton(bottom));
                Assert.Equal(WorldGame.TacticalBattleSubState.Battle, game.CurrentTacticalSubState);
                Assert.Equal(0, game.LiveBattleState.RoundCount);

                // Battle: one clash from the primary button, then auto-play to the end.
                Rect primary = Control(0);
                Click(primary);
                Assert.Equal(1, game.LiveBattleState.RoundCount);
                Assert.Equal(WorldGame.TacticalClashVisualPhase.Windup, game.VisualPhase);
                // The first clash is still in its windup, so another step is refused until the
                // presentation has moved on.
                Assert.False(game.ExecuteClashStep());
                Click(Control(1));
                Assert.True(game.AutoPlay);
                // Auto-play runs on quarter-second ticks and stops by itself. At most 200 ticks
                // are allowed.
                for (int i = 0; i < 200 && game.AutoPlay; i++) Tick(game, 1);
                Assert.Equal(preview.Outcome, game.LiveBattleState.Outcome);
                Assert.Equal(preview.RoundCount, game.LiveBattleState.RoundCount);
                // After the last clash, 1.5 more seconds bring the presentation to its held
                // result.
                Tick(game);
                Assert.Equal(WorldGame.TacticalClashVisualPhase.HoldingResult, game.VisualPhase);

                // The details modal lists every round; it pauses the presentation while open.
                Click(Control(3));
                Assert.True(Field<bool>(game, "tacticalShowDetailsModal"));
                // While the details modal is open, the presentation cannot advance.
                Assert.False(game.CanAdvanceTacticalPresentation);
                // The close button of the 900 by 620 modal centred in the container, 44 square, 54
                // in from the right edge and 6 down from the top. In a 1600 by 900 container it
                // starts at (1196, 146).
                Click(new Rect((M.ContainerWidth + 900f) / 2f - 54f, (M.ContainerHeight - 620f) / 2f + 6f, 44f, 44f));
                Assert.False(Field<bool>(game, "tacticalShowDetailsModal"));

                // "Sonucu Gör ➔", then the result screen's buttons.
                Click(primary);
                Assert.Equal(WorldGame.TacticalBattleSubState.Result, game.CurrentTacticalSubState);
                Rect modal = TacticalBattleLayout.GetResultModalRect(M);
                // The result modal has four action buttons. Index 0 restarts the battle from round
                // 0 with the same attacker.
                Click(TacticalBattleLayout.GetResultActionButtonRect(modal, 0, 4, false));
                Assert.Equal(WorldGame.TacticalBattleSubState.Battle, game.CurrentTacticalSubState);
                Assert.Equal(0, game.LiveBattleState.RoundCount);
                Assert.Equal("Muhafiz,Topcu", Types(game.LiveBattleState.Attacker));
                FightToTheEnd(game);
                Tick(game);
                Click(primary);
                // Index 1 goes back to setup, and the edited roster is kept.
                Click(TacticalBattleLayout.GetResultActionButtonRect(modal, 1, 4, false));
                Assert.Equal(WorldGame.TacticalBattleSubState.Setup, game.CurrentTacticalSubState);
                Assert.Equal("Muhafiz,Topcu", Types(game.TacticalAttackerRoster));
                Click(StartButton(bottom));
                FightToTheEnd(game);
                Tick(game);
                Click(primary);
                // Index 3 leaves for the main menu.
                Click(TacticalBattleLayout.GetResultActionButtonRect(modal, 3, 4, false));
                Assert.Equal(ScreenState.MainMenu, game.screenState);
            }
        }

        [Fact]
        public void DetailsLogFollowsTheNewestClash()
        {
            using (GameHost host = NewHost())
            {
                WorldGame game = host.Start();
                // Six Muhafız a side: twelve rounds.
                game.TacticalAttackerRoster = new TacticalRoster(Enumerable.Repeat(TacticalUnitType.Muhafiz, 6));
                game.TacticalDefenderRoster = new TacticalRoster(Enumerable.Repeat(TacticalUnitType.Muhafiz, 6));
                game.screenState = ScreenState.TacticalBattle;
                game.StartTacticalBattle();
                for (int i = 0; i < 11; i++)
                {
                    Assert.True(game.ExecuteClashStep());
                    // Each clash needs its presentation ticked before the next step is accepted.
                    Tick(game);
                }
                Click(Control(3));
                // The twelfth clash is added while the details modal is open. The frame after it
                // must have scrolled the log down from the top.
                Assert.True(game.ExecuteClashStep());
                Engine.RunFrame();
                Assert.True(Field<Vector2>(game, "tacticalModalScroll").y > 0f, "the combat log stays on its oldest rounds");
            }
        }

        [Fact]
        public void MapMatchFightsTheHumanTurnAndTheComputerTurnEnds()
        {
            using (GameHost host = NewHost())
            {
                WorldGame game = StartMapMatch(host);
                MatchState s = game.Model.State;
                // Enter deploys one unit of the picked type, Taarruz until another is picked.
                int first = game.Model.Map.regions.Last(r => s.owners[r.id] == 0).id;
                game.SelectRegion(first);
                // With no type picked, Enter adds one Taarruz after the region's two starting
                // units.
                Engine.QueueEvent(new Event { type = EventType.KeyDown, keyCode = KeyCode.Return });
                Engine.RunFrame();
                Assert.Equal("Taarruz,Muhafiz,Taarruz", string.Join(",", s.tacticalArmies[first].units.Select(u => u.type)));
                (int a, int b) = DeployAndAttack(game);
                TacticalMapEngagement engagement = s.activeEngagement;
                // The whole attacking wave is the deployed Topcu, and it meets the target's two
                // starting units.
                Assert.Equal(6, engagement.attackingWave.Count);
                Assert.All(engagement.attackingWave, u => Assert.Equal(TacticalUnitType.Topcu, u.type));
                Assert.Equal(2, engagement.defendingWave.Count);

                // Nothing leaves the engagement before it is decided.
                Assert.False(game.TryTriggerAdvancePhase());
                game.ConfirmTacticalMapEngagementAndReturnToMap();
                Assert.Equal("Savaş henüz sonuçlanmadı.", game.ActiveMessage);
                Assert.Equal(ScreenState.TacticalBattle, game.screenState);

                FightToTheEnd(game);
                Assert.Equal(TacticalBattleOutcome.AttackerVictory, game.LiveBattleState.Outcome);
                Tick(game);
                // In a map engagement, the result is not moved on to by ticking; the screen stays
                // in the battle sub-state until it is confirmed.
                Assert.Equal(WorldGame.TacticalBattleSubState.Battle, game.CurrentTacticalSubState);
                // The surviving attackers by id, with their hit points, are recorded before the
                // result is written back to the map.
                var survivors = game.LiveBattleState.Attacker.Units.Where(u => u.IsAlive).ToDictionary(u => u.Id, u => u.CurrentHp);
                int sourceBefore = s.troops[a];
                game.ConfirmTacticalMapEngagementAndReturnToMap();

                // Written back: the target is taken by the survivors with their hit points; the advance is offered.
                Assert.Equal(ScreenState.Gameplay, game.screenState);
                Assert.Null(s.activeEngagement);
                Assert.Equal(0, s.owners[b]);
                Assert.Equal(survivors.Count, s.troops[b]);
                Assert.Equal(survivors.OrderBy(p => p.Key), s.tacticalArmies[b].units.ToDictionary(u => u.id, u => u.currentHp).OrderBy(p => p.Key));
                // The six attackers leave the source, whether they survived or not.
                Assert.Equal(sourceBefore - 6, s.troops[a]);
                Assert.Equal("advance", game.modal);
                Assert.Contains("fethedildi. " + survivors.Count + " birlik ilerledi.", game.ActiveMessage);
                // The advance moves one more unit from the source. The target then holds the
                // survivors plus one, its troop count matches its unit count, and no advance
                // source is left open.
                game.CompleteCaptureAdvance(1);
                Assert.Equal(0, s.advanceSource);
                Assert.Equal(survivors.Count + 1, s.tacticalArmies[b].units.Count);
                Assert.Equal(s.troops[b], s.tacticalArmies[b].units.Count);

                // Fortify once per turn.
                game.ClearModal();
                Assert.True(game.TryTriggerAdvancePhase());
                Assert.Equal(Phase.Fortify, s.phase);
                // The first unit in the target's list is the one that is moved. It arrives at the
                // end of the source's list.
                string moved = s.tacticalArmies[b].units[0].id;
                Assert.True(game.FortifyTactical(b, a, 1));
                Assert.Equal(moved, s.tacticalArmies[a].units.Last().id);
                // A second move in the same turn is refused with a message.
                Assert.False(game.FortifyTactical(b, a, 1));
                Assert.Equal("Bu tur zaten manevra yaptın.", game.ActiveMessage);

                // The computer's turn: deploy, attacks fought on the battle screen that return by themselves, end of turn.
                Assert.True(game.TryTriggerAdvancePhase());
                Assert.Equal(1, s.player);
                // Ticks run during the computer's turn until one of its attacks opens the battle
                // screen, within 15.
                Assert.True(host.RunUntil(() => { Tick(game, 4); return game.screenState == ScreenState.TacticalBattle; }, 15));
                // Paused, the computer's battle stands still.
                game.ToggleTacticalBotPause();
                int round = game.LiveBattleState.RoundCount;
                // While paused, ten frames with presentation ticks add no round and do not leave
                // the battle screen.
                for (int i = 0; i < 10; i++) { Engine.RunFrame(); Tick(game); }
                Assert.Equal(round, game.LiveBattleState.RoundCount);
                Assert.Equal(ScreenState.TacticalBattle, game.screenState);
                game.ToggleTacticalBotPause();
                // After unpausing, the rest of the computer's turn must finish within 30, with its
                // battles returning to the map by themselves.
                Assert.True(host.RunUntil(() => { Tick(game, 4); return s.player == 0; }, 30), "the computer's turn never ended");
                Assert.Equal(ScreenState.Gameplay, game.screenState);
                Assert.Null(s.activeEngagement);
                Assert.Equal(0, s.advanceSource);
                Assert.Contains(s.history, h => h.Contains("Bot Alfa, ") && h.Contains("yerleştirdi."));
                // One or two attack entries from the computer are allowed for the turn it just
                // played.
                Assert.InRange(s.history.Count(h => h.StartsWith("Tur " + (s.turn - 1) + " · Bot Alfa saldırıyor")), 1, 2);
                // In every region, the troop count must equal its number of units.
                Assert.All(game.Model.Map.regions, r => Assert.Equal(s.troops[r.id], s.tacticalArmies[r.id].units.Count));
            }
        }

        [Fact]
        public void ComputerTurnEndsWithFiveCardsAndEveryRegionAtTheCap()
        {
            using (GameHost host = NewHost())
            {
                WorldGame game = StartMapMatch(host);
                MatchState s = game.Model.State;
                int a = game.Model.Map.regions.First(r => s.owners[r.id] == 0).id;
                // The whole reserve goes into one region, so the human's draft has nothing left.
                Assert.True(game.DeployTacticalUnits(a, TacticalUnitType.Muhafiz, s.reserve));
                s.maxArmyPerTerritory = 10;
                // Every computer region is filled to the cap of 10, so none of them can take
                // another unit.
                foreach (Region r in game.Model.Map.regions.Where(r => s.owners[r.id] == 1))
                {
                    while (s.tacticalArmies[r.id].units.Count < 10) s.tacticalArmies[r.id].units.Add(new TacticalMapUnit(TacticalUnitType.Muhafiz));
                    s.troops[r.id] = 10;
                }
                // Five cards in the computer's hand, so a trade can be made.
                game.Model.Hand(1).AddRange(new[] { 0, 1, 2, 0, 1 });
                // Three advances end the human's draft, attack and fortify phases and pass the
                // turn to player 1.
                for (int i = 0; i < 3; i++) Assert.True(game.TryTriggerAdvancePhase());
                Assert.Equal(1, s.player);
                Assert.True(host.RunUntil(() => { Tick(game, 4); return s.player == 0; }, 30), "the computer's turn never ended");
                Assert.Contains(s.history, h => h.Contains("3 kart takas edildi"));
                Assert.Contains(s.history, h => h.Contains("Tüm bölgeler asker sınırında (10)."));
            }
        }

        [Fact]
        public void ComputerFortifiesPastAFrontRegionAtTheCap()
        {
            using (GameHost host = NewHost())
            {
                WorldGame game = StartMapMatch(host);
                MatchState s = game.Model.State;
                // The computer holds every region but the first; the first front facing it is full.
                int human = game.Model.Map.regions[0].id;
                // Only the first region stays with the human. Its neighbours are the computer's
                // fronts, and the test needs at least two of them.
                foreach (Region r in game.Model.Map.regions) s.owners[r.id] = r.id == human ? 0 : 1;
                Region[] fronts = game.Model.Map.regions.Where(r => r.neighbors.Contains(human)).ToArray();
                s.maxArmyPerTerritory = 3;
                // The first front already has its two starting units, so one more brings it to the
                // cap of 3.
                s.tacticalArmies[fronts[0].id].units.Add(new TacticalMapUnit(TacticalUnitType.Muhafiz));
                s.troops[fronts[0].id] = 3;
                s.reserve = 0;
                s.player = 1;
                // The turn is handed to the computer straight in its fortify phase, with nothing
                // in reserve.
                s.phase = Phase.Fortify;
                Assert.True(host.RunUntil(() => { Tick(game, 4); return s.player == 0; }, 30), "the computer's turn never ended");
                // The second front ends at the cap, so the move went past the first front, which
                // was already full.
                Assert.Equal(3, s.troops[fronts[1].id]);
            }
        }

        [Fact]
        public void ConquestsWithoutAnAdvanceShowOnTheMapAndTheLastOneWins()
        {
            using (GameHost host = NewHost())
            {
                WorldGame game = StartMapMatch(host);
                MatchState s = game.Model.State;
                Region[] regions = game.Model.Map.regions;
                int c = regions[0].id, d = regions[0].neighbors[0];
                // a and its neighbour b are picked away from c and d, so the two fights do not
                // share a region.
                Region source = regions.First(r => r.id != c && r.id != d && r.neighbors.Any(n => n != c && n != d));
                int a = source.id, b = source.neighbors.First(n => n != c && n != d);
                // The computer keeps two regions, each held by one Taarruz with 1 hit point.
                foreach (Region r in regions) s.owners[r.id] = r.id == b || r.id == c ? 1 : 0;
                foreach (int e in new[] { b, c })
                {
                    // The Muhafiz at index 1 is removed, leaving the Taarruz at index 0 alone,
                    // with 1 hit point.
                    s.tacticalArmies[e].units.RemoveAt(1);
                    s.tacticalArmies[e].units[0].currentHp = 1;
                    s.troops[e] = 1;
                }
                // The whole reserve goes to d, which later attacks c.
                Assert.True(game.DeployTacticalUnits(d, TacticalUnitType.Topcu, s.reserve));
                Assert.True(game.TryTriggerAdvancePhase());

                // Two units attack: the survivor takes the region and one stays, so there is nothing to advance.
                game.StartTacticalMapAttack(a, b);
                // a has only its two units, and one must stay, so a single unit attacks.
                Assert.Single(s.activeEngagement.attackingWave);
                FightToTheEnd(game);
                game.ConfirmTacticalMapEngagementAndReturnToMap();
                Assert.Equal(0, s.owners[b]);
                Assert.Equal(1, s.troops[a]);
                // With one unit left in a, no advance dialog opens and no advance source is
                // recorded.
                Assert.Equal("", game.modal);
                Assert.Equal(0, s.advanceSource);
                MapFeedback conquest = Field<MapFeedback>(game, "lastFeedback");
                Assert.Equal(FeedbackKind.Conquest, conquest.kind);
                // A start time below zero would mean the conquest was never shown on the map.
                Assert.True(conquest.started >= 0f, "the conquest is never shown on the map");

                game.StartTacticalMapAttack(d, c);
                FightToTheEnd(game);
                game.ConfirmTacticalMapEngagementAndReturnToMap();
                // Taking c leaves the computer with no region, so the human wins and the match
                // ends.
                Assert.Equal(0, s.winner);
                Assert.Equal(Phase.Finished, s.phase);
                Assert.Equal("victory", game.modal);
                Assert.Equal(0, s.advanceSource);
                Assert.True(Field<MapFeedback>(game, "lastFeedback").started >= 0f);
            }
        }

        [Fact]
        public void OpenEngagementIsSavedAndResumedAfterARestart()
        {
            using (GameHost host = NewHost())
            {
                WorldGame game = StartMapMatch(host);
                (int a, int b) = DeployAndAttack(game);
                // Two rounds are fought, with a tick in between, because the second step is
                // refused while the first clash is still playing.
                Assert.True(game.ExecuteClashStep());
                Tick(game);
                Assert.True(game.ExecuteClashStep());
                // Hit points of the attackers followed by the defenders, in the same order as the
                // check after the restart.
                int[] hp = game.LiveBattleState.Attacker.Units.Concat(game.LiveBattleState.Defender.Units).Select(u => u.CurrentHp).ToArray();
                string file = game.TacticalSavePath;
                Assert.EndsWith("world-match-tactical.json", file);
                TacticalMapEngagement saved = JsonUtility.FromJson<MatchState>(System.IO.File.ReadAllText(file)).activeEngagement;
                // The open engagement is saved to disk with the number of rounds already fought.
                Assert.Equal(2, saved.currentRound);

                // Recorded rounds that do not replay are refused, and the save is kept as it is.
                saved.currentRound = 1;
                game.RehydrateTacticalEngagement(saved);
                Assert.Equal("saveError", game.modal);
                Assert.Equal("Kayıtlı savaş verileri tutarsız. Kayıt korundu.", game.ActiveMessage);

                // Destroying the object and running a frame closes the game. Starting again loads
                // the save from disk.
                Object.Destroy(game.gameObject);
                Engine.RunFrame();
                WorldGame again = host.Start();
                Engine.RunFrame();
                Assert.Equal(ScreenState.TacticalBattle, again.screenState);
                Assert.Equal(WorldGame.TacticalBattleSubState.Battle, again.CurrentTacticalSubState);
                Assert.Equal("Kayıtlı harita savaşına devam ediyorsun.", again.ActiveMessage);
                Assert.Equal(2, again.LiveBattleState.RoundCount);
                Assert.Equal(hp, again.LiveBattleState.Attacker.Units.Concat(again.LiveBattleState.Defender.Units).Select(u => u.CurrentHp).ToArray());
                // The resumed battle is in the same round with the same hit points, and its
                // presentation holds the last result.
                Assert.Equal(WorldGame.TacticalClashVisualPhase.HoldingResult, again.VisualPhase);
                FightToTheEnd(again);
                again.ConfirmTacticalMapEngagementAndReturnToMap();
                Assert.Equal(ScreenState.Gameplay, again.screenState);
                Assert.Equal(0, again.Model.State.owners[b]);
                // Once confirmed, the saved engagement has an empty id, which marks it as closed.
                Assert.Equal("", JsonUtility.FromJson<MatchState>(System.IO.File.ReadAllText(file)).activeEngagement.engagementId);

                // After one more restart the closed engagement does not hold the turn.
                Object.Destroy(again.gameObject);
                Engine.RunFrame();
                WorldGame third = host.Start();
                Engine.RunFrame();
                Assert.Equal(ScreenState.Gameplay, third.screenState);
                third.ClearModal();
                // After a restart, the closed engagement must not block the phase advance; the
                // attack phase moves on to fortify.
                Assert.True(third.TryTriggerAdvancePhase());
                Assert.Equal(Phase.Fortify, third.Model.State.phase);
            }
        }

        [Fact]
        public void RefusalsLeaveTheGameAsItWas()
        {
            using (GameHost host = NewHost())
            {
                WorldGame game = StartMapMatch(host);
                MatchState s = game.Model.State;
                // a must border both a region of the human and a region of someone else, so both
                // refusals can be tried from it.
                int a = game.Model.Map.regions.First(r => s.owners[r.id] == 0 && r.neighbors.Any(n => s.owners[n] == 0) && r.neighbors.Any(n => s.owners[n] != 0)).id;
                int own = game.Model.Region(a).neighbors.First(n => s.owners[n] == 0);
                int enemy = game.Model.Region(a).neighbors.First(n => s.owners[n] != 0);
                int reserve = s.reserve;

                // A region at 9 of a cap of 10 takes one unit and no more; no deploy over the reserve or on an enemy.
                s.maxArmyPerTerritory = 10;
                while (s.tacticalArmies[a].units.Count < 9) s.tacticalArmies[a].units.Add(new TacticalMapUnit(TacticalUnitType.Muhafiz));
                s.troops[a] = 9;
                // Starting from 9 with a cap of 10: 2 more would make 11, so it is refused; 1
                // makes 10 and is accepted; a further 1 is refused at the cap.
                Assert.False(game.DeployTacticalUnits(a, TacticalUnitType.Taarruz, 2));
                Assert.True(game.DeployTacticalUnits(a, TacticalUnitType.Taarruz, 1));
                Assert.False(game.DeployTacticalUnits(a, TacticalUnitType.Taarruz, 1));
                // Only reserve − 1 is left, so asking for the full reserve is refused.
                Assert.False(game.DeployTacticalUnits(own, TacticalUnitType.Taarruz, reserve));
                Assert.False(game.DeployTacticalUnits(enemy, TacticalUnitType.Taarruz, 1));
                // Only the one accepted unit left the reserve. The neighbour still has just its
                // two starting units.
                Assert.Equal(reserve - 1, s.reserve);
                Assert.Equal(10, s.tacticalArmies[a].units.Count);
                Assert.Equal(2, s.tacticalArmies[own].units.Count);

                // An attack before the attack phase, and on an own region.
                game.StartTacticalMapAttack(a, enemy);
                Assert.Equal("Saldırı aşamasına geç.", game.ActiveMessage);
                s.maxArmyPerTerritory = 2 + s.reserve; // a deal with a continent bonus gives more than the cap of 10 takes
                // The rest of the reserve must be placed before the phase can advance to the
                // attack.
                Assert.True(game.DeployTacticalUnits(own, TacticalUnitType.Taarruz, reserve - 1));
                Assert.True(game.TryTriggerAdvancePhase());
                // The target belongs to the human, so the attack is refused. The game stays on the
                // map with no engagement.
                game.StartTacticalMapAttack(a, own);
                Assert.Equal("Rakibin bölgesini hedef seç.", game.ActiveMessage);
                Assert.Equal(ScreenState.Gameplay, game.screenState);
                Assert.Null(s.activeEngagement);
            }
        }

        [Fact]
        public void EmptyRosterCannotStartABattle()
        {
            using (GameHost host = NewHost())
            {
                WorldGame game = host.Start();
                game.screenState = ScreenState.TacticalBattle;
                game.InitializeTacticalBattleForUi();
                Engine.RunFrame();
                (Rect presets, Rect bottom, Rect left) = SetupRects();
                // Deleting the only card in the default roster leaves it empty, and the setup
                // shows an error.
                Click(TacticalBattleLayout.GetUnitCardDeleteRect(new Rect(left.x + 12f, left.y + 116f, left.width - 40f, 64f)));
                Assert.Equal(0, game.TacticalAttackerRoster.UnitCount);
                Assert.Equal("Kadro boş olamaz (en az 1 birlik gerekli).", Field<string>(game, "tacticalErrorMessage"));
                Click(StartButton(bottom));
                // The start button does nothing for an empty roster: the screen stays in setup and
                // no battle state is made.
                Assert.Equal(WorldGame.TacticalBattleSubState.Setup, game.CurrentTacticalSubState);
                Assert.Null(game.LiveBattleState);
            }
        }
    }
}
