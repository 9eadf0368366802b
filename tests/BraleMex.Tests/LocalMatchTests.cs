using System.IO;
using System.Linq;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace BraleMex.Tests
{
    /// <summary>
    /// Local play through WorldGame as the host starts it: the menu, settings, the setup screen,
    /// whole turns against the computer and on one device, saving and resuming. Buttons that only
    /// the drawing code offers are pressed with mouse events at their design-frame positions
    /// (the stand-in screen is the 1600×900 design frame; dialogs sit at (400, 125), the battle
    /// dialog at (160, 72)).
    /// </summary>
    public class LocalMatchTests
    {
        static void Click(Vector2 p)
        {
            Engine.QueueEvent(new UnityEngine.Event { type = EventType.MouseDown, mousePosition = p });
            Engine.QueueEvent(new UnityEngine.Event { type = EventType.MouseUp, mousePosition = p });
            Engine.RunFrame();
        }

        static void Click(Rect r) => Click(r.center);
        static void DialogClick(float x, float y) => Click(new Vector2(400f + x, 125f + y));
        static void BattleClick(Rect r) => Click(r.center + new Vector2(160f, 72f));

        static void Key(KeyCode key)
        {
            Engine.QueueEvent(new UnityEngine.Event { type = EventType.KeyDown, keyCode = key });
            Engine.QueueEvent(new UnityEngine.Event { type = EventType.KeyUp, keyCode = key });
            Engine.RunFrame();
        }

        /// <summary>Quits the running game and starts it again on the same profile folder.</summary>
        static WorldGame Restart(GameHost host)
        {
            Engine.Reset();
            Engine.PersistentDataPath = Path.Combine(host.Profile, "persistent");
            Engine.Start(new[] { "-batchmode" });
            return host.Start();
        }

        static WorldGame StartMatch(GameHost host, MatchConfig config)
        {
            WorldGame game = host.Start();
            game.BeginTeamMatch(config);
            Assert.True(host.RunUntil(() => game.screenState == ScreenState.Gameplay && game.Model.State.playerNames != null));
            return game;
        }

        /// <summary>An own region with an enemy neighbour, and that neighbour.</summary>
        static (int source, int target) Front(WorldGame g)
        {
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
                game.showPlayOptions = true;
                game.HandleBack();
                Assert.False(game.showPlayOptions);

                Click(WorldGame.GetMainMenuHelpRect());
                Assert.Equal("help", game.modal);
                DialogClick(682, 531);
                Engine.PressKey(KeyCode.Escape);
                Engine.RunFrame();
                Assert.Equal("", game.modal);

                // Settings: reduced motion on, "Ayarları Uygula" writes the file; the next start reads it.
                Click(WorldGame.GetMainMenuSettingsRect());
                Assert.Equal("settings", game.modal);
                DialogClick(674, 163);
                DialogClick(209, 509);
                Assert.Equal("", game.modal);
                Assert.Equal("Oyun ayarları uygulandı.", game.ActiveMessage);
                Assert.Contains("\"reducedMotion\":true", File.ReadAllText(Path.Combine(host.Profile, "world-preferences.json")).Replace(" ", ""));
                game = Restart(host);
                Assert.True(game.IsReducedMotion);

                // The setup screen and the Back key.
                game.TriggerMenuOptionSameDevice();
                Assert.True(host.RunUntil(() => game.screenState == ScreenState.Setup));
                Engine.PressKey(KeyCode.Escape);
                Engine.RunFrame();
                Assert.Equal(ScreenState.MainMenu, game.screenState);

                Click(WorldGame.GetMainMenuExitRect());
                Assert.True(Engine.QuitRequested);
            }
        }

        [Fact]
        public void PauseMenuReturnsToTheMenuWithTheMatchSaved()
        {
            using (GameHost host = new GameHost())
            {
                WorldGame game = StartMatch(host, MatchConfig.Create1v1(0, 0, "Ada"));
                game.CloseModal();
                PlaceAll(game);
                Engine.PressKey(KeyCode.Escape);
                Engine.RunFrame();
                Assert.Equal("pause", game.modal);
                game.HandleBack();
                Assert.Equal("", game.modal);
                game.HandleBack();
                // "Ana menüye dön" saves and shows the match on the menu.
                DialogClick(400, 379);
                Assert.Equal(ScreenState.MainMenu, game.screenState);
                Assert.True(game.cachedSaveExists);
                Assert.Equal("Ada • Bot Alfa · Tur 1", game.cachedSaveCaption);
                Click(WorldGame.GetMainMenuResumeRect());
                Assert.True(host.RunUntil(() => game.screenState == ScreenState.Gameplay));
                Assert.Equal(0, game.Model.State.reserve);
                // "Oyundan çık" from the pause menu saves and quits.
                game.HandleBack();
                DialogClick(400, 441);
                Assert.True(Engine.QuitRequested);
            }
        }
    }
}
