/*
 * Plays through WorldGame frame by frame on the Engine, feeding input as queued events and
 * checking the model, the open modal, the message shown and the files on disk. Each case wraps a
 * GameHost, and Click, Key and Esc run exactly one frame after queueing, so the next assertion
 * sees that frame's effect. Dice are fixed by giving WorldModel a roll function that reads faces
 * from a queue. Waits are cut by zeroing the game's timer fields. Positions are staged by writing
 * MatchState directly, and Saved reloads the file to show an action was written, not only held in
 * memory.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace BraleMex.Tests
{
    /// <summary>
    /// Local play through WorldGame as the host starts it. Buttons only the drawing code offers are
    /// clicked at their 1600×900 design positions (dialogs at (400, 125), the battle at (160, 72)).
    /// </summary>
    public class LocalMatchTests
    {
        /// <summary>
        /// Down and up at one point before a single frame, so the button sees a whole click within
        /// that frame.
        /// </summary>
        static void Click(Vector2 p)
        {
            Engine.QueueEvent(new UnityEngine.Event { type = EventType.MouseDown, mousePosition = p });
            Engine.QueueEvent(new UnityEngine.Event { type = EventType.MouseUp, mousePosition = p });
            Engine.RunFrame();
        }

        static void Click(Rect r) => Click(r.center);
        /// <summary>
        /// Dialog coordinates are offsets from the corner at (400, 125): DialogClick(209, 532)
        /// clicks (609, 657).
        /// </summary>
        static void DialogClick(float x, float y) => Click(new Vector2(400f + x, 125f + y));
        /// <summary>
        /// Battle rects are relative to the panel at (160, 72): Rect(28, 460, 744, 54) is clicked
        /// at its centre (400, 487) plus that, (560, 559).
        /// </summary>
        static void BattleClick(Rect r) => Click(r.center + new Vector2(160f, 72f));

        static void Key(KeyCode key)
        {
            Engine.QueueEvent(new UnityEngine.Event { type = EventType.KeyDown, keyCode = key });
            Engine.QueueEvent(new UnityEngine.Event { type = EventType.KeyUp, keyCode = key });
            Engine.RunFrame();
        }

        static void Faces(Queue<int> faces, params int[] f) => f.ToList().ForEach(faces.Enqueue);

        static void Esc()
        {
            Engine.PressKey(KeyCode.Escape);
            Engine.RunFrame();
        }

        /// <summary>Quits the running game and starts it again on the same profile folder.</summary>
        static WorldGame Restart(GameHost host)
        {
            // After Reset the persistent path is set again to the same profile folder; the
            // data-directory override and manifest URL are process-wide and still set by the host.
            Engine.Reset();
            Engine.PersistentDataPath = Path.Combine(host.Profile, "persistent");
            Engine.Start(new[] { "-batchmode" });
            return host.Start();
        }

        static MatchConfig OneVsOne() => MatchConfig.Create1v1(0, 0, "Ada");

        /// <summary>
        /// Reads the save back from disk, so a match with the model shows the action was written.
        /// </summary>
        static MatchState Saved(WorldGame g) => WorldSave.Load(g.CurrentSavePath, g.CurrentMap).state;

        /// <summary>Starts a match from the config; with <paramref name="faces"/>, on a model whose dice come from it (1 when empty).</summary>
        static WorldGame StartMatch(GameHost host, MatchConfig config, Queue<int> faces = null)
        {
            WorldGame game = host.Start();
            // The model is swapped in before the match begins so the match runs on it; only
            // six-sided rolls read the queue, face f giving f - 1, and an empty queue gives 0.
            if (faces != null) game.Model = new WorldModel(game.CurrentMap, n => n == 6 && faces.Count > 0 ? faces.Dequeue() - 1 : 0);
            game.BeginTeamMatch(config);
            Assert.True(host.RunUntil(() => game.screenState == ScreenState.Gameplay && game.Model.State.playerNames != null));
            return game;
        }

        /// <summary>Runs frames with the computer's pauses and result holds cut short; a human defender stops the meter with Space.</summary>
        static int PlayComputerTurns(GameHost host, WorldGame game)
        {
            int defended = 0;
            Assert.True(host.RunUntil(() =>
            {
                // The human defends when the battle waits in DefenderPreRoll with no battle made
                // yet; Space stops the meter, and the battle must exist after that frame.
                if (game.modal == "battle" && game.BattleFlowForTest == WorldGame.BattleFlowState.DefenderPreRoll && game.CurrentBattle == null)
                {
                    Key(KeyCode.Space);
                    Assert.NotNull(game.CurrentBattle);
                    defended++;
                }
                // Zeroed on every check so the computer never waits for its next move or for a
                // battle's reveal and result hold; the loop ends when its turn is over, within 30
                // seconds.
                game.NextAiTimeForTest = 0f;
                game.BattleRevealAt = game.BattleResultUntil = 0f;
                return !game.ComputerTurn;
            }, 30f));
            return defended;
        }

        /// <summary>An own region with an enemy neighbour, and that neighbour.</summary>
        static (int source, int target) Front(WorldGame g)
        {
            // Regions are tried from most troops down, so the strongest own region with an enemy
            // neighbour is chosen, paired with its first enemy neighbour in map order; (-1, -1)
            // when none.
            MatchState s = g.Model.State;
            foreach (Region r in g.CurrentMap.regions.OrderByDescending(r => s.troops[r.id]))
                if (s.owners[r.id] == s.player)
                    foreach (int n in r.neighbors)
                        if (g.Model.IsEnemy(n)) return (r.id, n);
            return (-1, -1);
        }

        /// <summary>Draft: places the whole reserve on the front region.</summary>
        static int PlaceAll(WorldGame g)
        {
            int source = Front(g).source;
            // MoveAmount is set to the whole reserve; the placement must succeed and leave none,
            // and the chosen region is returned.
            g.SelectRegion(source);
            g.MoveAmount = g.Model.State.reserve;
            Assert.True(g.TryTriggerPlace());
            Assert.Equal(0, g.Model.State.reserve);
            return source;
        }

        [Fact]
        public void MenuHelpSettingsAndExitWithSave()
        {
            using (GameHost host = new GameHost())
            {
                WorldGame game = host.Start();
                Click(WorldGame.GetMainMenuOynaRect());
                Assert.True(host.RunUntil(() => game.showPlayOptions));
                Click(WorldGame.GetMainMenuChoiceBackRect());
                Assert.False(game.showPlayOptions);
                // Back closes the play options just as the back button does.
                game.showPlayOptions = true;
                game.HandleBack();
                Assert.False(game.showPlayOptions);

                Click(WorldGame.GetMainMenuHelpRect());
                Assert.Equal("help", game.modal);
                // One click inside the help dialog, then Escape: afterwards no modal is open.
                DialogClick(682, 531);
                Esc();
                Assert.Equal("", game.modal);

                // Settings: reduced motion on, "Ayarları Uygula" writes the file; the next start reads it.
                Click(WorldGame.GetMainMenuSettingsRect());
                Assert.Equal("settings", game.modal);
                DialogClick(674, 163);
                // Turns reduced motion on and applies, which closes the dialog and writes
                // world-preferences.json in the profile folder.
                DialogClick(209, 509);
                Assert.Equal("", game.modal);
                Assert.Equal("Oyun ayarları uygulandı.", game.ActiveMessage);
                // Spaces are removed before the check so the JSON layout does not matter.
                Assert.Contains("\"reducedMotion\":true", File.ReadAllText(Path.Combine(host.Profile, "world-preferences.json")).Replace(" ", ""));
                // A fresh start on the same profile must read the setting back.
                game = Restart(host);
                Assert.True(game.IsReducedMotion);

                // The setup screen and the Back key.
                game.TriggerMenuOptionSameDevice();
                Assert.True(host.RunUntil(() => game.screenState == ScreenState.Setup));
                // Escape on the setup screen returns to the main menu.
                Esc();
                Assert.Equal(ScreenState.MainMenu, game.screenState);

                Click(WorldGame.GetMainMenuExitRect());
                // The exit button asks the Engine to quit.
                Assert.True(Engine.QuitRequested);
            }
        }

        [Fact]
        public void WholeTurnAgainstTheComputer()
        {
            using (GameHost host = new GameHost())
            {
                var faces = new Queue<int>();
                MatchConfig config = OneVsOne();
                // Each region holds at most 10 troops in this match.
                config.maxArmyPerTerritory = 10;
                WorldGame game = StartMatch(host, config, faces);
                MatchState s = game.Model.State;
                // A new match opens on the handoff dialog, closed here before play.
                Assert.Equal("handoff", game.modal);
                game.CloseModal();

                // Draft: an enemy region is refused; the reserve goes to the front; every action is saved.
                int enemy = game.CurrentMap.regions.First(r => s.owners[r.id] == 1).id;
                // Placing on an enemy region is refused with a message naming the bot.
                game.SelectRegion(enemy);
                Assert.Equal("Burası rakip (Bot Alfa) bölgesi. Yalnızca kendi veya yaşayan müttefikinin bölgelerine takviye yapabilirsin.", game.ActiveMessage);
                int source = PlaceAll(game);
                // Source ends at 9, and the save already shows an empty reserve.
                Assert.Equal(9, s.troops[source]);
                Assert.Equal(0, Saved(game).reserve);
                Assert.True(game.TryTriggerAdvancePhase());

                // Attack: an own region is no target; the forecast's "Bir kez zar at" rolls, the attacker loses.
                int target = Front(game).target;
                // Setting TargetRegion to another own region skips selection, and the attack is
                // still refused.
                game.SelectRegion(source);
                game.TargetRegion = game.CurrentMap.regions.First(r => s.owners[r.id] == 0 && r.id != source).id;
                Assert.False(game.TryTriggerAttack());
                Assert.Equal("Rakibin bölgesini hedef seç.", game.Model.AttackError(source, game.TargetRegion));
                game.SelectRegion(target);
                // The forecast dialog is opened by setting modal; its button at (209, 532) rolls
                // the queued faces 1, 1, 1, 6, 6 and the attacker loses 2.
                game.modal = "forecast";
                Faces(faces, 1, 1, 1, 6, 6);
                DialogClick(209, 532);
                Assert.Equal("battle", game.modal);
                Assert.Equal(2, game.CurrentBattle.lostAttack);
                // Back skips the reveal; "TEKRAR ZAR AT" during the result hold: the target falls.
                game.HandleBack();
                // One frame after Back reaches the Result state.
                Engine.RunFrame();
                Assert.Equal(WorldGame.BattleFlowState.Result, game.BattleFlowForTest);
                Faces(faces, 6, 6, 6, 1, 1);
                // With 6, 6, 6, 1, 1 queued, the re-roll during the hold takes the target.
                BattleClick(BattleLayout.GetOceanLeftActionRect());
                Assert.Equal(0, s.owners[target]);

                // Capture advance opens when the result hold ends.
                game.BattleRevealAt = game.BattleResultUntil = 0f;
                // With both timers zeroed, two frames end the result hold and open the capture
                // advance.
                Engine.RunFrame();
                Engine.RunFrame();
                Assert.Equal("advance", game.modal);
                // Source had 9 and lost 2 in the first roll; the remaining 7 end as 4 on the
                // target and 3 on the source after one extra troop is advanced.
                game.CompleteCaptureAdvance(1);
                Assert.Equal(4, s.troops[target]);
                Assert.Equal(3, s.troops[source]);
                Assert.Equal(4, Saved(game).troops[target]);

                // A series ("Seri saldırı") stops once the edge is gone; its result leads back to the forecast.
                (int a, int b) = Front(game);
                // The face queue is empty now, so every die in the series shows 1.
                game.SelectRegion(a);
                game.SelectRegion(b);
                Click(GameplayLayout.GetSidebarSecondaryLeftRect(1600f, 900f));
                // The series button asks for 5 rounds, and the target is not taken.
                Assert.Equal(5, game.CurrentBattle.requestedRounds);
                Assert.False(game.CurrentBattle.captured);
                // The result's button leads back to the forecast, which is then closed.
                BattleClick(new Rect(28, 460, 744, 54));
                Assert.Equal("forecast", game.modal);
                game.CloseModal();

                // Fortify: over the cap is refused with the game's message; the route dialog moves troops.
                Assert.True(game.TryTriggerAdvancePhase());
                game.SelectRegion(target);
                game.SelectRegion(source);
                game.MoveAmount = 3;
                // Moving 3 is refused, and the message quotes MaxFortifyAmount for the same pair.
                Assert.False(game.TryTriggerFortify());
                Assert.Equal("Bu hedefe en fazla " + game.Model.MaxFortifyAmount(target, source) + " asker aktarabilirsin.", game.ActiveMessage);
                // In fortify the same sidebar button opens the route dialog; its button at (400,
                // 533) moves troops so the source ends at 4 and the save marks the turn fortified.
                Click(GameplayLayout.GetSidebarSecondaryLeftRect(1600f, 900f));
                Assert.Equal("route", game.modal);
                DialogClick(400, 533);
                Assert.Equal(4, s.troops[source]);
                Assert.True(Saved(game).fortified);

                // End of turn: the computer plays, attacks the human defender, and hands back.
                Assert.True(game.TryTriggerAdvancePhase());
                Assert.True(game.ComputerTurn);
                // At least one computer attack hit the human, who stopped the meter; then play
                // returns to player 0 in Draft, the history names the bot, and the handoff dialog
                // is up.
                Assert.True(PlayComputerTurns(host, game) > 0);
                Assert.Equal(0, s.player);
                Assert.Equal(Phase.Draft, s.phase);
                Assert.Contains(s.history, h => h.Contains("Bot Alfa"));
                Assert.Equal("handoff", game.modal);
                game.CloseModal();

                // Card trade: "Uygun üçlüyü seç", then "3 kartı takas et".
                s.redCards.AddRange(new[] { 0, 1, 2 });
                // One card of each kind goes into redCards; in the cards dialog (620, 441) picks
                // the set and (400, 498) trades it, raising the reserve in memory and in the save.
                int reserve = s.reserve;
                Click(GameplayLayout.GetCardsButtonRect(900f));
                Assert.Equal("cards", game.modal);
                DialogClick(620, 441);
                DialogClick(400, 498);
                Assert.Equal("", game.modal);
                Assert.True(s.reserve > reserve);
                Assert.Equal(s.reserve, Saved(game).reserve);

                // History, income and the overview draw over the match.
                Click(GameplayLayout.GetHistoryButtonRect(900f));
                Assert.Equal("history", game.modal);
                game.CloseModal();
                Click(GameplayLayout.GetIncomeButtonRect(1600f, 900f));
                Assert.Equal("income", game.modal);
                // The overview is opened by setting modal and drawn for one frame; its button at
                // (400, 520) leads back to income.
                game.modal = "overview";
                Engine.RunFrame();
                DialogClick(400, 520);
                Assert.Equal("income", game.modal);
            }
        }

        [Fact]
        public void SkillCardMatchRollsThroughTheTimingMeter()
        {
            using (GameHost host = new GameHost())
            {
                var faces = new Queue<int>();
                WorldGame game = host.Start();
                // The dice model is set before the match is chosen from the setup screen.
                game.Model = new WorldModel(game.CurrentMap, n => n == 6 && faces.Count > 0 ? faces.Dequeue() - 1 : 0);
                game.TriggerMenuOptionSameDevice();
                Assert.True(host.RunUntil(() => game.screenState == ScreenState.Setup));
                // "★ Beceri Kartları Denemesi (1v1 Prototip)"
                Click(new Rect(88, 844, 440, 38));
                Assert.True(host.RunUntil(() => game.screenState == ScreenState.Gameplay));
                MatchState s = game.Model.State;
                Assert.True(s.isCombatCardPrototypeMatch);
                game.CloseModal();
                PlaceAll(game);
                game.TryTriggerAdvancePhase();
                (int a, int b) = Front(game);
                game.SelectRegion(a);
                game.SelectRegion(b);
                // In this match the attack opens in PreRoll with no battle yet: nothing is rolled
                // until the meter is stopped.
                Assert.True(game.TryTriggerAttack());
                Assert.Equal(WorldGame.BattleFlowState.PreRoll, game.BattleFlowForTest);
                Assert.Null(game.CurrentBattle);
                // "2 ZAR", the Focus card, the Precision card in its place, then Space stops the meter and rolls.
                BattleClick(new Rect(138, 314, 78, 30));
                Assert.Equal(2, game.ChosenAttackDiceForTest);
                BattleClick(new Rect(312, 314, 140, 30));
                Assert.Equal(CombatCardType.Focus, game.activeCombatCard);
                // Picking Precision after Focus replaces it as the active card.
                BattleClick(new Rect(462, 314, 145, 30));
                Assert.Equal(CombatCardType.Precision, game.activeCombatCard);
                Faces(faces, 6, 6, 1, 1);
                // Space stops the meter and rolls with 6, 6, 1, 1 queued: two base attack dice,
                // the defender loses 2, and the stocks then read 1 Focus and 0 Precision.
                Key(KeyCode.Space);
                Assert.NotNull(game.CurrentBattle);
                Assert.Equal(2, game.CurrentBattle.baseAttackDice.Length);
                Assert.Equal(1, game.GetPlayerFocusStock(0));
                Assert.Equal(0, game.GetPlayerPrecisionStock(0));
                Assert.Equal(2, game.CurrentBattle.lostDefense);
            }
        }

        [Fact]
        public void VictoryThenATwoPersonMatchOnOneDevice()
        {
            using (GameHost host = new GameHost())
            {
                var faces = new Queue<int>();
                WorldGame game = StartMatch(host, OneVsOne(), faces);
                MatchState s = game.Model.State;
                game.CloseModal();
                PlaceAll(game);
                game.TryTriggerAdvancePhase();
                (int a, int b) = Front(game);
                // Every region but b goes to player 0 and b keeps one troop, so taking it ends the
                // match.
                foreach (Region r in game.CurrentMap.regions) s.owners[r.id] = r.id == b ? 1 : 0;
                s.troops[b] = 1;
                game.SelectRegion(a);
                game.SelectRegion(b);
                Faces(faces, 6, 6, 6, 1);
                Assert.True(game.TryTriggerAttack());
                // The winner is set inside TryTriggerAttack, before any frame runs.
                Assert.Equal(0, s.winner);
                game.BattleRevealAt = game.BattleResultUntil = 0f;
                Engine.RunFrame();
                Engine.RunFrame();
                Assert.Equal("victory", game.modal);
                // A finished match is no longer offered to continue.
                game.RefreshSaveCache();
                // After the win the classic save is not offered to resume and is captioned as a
                // finished match.
                Assert.False(game.cachedClassicExists);
                Assert.Equal("Tamamlanmış maç", game.cachedClassicCaption);

                // "Yeni maç seçenekleri" → "Yönlendirmelerle bilgisayara karşı" keeps guides on when the settings turn them off.
                game.preferences.guideEnabled = false;
                // (400, 520) opens the new-match dialog and (400, 253) starts against the computer
                // with guides on though the preference is off; a winner of -1 shows the new match
                // is running.
                DialogClick(400, 520);
                Assert.True(host.RunUntil(() => game.modal == "new"));
                DialogClick(400, 253);
                Assert.True(host.RunUntil(() => game.Model.State.winner < 0));
                Assert.True(game.Model.State.guideEnabled);

                // "Aynı cihazda iki kişi" → "Kırmızı" → "İki kişilik maçı başlat".
                game.modal = "new";
                // (400, 329), (400, 294) and (400, 520) pick the two-person mode, the red colour
                // and the start.
                DialogClick(400, 329);
                Assert.True(host.RunUntil(() => game.modal == "localSetup"));
                DialogClick(400, 294);
                DialogClick(400, 520);
                Assert.True(host.RunUntil(() => game.modal == "handoff"));
                // A new match builds a new state object, so s is read again.
                s = game.Model.State;
                Assert.False(s.computerOpponent);
                Assert.Equal(0, s.player);
                game.CloseModal();
                // Three advances take the turn through attack and fortify to its end; player 1 is
                // human, so the handoff opens and the computer does not play.
                PlaceAll(game);
                game.TryTriggerAdvancePhase();
                game.TryTriggerAdvancePhase();
                Assert.True(game.TryTriggerAdvancePhase());
                Assert.Equal(1, s.player);
                Assert.Equal("handoff", game.modal);
                Assert.False(game.ComputerTurn);
            }
        }

        [Fact]
        public void TeamMatchesFromTheSetupScreen()
        {
            using (GameHost host = new GameHost())
            {
                WorldGame game = host.Start();
                game.TriggerMenuOptionSameDevice();
                Assert.True(host.RunUntil(() => game.screenState == ScreenState.Setup));
                Assert.Equal("2v2", game.setupConfig.preset);
                // Both team A seats made bots: "MAÇI BAŞLAT" does nothing.
                Click(MatchSetupLayout.GetSlotTypeButtonRect(0, 0, 0, 0));
                // Both team A seats are bots now, and the start button changes nothing over five
                // frames.
                Click(MatchSetupLayout.GetSlotTypeButtonRect(0, 0, 0, 1));
                Assert.Equal("En az bir insan oyuncu gerekli.", game.setupConfig.Validate(false));
                Click(MatchSetupLayout.GetMainActionRect(0, 0));
                for (int i = 0; i < 5; i++) Engine.RunFrame();
                Assert.Equal(ScreenState.Setup, game.screenState);
                // Seat 1 back to human with an emptied name; rules: bot level, Team A first, conquest limit, army cap.
                Click(MatchSetupLayout.GetSlotTypeButtonRect(0, 0, 0, 0));
                // The emptied name comes back as "Oyuncu 3" for player 2.
                game.setupConfig.slots[1].name = "";
                Click(MatchSetupLayout.GetRuleDifficultyRect(0, 0));
                Click(MatchSetupLayout.GetRuleFirstPlayerRect(0, 0));
                Click(MatchSetupLayout.GetRuleConquestLimitRect(0, 0));
                Click(MatchSetupLayout.GetRuleArmyCapRect(0, 0));
                Click(MatchSetupLayout.GetMainActionRect(0, 0));
                Assert.True(host.RunUntil(() => game.screenState == ScreenState.Gameplay));
                MatchState s = game.Model.State;
                // Only player 0 is human, with bot level -1, while the bots play at 2; one
                // conquest per turn and a cap of 10 come from the rule buttons.
                Assert.Equal(new[] { 0, 1, 0, 1 }, s.playerTeams);
                Assert.Equal(new[] { false, true, true, true }, s.playerIsBot);
                Assert.Equal(new[] { -1, 2, 2, 2 }, s.playerBotLevels);
                Assert.Equal(1, s.maxConquestsPerTurn);
                Assert.Equal(10, s.maxArmyPerTerritory);
                Assert.Equal("Oyuncu 3", game.Model.PlayerName(2));
                Assert.Equal("2v2 Takım Maçı · Tur 1", game.cachedSaveCaption);
                game.CloseModal();

                // A teammate's region is no target.
                PlaceAll(game);
                game.TryTriggerAdvancePhase();
                int mate = game.CurrentMap.regions.First(r => s.owners[r.id] == 2).id;
                game.SelectRegion(Front(game).source);
                // A teammate's region as target shows its owner in the refusal and leaves
                // TargetRegion at -1.
                game.SelectRegion(mate);
                Assert.Equal("Takım arkadaşının (Oyuncu 3) bölgesine saldıramazsın.", game.ActiveMessage);
                Assert.Equal(-1, game.TargetRegion);

                // 3v3 from its preset.
                game.TriggerMenuOptionSameDevice();
                Assert.True(host.RunUntil(() => game.screenState == ScreenState.Setup));
                // Preset button 2 selects 3v3, and the start waits for six players, three of them
                // bots.
                Click(MatchSetupLayout.GetPresetButtonRect(0, 0, 2));
                Assert.Equal("3v3", game.setupConfig.preset);
                Click(MatchSetupLayout.GetMainActionRect(0, 0));
                Assert.True(host.RunUntil(() => game.screenState == ScreenState.Gameplay && game.Model.State.playerCount == 6));
                Assert.Equal(3, game.Model.State.playerIsBot.Count(b => b));
                Assert.Equal("3v3 Takım Maçı · Tur 1", game.cachedSaveCaption);
            }
        }

        [Fact]
        public void DraftAidAndUnusableReserveInATeamMatch()
        {
            using (GameHost host = new GameHost())
            {
                MatchConfig config = MatchConfig.Create2v2(0, 0, "Ada");
                config.allowDraftAid = true;
                config.maxArmyPerTerritory = 10;
                // No face queue, so the real dice would roll; this case rolls none.
                WorldGame game = StartMatch(host, config);
                game.CloseModal();
                MatchState s = game.Model.State;
                int reserve = s.reserve;
                // Player 2 is player 0's teammate in 2v2.
                int[] mate = game.CurrentMap.regions.Where(r => s.owners[r.id] == 2).Select(r => r.id).ToArray();
                // Draft aid to the teammate, up to this turn's budget.
                game.SelectRegion(mate[0]);
                // The whole remaining aid budget goes to the teammate's first region.
                game.MoveAmount = game.Model.RemainingDraftAidBudget;
                Assert.True(game.TryTriggerDraftAid());
                // The aid comes out of player 0's reserve; the check expects 2 troops on that
                // region beforehand.
                Assert.Equal(2 + game.Model.DraftAidBudget, s.troops[mate[0]]);
                Assert.Equal(reserve - game.Model.DraftAidBudget, s.reserve);
                game.SelectRegion(mate[1]);
                // With the budget spent, selecting another teammate region only shows the budget
                // message.
                Assert.Equal("Bu tur müttefik yardım bütçeni (" + game.Model.DraftAidBudget + " asker) doldurdun.", game.ActiveMessage);

                // Every own region at the cap: the rest of the reserve is dropped.
                int[] own = game.CurrentMap.regions.Where(r => s.owners[r.id] == 0).Select(r => r.id).ToArray();
                // Every own region is set to the cap of 10, so nothing can be placed.
                foreach (int id in own) s.troops[id] = 10;
                game.SelectRegion(own[0]);
                Assert.Equal("Bu bölge azami asker kapasitesine (10) ulaştı. Başka bir bölge seç.", game.ActiveMessage);
                // The leftover reserve still blocks leaving Draft; discarding it empties the
                // reserve, moves to Attack and records the reason in the history.
                Assert.False(game.TryTriggerAdvancePhase());
                Assert.True(game.TryTriggerDiscardReserve());
                Assert.Equal(0, s.reserve);
                Assert.Equal(Phase.Attack, s.phase);
                Assert.Contains("Tüm bölgeler asker sınırında (10).", s.history[1]);
            }
        }

        [Fact]
        public void SaveLockAndBackupRecovery()
        {
            using (GameHost host = new GameHost())
            {
                WorldGame game = StartMatch(host, OneVsOne());
                game.CloseModal();
                string path = game.CurrentSavePath;
                int reserve = game.Model.State.reserve;
                // Another window holds the save: the placement is not written and the busy dialog opens.
                game.ReleaseSaveSession();
                // A second SaveSession on the .lock file holds the save while the game's own
                // session is released.
                var other = new SaveSession(path + ".lock");
                game.SelectRegion(Front(game).source);
                game.MoveAmount = 1;
                // The busy dialog stops the placement from being written, and the file keeps the
                // old reserve.
                game.TryTriggerPlace();
                Assert.Equal("saveBusy", game.modal);
                Assert.Equal(reserve, Saved(game).reserve);
                // "Yeniden dene" once it let go: the session reopens on the file as saved.
                other.Dispose();
                // "Yeniden dene" at (400, 370) reopens the session and reloads the file, so the
                // unsaved placement is gone from memory too.
                DialogClick(400, 370);
                Assert.Equal("", game.modal);
                Assert.Equal(reserve, game.Model.State.reserve);
                game.SelectRegion(Front(game).source);
                // With the lock free the placement is written, and a .bak copy now sits beside the
                // save.
                Assert.True(game.TryTriggerPlace());
                Assert.Equal(reserve - 1, Saved(game).reserve);
                Assert.True(File.Exists(path + ".bak"));

                // A damaged save: the next start continues from the .bak.
                File.WriteAllText(path, "{ bozuk");
                // With the main file damaged, the start resumes the match from the backup, keeping
                // the player's name.
                game = Restart(host);
                Assert.Equal(ScreenState.Gameplay, game.screenState);
                Assert.Equal("Ana kayıt okunamadı; sağlam yedekten maça dönüldü.", game.ActiveMessage);
                Assert.Equal("Ada", game.Model.State.player1Name);

                // Both damaged: the next start shows the save error and writes nothing; closing it offers a new match.
                File.WriteAllText(path, "{ bozuk");
                File.WriteAllText(path + ".bak", "{ bozuk");
                // With both copies damaged, the start leaves the file as it was and shows the save
                // error.
                game = Restart(host);
                Assert.True(game.UnresolvedSave);
                Assert.Equal("saveError", game.modal);
                Assert.Equal("{ bozuk", File.ReadAllText(path));
                // Closing the error offers a new match; starting one resolves the save, the new
                // file loads, and the damaged one is kept as world-match-v3.json.damaged-* in the
                // profile.
                game.CloseModal();
                Assert.True(host.RunUntil(() => game.modal == "new"));
                game.BeginTeamMatch(OneVsOne());
                Assert.True(host.RunUntil(() => !game.UnresolvedSave));
                Assert.NotNull(WorldSave.Load(path, game.CurrentMap).state);
                Assert.NotEmpty(Directory.GetFiles(host.Profile, "world-match-v3.json.damaged-*"));

                // A second window on the same save: the start shows the busy dialog, and Back quits.
                game.ReleaseSaveSession();
                // The lock is held across a restart, so the start shows the busy dialog, and Back
                // there quits.
                using (new SaveSession(path + ".lock"))
                {
                    game = Restart(host);
                    Assert.Equal("saveBusy", game.modal);
                    game.HandleBack();
                    Assert.True(Engine.QuitRequested);
                }
            }
        }

        [Fact]
        public void ResumesClassicAndTacticalSavesFromTheMenu()
        {
            using (GameHost host = new GameHost())
            {
                WorldGame game = StartMatch(host, OneVsOne());
                game.CloseModal();
                PlaceAll(game);
                // Back with no dialog open brings up the pause menu, where (400, 379) returns to
                // the main menu.
                game.HandleBack();
                DialogClick(400, 379);
                // Starting a tactical battle writes its own save at TacticalSavePath.
                game.TriggerMenuOptionTacticalBattle();
                Assert.True(host.RunUntil(() => game.screenState == ScreenState.Gameplay && game.Model.State.isTacticalBirlikMatch));
                Assert.True(File.Exists(game.TacticalSavePath));
                game.CloseModal();
                game.HandleBack();
                DialogClick(400, 379);
                // The menu offers the mode played last, with both saves present and the tactical
                // match's caption.
                Assert.Equal("tactical", game.ActiveLocalMode);
                Assert.True(game.cachedClassicExists && game.cachedTacticalExists);
                Assert.StartsWith("Taktik Birlikler (Yerel 1v1) · Tur 1", game.cachedSaveCaption);

                // "Klasik kayıtlı maça geç", then back to the tactical save.
                Click(WorldGame.GetMainMenuLocalLinkRect());
                // The menu link switches to the classic save, which kept its placed reserve of 0.
                Assert.True(host.RunUntil(() => game.screenState == ScreenState.Gameplay));
                Assert.False(game.Model.State.isTacticalBirlikMatch);
                Assert.Equal(0, game.Model.State.reserve);
                Assert.Equal("Kayıtlı maçına devam ediyorsun.", game.ActiveMessage);
                game.HandleBack();
                DialogClick(400, 379);
                // The classic mode is now the active one, and LoadLocalSaveFromMenu("tactical")
                // reopens the tactical match.
                Assert.Equal("classic", game.ActiveLocalMode);
                game.LoadLocalSaveFromMenu("tactical");
                Assert.True(host.RunUntil(() => game.screenState == ScreenState.Gameplay && game.Model.State.isTacticalBirlikMatch));
            }
        }

        [Fact]
        public void PauseMenuReturnsToTheMenuWithTheMatchSaved()
        {
            using (GameHost host = new GameHost())
            {
                WorldGame game = StartMatch(host, OneVsOne());
                game.CloseModal();
                PlaceAll(game);
                // Escape opens the pause menu and Back closes it; Back again with nothing open
                // brings it back for the click below.
                Esc();
                Assert.Equal("pause", game.modal);
                game.HandleBack();
                Assert.Equal("", game.modal);
                game.HandleBack();
                // "Ana menüye dön" saves and shows the match on the menu.
                DialogClick(400, 379);
                Assert.Equal(ScreenState.MainMenu, game.screenState);
                // The save is offered on the menu with both names and the turn.
                Assert.True(game.cachedSaveExists);
                Assert.Equal("Ada • Bot Alfa · Tur 1", game.cachedSaveCaption);
                Click(WorldGame.GetMainMenuResumeRect());
                Assert.True(host.RunUntil(() => game.screenState == ScreenState.Gameplay));
                // Resuming restores the match with its reserve still 0.
                Assert.Equal(0, game.Model.State.reserve);
                // "Oyundan çık" from the pause menu saves and quits.
                game.HandleBack();
                DialogClick(400, 441);
                Assert.True(Engine.QuitRequested);
            }
        }
    }
}
