/*
 * Drives the update features end to end. GameHost starts WorldGame with a local HTTP server
 * serving surum.json, and the tests swap the served files, click dialog buttons through queued
 * mouse events and step frames until the state settles. The paths covered are the startup gate
 * that keeps a new match from starting while a newer build is required, retry after an unreachable
 * server, and the manual check from the menu and from settings. Package download with hash
 * checking, the notifications toggle with its permission prompt, and update messages that start a
 * check are covered too. XDG_DATA_HOME is process-wide, so the tests that redirect it restore it
 * in finally.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace BraleMex.Tests
{
    /// <summary>
    /// The update jobs through WorldGame as GameHost starts it, against the update server's
    /// stand-in on loopback: the startup gate, the manual check, the in-app update and the
    /// update notifications.
    /// </summary>
    public class UpdateJobTests
    {
        /// <summary>
        /// These bytes are served as update.zip, and Newer derives the manifest's default sha256
        /// and size from them, so by default the manifest matches what the server sends.
        /// </summary>
        static readonly byte[] Package = Encoding.UTF8.GetBytes("Dunya Klasik 0.12.0 paketi");

        // A manifest naming build 33, with the package on the given server.
        static string Newer(ManifestServer server, string sha256 = null) =>
            "{\"windows\":{\"version\":\"0.12.0\",\"buildCode\":33,\"url\":\"" + server.Url("update.zip") + "\",\"sha256\":\"" +
            (sha256 ?? Convert.ToHexStringLower(SHA256.HashData(Package))) + "\",\"size\":" + Package.Length + ",\"notes\":\"Yeni harita\"}}";

        // Dialog buttons, placed in the 800x650 dialog in the middle of the 1600x900 screen.
        static readonly Rect Left = new Rect(28f, 480f, 480f, 54f), Wide = new Rect(28f, 480f, 744f, 54f), Toggle = new Rect(592f, 341f, 164f, 40f);

        /// <summary>
        /// Dialog rects are relative to the dialog. For the 800x650 dialog centred on 1600x900, the
        /// offset is (1600-800)/2 = 400 and (900-650)/2 = 125.
        /// </summary>
        static void ClickDialog(Rect button) => Click(new Rect(button.x + 400f, button.y + 125f, button.width, button.height));

        static void Click(Rect button)
        {
            // Down and up are both queued at the button's centre, then delivered by one RunFrame.
            Engine.QueueEvent(new UnityEngine.Event { type = EventType.MouseDown, mousePosition = button.center });
            Engine.QueueEvent(new UnityEngine.Event { type = EventType.MouseUp, mousePosition = button.center });
            Engine.RunFrame();
        }

        [Fact]
        public void NewerBuildHoldsTheMenuAndANewMatch()
        {
            using (GameHost host = new GameHost())
            {
                // Served before Start, so the startup check already sees build 33 against local
                // 0.11.9/32.
                host.Server.Serve("surum.json", Encoding.UTF8.GetBytes(Newer(host.Server)));
                WorldGame game = host.Start();
                Assert.Equal(WorldGame.MandatoryUpdateState.UpdateRequired, game.mandatoryUpdateState);
                Assert.Equal("Yeni Bir Sürüm Hazır!", game.DialogTitle());
                Assert.Equal(("0.12.0", 33, "0.11.9", 32), (game.activeUpdateCheckResult.remoteVersion, game.activeUpdateCheckResult.remoteBuildCode, game.activeUpdateCheckResult.localVersion, game.activeUpdateCheckResult.localBuildCode));
                // Closing the dialog does not lift the gate: BeginMatch runs a fresh check. Once
                // that check leaves Checking, the game stays on the main menu with the update
                // dialog back.
                game.CloseModal();
                game.BeginMatch(true, false);
                Assert.True(host.RunUntil(() => game.mandatoryUpdateState != WorldGame.MandatoryUpdateState.Checking));
                // One more frame runs after the check settles, before the screen and modal are
                // read.
                Engine.RunFrame();
                Assert.Equal(ScreenState.MainMenu, game.screenState);
                Assert.Equal(("startupUpdateDialog", WorldGame.MandatoryUpdateState.UpdateRequired), (game.modal, game.mandatoryUpdateState));
            }
        }

        [Fact]
        public void FailedCheckOffersRetryThatOpensTheMenuOnceTheServerIsBack()
        {
            // The startup check cannot reach a server here, so it ends in the error dialog while
            // the result keeps the local version.
            using (GameHost host = new GameHost(reachable: false))
            {
                WorldGame game = host.Start();
                Assert.Equal("Güncelleme Kontrol Edilemedi", game.DialogTitle());
                Assert.False(string.IsNullOrEmpty(game.activeUpdateCheckResult.errorMessage));
                Assert.Equal(("0.11.9", 32), (game.activeUpdateCheckResult.localVersion, game.activeUpdateCheckResult.localBuildCode));
                // Something answers at the configured manifest address only from here on, so the
                // retry clicked inside this block is the first check that can succeed.
                using (HttpListener server = ServeAt(AppVersionConfig.ManifestUrl, GameHost.StandInManifest()))
                {
                    ClickDialog(Left); // "Tekrar Dene"
                    // Success means UpToDate with no modal open; only then does BeginMatch reach
                    // Gameplay.
                    Assert.True(host.RunUntil(() => game.mandatoryUpdateState == WorldGame.MandatoryUpdateState.UpToDate && game.modal == ""));
                    game.BeginMatch(true, false);
                    Assert.True(host.RunUntil(() => game.screenState == ScreenState.Gameplay));
                }
            }
        }

        [Fact]
        public void ManualCheckFromTheMenuAndTheSettingsShowsItsDialog()
        {
            using (GameHost host = new GameHost())
            {
                WorldGame game = host.Start();
                // Main-menu rects from WorldGame are already in screen coordinates, so they go to
                // Click rather than ClickDialog.
                Click(WorldGame.GetMainMenuVersionCheckRect());
                // The dialog opens while the check is still running, so the result is awaited
                // separately.
                Assert.Equal(("updateCheck", "Sürüm ve Dağıtım Kontrolü"), (game.modal, game.DialogTitle()));
                Assert.True(host.RunUntil(() => game.activeUpdateCheckResult.status == UpdateCheckStatus.UpToDate));
                ClickDialog(Wide); // "Tamam"
                Assert.Equal("", game.modal);

                // Changing the served manifest after the first check means the second check,
                // started from settings, finds build 33.
                host.Server.Serve("surum.json", Encoding.UTF8.GetBytes(Newer(host.Server)));
                Click(WorldGame.GetMainMenuSettingsRect());
                Assert.Equal("settings", game.modal);
                // The version button lies inside the settings dialog, so its rect is shifted by
                // ClickDialog.
                ClickDialog(WorldGame.GetSettingsVersionButtonRect(WorldGame.GetSettingsVersionCardRect()));
                Assert.True(host.RunUntil(() => game.mandatoryUpdateState == WorldGame.MandatoryUpdateState.UpdateRequired));
                Assert.Equal(("updateCheck", 33), (game.modal, game.activeUpdateCheckResult.remoteBuildCode));
                game.CloseModal();
                game.BeginMatch(true, false);
                Assert.True(host.RunUntil(() => game.mandatoryUpdateState != WorldGame.MandatoryUpdateState.Checking));
                Engine.RunFrame();
                Assert.Equal(ScreenState.MainMenu, game.screenState);
            }
        }

        [Fact]
        public void InAppUpdateDownloadsAndVerifiesThePackageThenFindsNoUpdater()
        {
            // The temporary folder holds the redirected data home and the player's profile.
            string dir = Directory.CreateTempSubdirectory("bralemex-update-").FullName;
            string xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // The game writes its proof beside the program.
            string proof = GameHost.RepoFile("examples", "Player", "bin", new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name, "net10.0", "qa_helper_missing_proof.json");
            // The proof path uses this test's build configuration folder; for a base directory
            // ending in bin/Debug/net10.0 that is Debug. Deleting the file first means the file
            // read later comes from this run.
            File.Delete(proof);
            // This test runs the player through GameHost.RunPlayer, which returns an exit code and
            // output, so it needs its own server rather than a GameHost.
            using (ManifestServer server = new ManifestServer(""))
            {
                server.Serve("update.zip", Package);
                server.Serve("yeni.json", Encoding.UTF8.GetBytes(Newer(server)));
                try
                {
                    // The package cache is LocalApplicationData/DunyaKlasik/cache.
                    Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
                    // The manifest URL is passed to RunPlayer and again as -qaManifestUrl.
                    // -qaNegativeHelper takes the path where the updater executable is absent.
                    var (code, output) = GameHost.RunPlayer(dir, server.Url("yeni.json"), 60, "-batchmode", "-qaInAppUpdate", "-qaManifestUrl", server.Url("yeni.json"), "-qaNegativeHelper", "-profile", Path.Combine(dir, "profile"));
                    // The player's output is the failure message, so a non-zero exit shows what it
                    // printed.
                    Assert.True(code == 0, output);
                    Assert.Contains("QA_NEGATIVE_HELPER_CONFIRMED: Güncelleyici yürütülebilir dosyası (DunyaKlasikUpdater.exe) bulunamadı.", output);
                    // The cached package is named after the build code (update-33.zip) under the
                    // redirected data home, and must equal the served bytes exactly.
                    Assert.Equal(Package, File.ReadAllBytes(Path.Combine(dir, "DunyaKlasik", "cache", "update-33.zip")));
                    Assert.Contains("\"status\":\"helper_missing_handled\"", File.ReadAllText(proof));
                }
                finally
                {
                    // Restoring a null previous value removes the variable again.
                    Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg);
                }
            }
        }

        [Fact]
        public void InAppUpdateRefusesAPackageWhoseHashDoesNotMatch()
        {
            string xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            using (GameHost host = new GameHost())
            {
                try
                {
                    // Pointing the data home at the host's profile keeps the cache check below to
                    // this test's files.
                    Environment.SetEnvironmentVariable("XDG_DATA_HOME", host.Profile);
                    host.Server.Serve("update.zip", Package);
                    // A 64-character all-zero hex string stands in for the real SHA-256 of
                    // Package, so the hash check has to fail.
                    host.Server.Serve("surum.json", Encoding.UTF8.GetBytes(Newer(host.Server, new string('0', 64))));
                    WorldGame game = host.Start();
                    ClickDialog(Left); // "Windows Güncellemesini İndir ve Kur"
                    Assert.True(host.RunUntil(() => game.inAppUpdateState == WorldGame.InAppUpdateState.Failed));
                    Assert.StartsWith("Paket hash eşleşmedi!", game.inAppUpdateErrorMessage);
                    // The rejected package leaves the cache empty, and a failed install does not
                    // lift the UpdateRequired gate.
                    Assert.Empty(Directory.GetFiles(Path.Combine(host.Profile, "DunyaKlasik", "cache")));
                    Assert.Equal(WorldGame.MandatoryUpdateState.UpdateRequired, game.mandatoryUpdateState);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg);
                }
            }
        }

        [Fact]
        public void SettingsToggleAsksForPermissionBeforeTurningNotificationsOn()
        {
            using (GameHost host = new GameHost())
            {
                WorldGame game = host.Start();
                // The same service instance the game uses, so its state is read directly.
                UpdateNotificationService service = UpdateNotificationService.Instance;
                Click(WorldGame.GetMainMenuSettingsRect());
                ClickDialog(Toggle); // "Güncelleme Bildirimleri": Açık -> Kapalı
                ClickDialog(new Rect(28f, 484f, 362f, 50f)); // "Ayarları Uygula"
                // The toggle alone changes nothing until the apply button. After it,
                // DesiredEnabled is off and the preference is written to the profile.
                Assert.False(service.DesiredEnabled);
                Assert.Contains("\"updateNotificationsEnabled\": false", File.ReadAllText(Path.Combine(host.Profile, "world-preferences.json")));

                // On a phone that has not asked for the permission yet, turning it on asks first.
                Click(WorldGame.GetMainMenuSettingsRect());
                Assert.Equal("settings", game.modal);
                // The switch is static, so the finally resets it to keep it from reaching other
                // tests.
                UpdateNotificationService.s_SimulateAndroidPrompt = true;
                try
                {
                    // With the switch set, turning notifications on opens the permission info
                    // dialog instead of applying at once.
                    ClickDialog(Toggle);
                    Assert.Equal(("notificationPermissionInfo", "Güncelleme Bildirimleri"), (game.modal, game.DialogTitle()));
                    ClickDialog(Left); // "Bildirimleri Aç"
                    // After one more frame the modal is closed, the permission is Granted and the
                    // saved preference is true.
                    Engine.RunFrame();
                    Assert.Equal(("", UpdateNotificationService.PermissionState.Granted), (game.modal, service.PermissionStatus));
                    Assert.True(service.DesiredEnabled);
                    Assert.Contains("\"updateNotificationsEnabled\": true", File.ReadAllText(Path.Combine(host.Profile, "world-preferences.json")));
                }
                finally
                {
                    UpdateNotificationService.s_SimulateAndroidPrompt = false;
                }
            }
        }

        [Fact]
        public void UpdateMessageForANewerBuildStartsACheckAndOthersAreIgnored()
        {
            using (GameHost host = new GameHost())
            {
                WorldGame game = host.Start();
                host.Server.Serve("surum.json", Encoding.UTF8.GetBytes(Newer(host.Server)));
                UpdateNotificationService service = UpdateNotificationService.Instance;
                // Neither the first message (current build 32) nor the second (another target,
                // baskaoyun) moves the state off UpToDate. Only the third, build 33 for
                // dunyaklasik, starts a check.
                service.SimulateMessageForTest("Yeni sürüm", "0.11.9", "r32", 32, "dunyaklasik");
                service.SimulateMessageForTest("Yeni sürüm", "0.12.0", "r33", 33, "baskaoyun");
                Assert.Equal(WorldGame.MandatoryUpdateState.UpToDate, game.mandatoryUpdateState);
                service.SimulateMessageForTest("Yeni sürüm", "0.12.0", "r33", 33, "dunyaklasik");
                // The check starts within the message call itself, before any frame runs.
                Assert.Equal(WorldGame.MandatoryUpdateState.Checking, game.mandatoryUpdateState);
                Assert.True(host.RunUntil(() => game.mandatoryUpdateState == WorldGame.MandatoryUpdateState.UpdateRequired));
                Assert.Equal("startupUpdateDialog", game.modal);
            }
        }

        // Starts answering at an address where nothing listened, with the given body for every path.
        static HttpListener ServeAt(string url, string body)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url.Substring(0, url.LastIndexOf('/') + 1));
            listener.Start();
            // GetContext blocks until a request comes in and throws once the listener stops. The
            // catch absorbs that, and the loop then ends on IsListening.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext ctx = listener.GetContext();
                        byte[] bytes = Encoding.UTF8.GetBytes(body);
                        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        ctx.Response.Close();
                    }
                    catch (Exception) { }
                }
            });
            return listener;
        }
    }
}
