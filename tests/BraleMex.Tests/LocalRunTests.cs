/*
 * Runs the game player as a separate batch-mode process with one or more -qa switches, then checks
 * its exit code and console output for marker lines. Run builds the argument list, points the
 * player at a manifest URL and removes its temporary work directory afterwards. The resume test
 * redeals in-process until the saved match suits the move, releases the save session, then runs
 * two player processes on that same profile; the second must report the state the first left.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace BraleMex.Tests
{
    /// <summary>The game's own local -qa command-line runs, each on its own profile, as examples/Player starts them.</summary>
    public class LocalRunTests
    {
        /// <summary>
        /// Arguments are laid out as -batchmode, -profile, the profile path, then the qa switches,
        /// so one switch gives a four-element array. With a null profile the profile sits inside
        /// the temporary work directory and is deleted with it; a profile passed in lives on. An
        /// IOException while deleting is swallowed so the run's result is still returned.
        /// </summary>
        static (int code, string output) Run(string profile, string manifestUrl, params string[] qa)
        {
            string work = Directory.CreateTempSubdirectory("bralemex-cli-").FullName;
            string[] args = new string[qa.Length + 3];
            args[0] = "-batchmode"; args[1] = "-profile"; args[2] = profile ?? Path.Combine(work, "profile");
            qa.CopyTo(args, 3);
            try { return GameHost.RunPlayer(work, manifestUrl, 120, args); }
            finally { try { Directory.Delete(work, true); } catch (IOException) { } }
        }

        /// <summary>
        /// The manifest server stays up only for the single run, because the return sits inside the
        /// using block, and each run gets a fresh throwaway profile.
        /// </summary>
        static (int code, string output) Run(params string[] qa)
        {
            using (ManifestServer server = new ManifestServer(GameHost.StandInManifest()))
                return Run(null, server.Url("surum.json"), qa);
        }

        [Fact]
        public void UiWorkflowPassesAllNineSteps()
        {
            var (code, output) = Run("-qaUiWorkflow");
            Assert.True(code == 0 && output.Contains("WORLD_QA_INTEGRATION_NEW_MATCH_RESTARTED turn=1 winner=-1 phase=Draft"), output);
        }

        [Fact]
        public void FullMatchEndsWithAWinner()
        {
            var (code, output) = Run("-qaFullMatch");
            Assert.True(code == 0 && Regex.IsMatch(output, "WORLD_QA_FULL_MATCH_DONE winner=[01] .*modal=victory") && output.Contains("WORLD_QA_FULL_MATCH_RESET_OK") && !output.Contains("WORLD_SAVE_FAILURE"), output);
        }

        [Fact]
        public void TeamWorkflowPassesAllAssertions()
        {
            var (code, output) = Run("-qa3v3Workflow");
            Assert.True(code == 0 && output.Contains("WORLD_QA_3V3_WORKFLOW_ALL_ASSERTIONS_PASSED"), output);
        }

        [Fact]
        public void NormalMoveIsResumedOnTheSameProfile()
        {
            using (GameHost host = new GameHost())
            {
                // The run places on region 27, so the saved deal must give it to the player to move.
                WorldGame game = host.Start();
                // At most 30 redeals; the loop stops as soon as region 27 belongs to the player to
                // move.
                for (int i = 0; i < 30 && game.Model.State.owners[27] != game.Model.State.player; i++)
                {
                    // The current state object is kept so that RunUntil can wait for BeginMatch to
                    // replace it with a new one.
                    MatchState dealt = game.Model.State;
                    game.BeginMatch(true, true);
                    Assert.True(host.RunUntil(() => game.Model.State != dealt));
                }
                // The in-process game lets go of the save session before the two player processes
                // open the same profile.
                game.ReleaseSaveSession();
                string url = host.Server.Url("surum.json");
                var (moveCode, moveOutput) = Run(host.Profile, url, "-qaNormalMove");
                // The captured group holds the turn-to-p2 fields of the moved state, which the
                // resume run must print verbatim, followed by " redCards=".
                Match moved = Regex.Match(moveOutput, "WORLD_QA_NORMAL_MOVE_SUCCESS (turn=.* p2=\\S+)");
                Assert.True(moveCode == 0 && moved.Success, moveOutput);
                var (resumeCode, resumeOutput) = Run(host.Profile, url, "-qaNormalResume");
                Assert.True(resumeCode == 0 && resumeOutput.Contains("WORLD_QA_RESUME_VERIFIED " + moved.Groups[1].Value + " redCards="), moveOutput + resumeOutput);
            }
        }
    }
}
