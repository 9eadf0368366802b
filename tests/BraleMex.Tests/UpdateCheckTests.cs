using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BraleMex;
using UnityEngine;
using Xunit;

namespace BraleMex.Tests
{
    public class UpdateCheckTests
    {
        const string Newer = "{\"windows\":{\"version\":\"0.12.0\",\"buildCode\":33,\"url\":\"http://127.0.0.1:1/u.zip\",\"sha256\":\"AB12\",\"size\":7},\"android\":{\"version\":\"0.12.0\",\"buildCode\":33,\"url\":\"https://x.example/a\"},\"notes\":\"Yeni\"}";

        static string StandInManifest() => GameHost.StandInManifest();

        [Fact]
        public void StandInManifestSaysThisBuildIsCurrent()
        {
            UpdateCheckResult r = VersionCheckService.EvaluateManifest(StandInManifest(), "0.11.9", 32, false);
            Assert.Equal(UpdateCheckStatus.UpToDate, r.status);
            Assert.Equal((AppVersionConfig.Version, AppVersionConfig.BuildCode), (r.remoteVersion, r.remoteBuildCode));
        }

        [Fact]
        public void NewerBuildIsOfferedForThePlatform()
        {
            UpdateCheckResult win = VersionCheckService.EvaluateManifest(Newer, "0.11.9", 32, false);
            Assert.Equal(UpdateCheckStatus.UpdateAvailable, win.status);
            Assert.Equal(("0.12.0", 33, "http://127.0.0.1:1/u.zip", "AB12", 7L, "Yeni"), (win.remoteVersion, win.remoteBuildCode, win.targetUrl, win.packageSha256, win.packageSize, win.notes));
            Assert.Equal("AB12", win.manifest.windows.sha256);
            Assert.Equal("https://x.example/a", VersionCheckService.EvaluateManifest(Newer, "0.11.9", 32, true).targetUrl);
            Assert.Equal(UpdateCheckStatus.UpToDate, VersionCheckService.EvaluateManifest(Newer, "0.12.0", 33, false).status);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("{ broken")]
        [InlineData("[1,2]")]
        [InlineData("{\"android\":{\"version\":\"0.12.0\",\"buildCode\":33}}")]
        [InlineData("{\"windows\":{\"version\":\"0.11.9\",\"buildCode\":0}}")]
        public void BrokenManifestIsAnErrorThatKeepsTheLocalVersion(string json)
        {
            UpdateCheckResult r = VersionCheckService.EvaluateManifest(json, "0.11.9", 32, false);
            Assert.Equal(UpdateCheckStatus.Error, r.status);
            Assert.False(string.IsNullOrEmpty(r.errorMessage));
            Assert.Equal(("0.11.9", 32), (r.localVersion, r.localBuildCode));
        }

        [Theory]
        [InlineData("https://game-updates.example/surum.json", true)]
        [InlineData("HTTPS://Example.org:8443/a?b=c", true)]
        [InlineData("http://game-updates.example/surum.json", false)]
        [InlineData("http://127.0.0.1:8765/surum.json", false)]
        [InlineData("ftp://example.org/x", false)]
        [InlineData("file:///tmp/surum.json", false)]
        [InlineData("https://", false)]
        [InlineData("game-updates.example/surum.json", false)]
        [InlineData("", false)]
        [InlineData(null, false)]
        public void OnlyHttpsWithAHostIsValid(string uri, bool valid)
        {
            Assert.Equal(valid, VersionCheckService.IsValidHttpsUri(uri));
        }

        [Fact]
        public void CheckAgainstTheServedStandInIsUpToDate()
        {
            using (ManifestServer server = new ManifestServer(StandInManifest()))
            {
                UpdateCheckResult r = Check(server.Url("surum.json"));
                Assert.Equal(UpdateCheckStatus.UpToDate, r.status);
                Assert.Equal(32, r.localBuildCode);
            }
        }

        [Fact]
        public void CheckAgainstANewerBuildOffersTheUpdate()
        {
            using (ManifestServer server = new ManifestServer(Newer))
            {
                UpdateCheckResult r = Check(server.Url("surum.json").Replace("127.0.0.1", "localhost"));
                Assert.Equal(UpdateCheckStatus.UpdateAvailable, r.status);
                Assert.Equal(33, r.remoteBuildCode);
            }
        }

        [Fact]
        public void FailedFetchIsAnError()
        {
            using (ManifestServer server = new ManifestServer(StandInManifest()))
            {
                // Missing file (HTTP 404), then nothing listening.
                foreach (string url in new[] { server.Url("yok.json"), "http://127.0.0.1:" + ManifestServer.FreePort() + "/surum.json" })
                {
                    UpdateCheckResult r = Check(url);
                    Assert.Equal(UpdateCheckStatus.Error, r.status);
                    Assert.False(string.IsNullOrEmpty(r.errorMessage));
                    Assert.Equal(("0.11.9", 32), (r.localVersion, r.localBuildCode));
                }
            }
        }

        [Theory]
        [InlineData("http://game-updates.example/surum.json")]
        [InlineData("http://127.0.0.1.example/surum.json")]
        [InlineData("file:///tmp/surum.json")]
        [InlineData(null)]
        public void PlainHttpOffLoopbackIsRefusedWithoutARequest(string url)
        {
            List<UpdateCheckResult> results = new List<UpdateCheckResult>();
            Assert.False(VersionCheckService.CheckForUpdatesCoroutine(url, false, results.Add, 5).MoveNext());
            Assert.Equal(UpdateCheckStatus.Error, Assert.Single(results).status);
        }

        // Steps the coroutine by hand, waiting on each request; the callback must come exactly once.
        static UpdateCheckResult Check(string url)
        {
            List<UpdateCheckResult> results = new List<UpdateCheckResult>();
            IEnumerator routine = VersionCheckService.CheckForUpdatesCoroutine(url, false, results.Add, 5);
            DateTime deadline = DateTime.UtcNow.AddSeconds(15);
            while (routine.MoveNext())
            {
                while (routine.Current is AsyncOperation op && !op.isDone && DateTime.UtcNow < deadline) Thread.Sleep(5);
            }
            return Assert.Single(results);
        }
    }
}
