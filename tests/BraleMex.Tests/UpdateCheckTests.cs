/*
 * Tests VersionCheckService without the game running. EvaluateManifest compares manifest JSON
 * against a local version and build code and picks one platform entry. IsValidHttpsUri screens
 * manifest addresses. CheckForUpdatesCoroutine must turn down a bad address in its first step. The
 * shared Newer manifest names build 33, so local build 32 gets an update and build 33 does not.
 */
using System.Collections.Generic;
using Xunit;

namespace BraleMex.Tests
{
    public class UpdateCheckTests
    {
        /// <summary>
        /// Only the windows entry has sha256 and size, so the package fields are read through the
        /// Windows evaluation.
        /// </summary>
        const string Newer = "{\"windows\":{\"version\":\"0.12.0\",\"buildCode\":33,\"url\":\"http://127.0.0.1:1/u.zip\",\"sha256\":\"AB12\",\"size\":7},\"android\":{\"version\":\"0.12.0\",\"buildCode\":33,\"url\":\"https://x.example/a\"},\"notes\":\"Yeni\"}";

        [Fact]
        public void NewerBuildIsOfferedForThePlatform()
        {
            UpdateCheckResult win = VersionCheckService.EvaluateManifest(Newer, "0.11.9", 32, false);
            Assert.Equal(UpdateCheckStatus.UpdateAvailable, win.status);
            Assert.Equal(("0.12.0", 33, "http://127.0.0.1:1/u.zip", "AB12", 7L, "Yeni"), (win.remoteVersion, win.remoteBuildCode, win.targetUrl, win.packageSha256, win.packageSize, win.notes));
            Assert.Equal("AB12", win.manifest.windows.sha256);
            // The last argument picks the platform: true reads the android entry's url instead of
            // the windows one.
            Assert.Equal("https://x.example/a", VersionCheckService.EvaluateManifest(Newer, "0.11.9", 32, true).targetUrl);
            Assert.Equal(UpdateCheckStatus.UpToDate, VersionCheckService.EvaluateManifest(Newer, "0.12.0", 33, false).status);
        }

        /// <summary>
        /// The last case has only an android entry, so a Windows evaluation has nothing to compare
        /// and must still report Error with the local version kept.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("{ broken")]
        [InlineData("{\"android\":{\"version\":\"0.12.0\",\"buildCode\":33}}")]
        public void BrokenManifestIsAnErrorThatKeepsTheLocalVersion(string json)
        {
            UpdateCheckResult r = VersionCheckService.EvaluateManifest(json, "0.11.9", 32, false);
            Assert.Equal(UpdateCheckStatus.Error, r.status);
            Assert.False(string.IsNullOrEmpty(r.errorMessage));
            Assert.Equal(("0.11.9", 32), (r.localVersion, r.localBuildCode));
        }

        [Theory]
        [InlineData("https://game-updates.example/surum.json", true)]
        [InlineData("http://127.0.0.1:8765/surum.json", false)]
        [InlineData(null, false)]
        public void OnlyAbsoluteHttpsIsValid(string uri, bool valid)
        {
            Assert.Equal(valid, VersionCheckService.IsValidHttpsUri(uri));
        }

        [Fact]
        public void PlainHttpOffLoopbackIsRefusedWithoutARequest()
        {
            List<UpdateCheckResult> results = new List<UpdateCheckResult>();
            Assert.False(VersionCheckService.CheckForUpdatesCoroutine("http://127.0.0.1.example/surum.json", false, results.Add, 5).MoveNext());
            Assert.Equal(UpdateCheckStatus.Error, Assert.Single(results).status);
        }
    }
}
