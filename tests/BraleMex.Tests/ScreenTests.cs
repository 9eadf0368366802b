/*
 * Drives one game from the host through every screen and dialog, drawing three frames at each
 * stage and failing as soon as an error or exception has been logged. Each stage is reached by
 * setting public fields or calling the game's trigger and test hooks in a fixed order: menu,
 * setup, online lobby, a skill-card match with its battle stages and modal dialogs, the computer's
 * turn, victory, and then the stand-alone tactical battle. All stages share one exception list, so
 * the label passed to the assertion names the stage where the first failure showed.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace BraleMex.Tests
{
    /// <summary>
    /// Every screen and the gameplay dialogs run frames (OnGUI included) with no exception in the
    /// log, as the game started by the host.
    /// </summary>
    public class ScreenTests
    {
        [Fact]
        public void EveryScreenAndDialogDrawsWithoutAnException()
        {
            using (GameHost host = new GameHost())
            {
                var exceptions = new List<string>();
                // Both errors and exceptions are collected, each with its stack trace, so a screen
                // that only logs an error also fails.
                Application.logMessageReceived += (text, stack, type) => { if (type == LogType.Exception || type == LogType.Error) exceptions.Add(text + "\n" + stack); };
                WorldGame game = host.Start();
                // Three frames give each screen more than one layout and repaint pass. The list is
                // never cleared, so a stage can only pass when nothing has been logged since the
                // game started.
                void Frames(string where)
                {
                    for (int i = 0; i < 3; i++) Engine.RunFrame();
                    Assert.True(exceptions.Count == 0, where + ": " + string.Join("\n", exceptions));
                }

                Frames("MainMenu");
                game.showPlayOptions = true;
                Frames("MainMenu play options");
                game.TriggerMenuOptionSameDevice();
                Assert.True(host.RunUntil(() => game.screenState == ScreenState.Setup));
                Frames("Setup");
                game.TriggerMenuOptionOnline();
                Assert.True(host.RunUntil(() => game.screenState == ScreenState.OnlineLobby));
                Frames("OnlineLobby");

                // A skill-card match: the battle dialog in each of its stages, then the other dialogs.
                MatchConfig config = MatchConfig.Create1v1(0, 0, "Ada");
                config.isCombatCardPrototype = true;
                game.BeginTeamMatch(config);
                Assert.True(host.RunUntil(() => game.screenState == ScreenState.Gameplay && game.Model.State.isCombatCardPrototypeMatch));
                Frames("Gameplay handoff");
                game.CloseModal();
                MatchState s = game.Model.State;
                Frames("Gameplay");
                // The source is the first region held by player 0 that borders a region of player
                // 1. The target is one of those bordering enemy regions.
                int source = game.CurrentMap.regions.First(r => s.owners[r.id] == 0 && r.neighbors.Any(n => s.owners[n] == 1)).id;
                int target = game.Model.Region(source).neighbors.First(n => s.owners[n] == 1);
                // The counts are written straight into the state: 30 against 1, with nothing left
                // in reserve, before the phase is advanced and the attack is made.
                s.troops[source] = 30;
                s.troops[target] = 1;
                s.reserve = 0;
                game.TryTriggerAdvancePhase();
                game.SelectRegion(source);
                game.SelectRegion(target);
                // The forecast dialog is opened by naming it in the modal field, the same way the
                // later dialogs are opened.
                game.modal = "forecast";
                Frames("forecast");
                game.CloseModal();
                Assert.True(game.TryTriggerAttack());
                Frames("battle timing");
                // The timing meter is marked as stopped and the roll is forced, so the rolling
                // stage is drawn without any input.
                game.TimingMeterStoppedForTest = true;
                game.ExecuteBattleRollForTest();
                Frames("battle rolling");
                // A reveal time of zero lets the next frames draw the result stage at once.
                game.BattleRevealAt = 0f;
                Frames("battle result");
                // The attack is repeated, each roll followed by an immediate reveal, until the
                // battle reports the target captured.
                while (!game.CurrentBattle.captured)
                {
                    Assert.True(game.TryTriggerRepeatAttack());
                    game.ExecuteBattleRollForTest();
                    game.BattleRevealAt = 0f;
                    Frames("battle result");
                }
                game.OpenCaptureAdvance();
                Frames("advance");
                game.CompleteCaptureAdvance(1);
                // Each dialog key is drawn in turn on the same match state. Clearing the field
                // afterwards returns to the plain map.
                foreach (string modal in new[] { "cards", "income", "history", "overview", "pause", "settings", "help", "new", "localSetup", "handoff", "atlasTeams", "aiError", "exitWarning" })
                {
                    game.modal = modal;
                    Frames(modal);
                }
                game.modal = "";
                game.TryTriggerAdvancePhase();
                // The target now belongs to the human, so it is picked first and the source
                // second, which sets up the move drawn by the route dialog.
                game.SelectRegion(target);
                game.SelectRegion(source);
                game.modal = "route";
                Frames("route");
                game.CloseModal();

                // The computer's turn, with the defence stage of its attacks on the human.
                game.TryTriggerAdvancePhase();
                // Runs frames for at most 30 until the computer's turn ends. Whenever the flow
                // waits at the defender's pre-roll with no battle open, the defence stage is drawn
                // and the human's roll is forced.
                Assert.True(host.RunUntil(() =>
                {
                    if (game.BattleFlowForTest == WorldGame.BattleFlowState.DefenderPreRoll && game.CurrentBattle == null)
                    {
                        Frames("defence");
                        game.ExecuteBattleRollForTest();
                    }
                    // The computer's next-action time and the battle reveal and result times are
                    // zeroed on every check, so no wait holds the turn.
                    game.NextAiTimeForTest = 0f;
                    game.BattleRevealAt = game.BattleResultUntil = 0f;
                    return !game.ComputerTurn;
                }, 30f));
                Assert.True(exceptions.Count == 0, "computer turn: " + string.Join("\n", exceptions));
                game.modal = "victory";
                // A winner is set so the victory dialog has one to show.
                s.winner = 0;
                Frames("victory");

                // The stand-alone tactical battle: setup, clash and result.
                game.screenState = ScreenState.TacticalBattle;
                game.InitializeTacticalBattleForUi();
                Frames("TacticalBattle setup");
                game.StartTacticalBattle();
                Frames("TacticalBattle battle");
                // At most 200 clash steps are run, each followed by a 10-second presentation tick.
                // The loop stops as soon as a step is refused.
                for (int i = 0; i < 200 && game.ExecuteClashStep(); i++) game.TickTacticalBattlePresentation(10f);
                Frames("TacticalBattle result");
            }
        }
    }
}
