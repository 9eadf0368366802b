/*
 * Checks how the game starts: it reaches the main menu with the update manifest up to date, can
 * move on to the online lobby, and does not quit. When the update server cannot be reached, a
 * guarded entry is refused and its action never runs. A separate player process, run with the ping
 * flags, has to exit with code zero and print the health line.
 */
using System.IO;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace BraleMex.Tests
{
    public class StartTests
    {
        [Fact]
        public void GameStartsToTheMainMenuAndChangesScreen()
        {
            using (GameHost host = new GameHost())
            {
                WorldGame game = host.Start();
                // A host built with the default reachability finds the manifest up to date.
                Assert.Equal(WorldGame.MandatoryUpdateState.UpToDate, game.mandatoryUpdateState);
                Assert.Equal(ScreenState.MainMenu, game.screenState);
                // Every guarded entry waits for a fresh check of the manifest.
                game.TriggerMenuOptionOnline();
                Assert.True(host.RunUntil(() => game.screenState == ScreenState.OnlineLobby));
                for (int i = 0; i < 3; i++) Engine.RunFrame();
                Assert.False(Engine.QuitRequested);
            }
        }

        [Fact]
        public void UnreachableUpdateServerHoldsTheNewMatch()
        {
            using (GameHost host = new GameHost(reachable: false))
            {
                WorldGame game = host.Start();
                Assert.Equal(WorldGame.MandatoryUpdateState.CheckFailed, game.mandatoryUpdateState);
                bool entered = false;
                // The entry is refused at once. The frame that follows shows that the action is
                // not run later, either.
                Assert.False(game.RequestGuardedEntry(() => entered = true));
                Engine.RunFrame();
                Assert.False(entered);
            }
        }

        [Fact]
        public void HealthPingPrintsTheBuild()
        {
            string dir = Directory.CreateTempSubdirectory("bralemex-ping-").FullName;
            // The player runs in batch mode in a fresh temporary folder. The process output is the
            // failure message if the exit code is not zero, and it must hold the exact health
            // line.
            var (code, output) = GameHost.RunPlayer(dir, null, 60, "-batchmode", "-qaPing", "-testProfile");
            Assert.True(code == 0, output);
            Assert.Contains("ATLAS_HEALTH_OK 0.11.9 32", output);
        }
    }
}
