/*
 * Runs the desktop in-app update and exposes the game object's state to gameplay code and tests.
 * StartWindowsInAppUpdate checks the request, resets the shared inAppUpdate* fields and starts
 * DownloadAndApplyUpdateCoroutine. That coroutine downloads to a .part file in the local app-data
 * cache, checks its size and SHA-256, renames it to .zip, finds the updater through
 * ResolveInstallationRoot, starts it and quits. DrawInAppUpdateModalContent only reads those same
 * fields to draw a title, a progress bar or a failure panel with a retry button. The rest is
 * colour and troop helpers, attack-trail and conquest-banner recording, plain accessors for tests,
 * and data-directory resolution that keeps QA runs out of the normal user profile.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Text;
using System.Linq;
using BraleMex.Online;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Netcode;
using Unity.Services.Authentication;
using Unity.Services.Multiplayer;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Serialization;
using AOT;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Draws the update modal body from the inAppUpdate* fields that the coroutine writes;
        /// apart from its retry and quit buttons, it changes no state. Every rectangle uses fixed
        /// coordinates inside an 800-wide layout, and the inner rectangles are offsets from the
        /// content panel.
        /// </summary>
        public void DrawInAppUpdateModalContent(GUIStyle headerStyle, GUIStyle bodyStyle, GUIStyle subStyle)
        {
            string title;
            // Amber is the default title colour; only the Restarting and Failed cases override it.
            Color titleColor = new Color32(255, 204, 0, 255);

            switch (inAppUpdateState)
            {
                case InAppUpdateState.Downloading:
                    title = "Güncelleme İndiriliyor";
                    break;
                case InAppUpdateState.Verifying:
                    title = "Paket Doğrulanıyor";
                    break;
                case InAppUpdateState.Installing:
                    title = "Güncelleme Hazırlanıyor";
                    break;
                case InAppUpdateState.Restarting:
                    title = "Yeniden Başlatılıyor";
                    titleColor = new Color32(76, 217, 100, 255); // Green-ish
                    break;
                case InAppUpdateState.Failed:
                    title = "Güncelleme Başarısız";
                    titleColor = V1Theme.RedTeam;
                    break;
                default:
                    title = "Güncelleme";
                    break;
            }

            // Works on a copy so that recolouring the title does not change the caller's shared
            // header style.
            GUIStyle customTitleStyle = new GUIStyle(headerStyle);
            customTitleStyle.normal.textColor = titleColor;
            AtlasGraphics.Label(new Rect(28, 90, 744, 38), title, customTitleStyle);

            // The content panel sits at (28,140) and is 744×320; each label and the bar below are
            // placed relative to its x and y.
            Rect contentRect = new Rect(28, 140, 744, 320);
            Fill(contentRect, V1Theme.InsetDark);
            DrawRectOutline(contentRect, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.35f), 1);

            if (inAppUpdateState == InAppUpdateState.Failed)
            {
                GUIStyle centeredHeaderStyle = new GUIStyle(headerStyle) { alignment = TextAnchor.UpperCenter };
                centeredHeaderStyle.normal.textColor = V1Theme.RedTeam;
                AtlasGraphics.Label(new Rect(contentRect.x + 16, contentRect.y + 36, contentRect.width - 32, 34),
                    "İndirme veya Kurulum Hatası", centeredHeaderStyle);

                GUIStyle errorBodyStyle = new GUIStyle(bodyStyle) { alignment = TextAnchor.MiddleCenter, wordWrap = true };
                // A failure with an empty message still shows a generic explanation.
                string errText = !string.IsNullOrEmpty(inAppUpdateErrorMessage) ? inAppUpdateErrorMessage : "Bilinmeyen bir hata oluştu.";
                AtlasGraphics.Label(new Rect(contentRect.x + 32, contentRect.y + 80, contentRect.width - 64, 120),
                    $"Güncelleme tamamlanamadı:\n({errText})\n\nMevcut oyun dosyalarınız bozulmadı. Lütfen internet bağlantınızı kontrol edip tekrar deneyin.", errorBodyStyle);

                // Retry feeds the stored check result back into StartWindowsInAppUpdate, which
                // stops any running coroutine, resets the counters and restarts from the download.
                // If that result is null, the start method only shows a notification.
                if (V1Button(new Rect(28, 480, 480, 54), "Tekrar Dene", v1BtnGold ?? button))
                {
                    StartWindowsInAppUpdate(activeUpdateCheckResult);
                }
                if (V1Button(new Rect(524, 480, 248, 54), "Oyundan Çık", v1BtnDark ?? button))
                {
                    Application.Quit();
                }
            }
            else
            {
                GUIStyle centeredBodyStyle = new GUIStyle(bodyStyle) { alignment = TextAnchor.MiddleCenter, wordWrap = true };
                // Falls back to a "please wait" text while the coroutine has not yet written a
                // status.
                string statusText = !string.IsNullOrEmpty(inAppUpdateStatusText) ? inAppUpdateStatusText : "Lütfen bekleyin...";
                AtlasGraphics.Label(new Rect(contentRect.x + 32, contentRect.y + 40, contentRect.width - 64, 40), statusText, centeredBodyStyle);

                // Progress Bar
                Rect barOutline = new Rect(contentRect.x + 48, contentRect.y + 110, contentRect.width - 96, 30);
                Fill(barOutline, new Color(0.08f, 0.1f, 0.12f, 1f));
                DrawRectOutline(barOutline, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.5f), 1);

                // Clamping keeps the fill inside the outline. Once the download is done, the later
                // stages report no progress of their own, so they show a full bar.
                float cappedProgress = Mathf.Clamp01(inAppUpdateProgress);
                if (inAppUpdateState == InAppUpdateState.Verifying || inAppUpdateState == InAppUpdateState.Installing || inAppUpdateState == InAppUpdateState.Restarting)
                {
                    cappedProgress = 1f;
                }

                // Fills under 0.5% are skipped to avoid a sliver. For example, at 0.003 no fill is
                // drawn but the label still reads %0.
                if (cappedProgress > 0.005f)
                {
                    // The fill is inset 2 px on each side. With an outline 744−96=648 wide, the
                    // inner width is 644, so progress 0.25 draws about 161 px.
                    Rect barFill = new Rect(barOutline.x + 2, barOutline.y + 2, (barOutline.width - 4) * cappedProgress, barOutline.height - 4);
                    Fill(barFill, new Color32(230, 180, 34, 255)); // Gold V1 progress fill
                }

                GUIStyle barTextStyle = new GUIStyle(bodyStyle) { alignment = TextAnchor.MiddleCenter };
                // The label is the rounded percentage, so 0.996 shows %100 and 0.004 shows %0.
                AtlasGraphics.Label(barOutline, $"%{Mathf.RoundToInt(cappedProgress * 100)}", barTextStyle);

                // Downloaded metrics
                if (inAppUpdateState == InAppUpdateState.Downloading && inAppUpdateTotalBytes > 0)
                {
                    // Divides by 1048576 bytes per MB. For example, 52428800 downloaded bytes
                    // shows as 50.0 MB. This line appears only while downloading and when a total
                    // is known.
                    float mbDown = (float)inAppUpdateDownloadedBytes / 1048576.0f;
                    float mbTotal = (float)inAppUpdateTotalBytes / 1048576.0f;
                    AtlasGraphics.Label(new Rect(contentRect.x + 32, contentRect.y + 155, contentRect.width - 64, 28),
                        $"{mbDown:F1} MB / {mbTotal:F1} MB indirildi", centeredBodyStyle);
                }

                // Explanatory footer
                AtlasGraphics.Label(new Rect(contentRect.x + 32, contentRect.y + 210, contentRect.width - 64, 50),
                    "Güncelleme tamamlandığında oyun otomatik olarak yeni sürümle yeniden açılacaktır.", subStyle);

                // Outside the failed state, the modal offers only quitting; there is no cancel
                // button for the download.
                if (V1Button(new Rect(28, 480, 744, 54), "Oyundan Çık", v1BtnDark ?? button))
                {
                    Application.Quit();
                }
            }
        }

        /// <summary>
        /// The entry point for an update. It refuses when there is no target URL, and while a match
        /// that has not reached Finished is on the gameplay screen. Only targetUrl is checked here,
        /// although the coroutine prefers packageUrl.
        /// </summary>
        public void StartWindowsInAppUpdate(UpdateCheckResult result)
        {
            if (result == null || string.IsNullOrEmpty(result.targetUrl))
            {
                Notify("Güncelleme bağlantısı bulunamadı.");
                return;
            }

            // Security: Refuse to update during an active gameplay match
            if (model != null && model.State != null && model.State.phase != Phase.Finished && screenState == ScreenState.Gameplay)
            {
                Notify("Oyun devam ederken güncelleme başlatılamaz. Lütfen maçı tamamlayın veya ana menüye dönün.");
                return;
            }

            // Keeps to one update coroutine at a time, so two runs never write the same .part file
            // or the same progress fields.
            if (inAppUpdateCoroutine != null)
            {
                StopCoroutine(inAppUpdateCoroutine);
                inAppUpdateCoroutine = null;
            }

            // Resets every shared field before starting, so the modal never shows the byte counts
            // or error of an earlier attempt.
            inAppUpdateState = InAppUpdateState.Downloading;
            inAppUpdateProgress = 0f;
            inAppUpdateDownloadedBytes = 0;
            inAppUpdateTotalBytes = 0;
            inAppUpdateErrorMessage = "";
            inAppUpdateStatusText = "Güncelleme indiriliyor...";

            inAppUpdateCoroutine = StartCoroutine(DownloadAndApplyUpdateCoroutine(result));
        }

        /// <summary>
        /// Finds the install root. Two parent levels are tried first, then one; a level counts only
        /// when the marker current.json sits next to the launcher or updater executable. Looser
        /// fallbacks follow that require only the marker, checked in the order executable folder,
        /// grandparent, parent. After that comes a Programs folder under local app data if it
        /// exists, and finally the executable folder itself.
        /// </summary>
        public static string ResolveInstallationRoot()
        {
            // Trailing separators are trimmed, so the executable folder comes back in the same
            // form as the GetFullPath results when it is the value returned.
            string appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // Parent is the versioned folder, Grandparent is the application root!
            string grandparent = Path.GetFullPath(Path.Combine(appDir, "..", ".."));
            // Requiring both the marker and an executable keeps a stray marker file from winning
            // over a complete install layout.
            if (File.Exists(Path.Combine(grandparent, "current.json")))
            {
                if (File.Exists(Path.Combine(grandparent, "DunyaKlasikLauncher.exe")) ||
                    File.Exists(Path.Combine(grandparent, "DunyaKlasikUpdater.exe")))
                {
                    return grandparent;
                }
            }

            // Parent is the application root
            string parent = Path.GetFullPath(Path.Combine(appDir, ".."));
            if (File.Exists(Path.Combine(parent, "current.json")))
            {
                if (File.Exists(Path.Combine(parent, "DunyaKlasikLauncher.exe")) ||
                    File.Exists(Path.Combine(parent, "DunyaKlasikUpdater.exe")))
                {
                    return parent;
                }
            }

            // Fallbacks
            if (File.Exists(Path.Combine(appDir, "current.json"))) return appDir;
            // These checks need only the marker. The grandparent is tried before the parent, as in
            // the strict checks above.
            if (File.Exists(Path.Combine(grandparent, "current.json"))) return grandparent;
            if (File.Exists(Path.Combine(parent, "current.json"))) return parent;

            // This last-resort folder is returned only if it exists; otherwise the result is the
            // executable folder, which the caller then searches for the updater.
            string localAppDataFallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "DunyaKlasik");
            if (Directory.Exists(localAppDataFallback)) return localAppDataFallback;

            return appDir;
        }

        /// <summary>
        /// Runs the update as a coroutine through Downloading, Verifying, Installing and
        /// Restarting. Any failure sets the Failed state and an error message and then ends the
        /// coroutine, which leaves the modal showing the retry panel. Files are written under the
        /// local app-data cache, not the install root.
        /// </summary>
        public IEnumerator DownloadAndApplyUpdateCoroutine(UpdateCheckResult result)
        {
            // The package URL wins when present; otherwise the target URL, already checked as
            // non-empty by the start method, is used.
            string source = !string.IsNullOrEmpty(result.packageUrl) ? result.packageUrl : result.targetUrl;
            // The expected hash comes from the result itself, then from the manifest's windows
            // entry. An empty value is rejected just below, so nothing is downloaded without a
            // hash to compare.
            string expectedHash = !string.IsNullOrEmpty(result.packageSha256) ? result.packageSha256 : (result.manifest != null && result.manifest.windows != null ? result.manifest.windows.sha256 : "");

            // Accepts HTTPS URLs, or plain HTTP only when the URL starts with the loopback address
            // or localhost prefix.
            if (!VersionCheckService.IsValidHttpsUri(source) && !source.StartsWith("http://127.0.0.1") && !source.StartsWith("http://localhost"))
            {
                inAppUpdateState = InAppUpdateState.Failed;
                inAppUpdateErrorMessage = "Güvenlik Uyarısı: Güncelleme bağlantısı geçerli bir HTTPS veya onaylı yerel test adresi değil.";
                yield break;
            }

            if (string.IsNullOrEmpty(expectedHash))
            {
                inAppUpdateState = InAppUpdateState.Failed;
                inAppUpdateErrorMessage = "Güvenlik Hatası: Güncelleme sunucusu paket doğrulama kodu (SHA-256) sağlamadı.";
                yield break;
            }

            // The cache lives under LocalApplicationData, so it does not depend on which install
            // root is later resolved.
            string appDataDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string cacheDir = Path.Combine(appDataDir, "DunyaKlasik", "cache");

            try
            {
                if (!Directory.Exists(cacheDir))
                {
                    Directory.CreateDirectory(cacheDir);
                }
            }
            catch (Exception ex)
            {
                inAppUpdateState = InAppUpdateState.Failed;
                inAppUpdateErrorMessage = "Önbellek dizini oluşturulamadı: " + ex.Message;
                yield break;
            }

            // Both names are keyed by the build code. For build 57, the files are update-57.part
            // and update-57.zip. The download always goes to the .part file, and only a verified
            // file is renamed to .zip.
            string partFile = Path.Combine(cacheDir, $"update-{result.remoteBuildCode}.part");
            string zipFile = Path.Combine(cacheDir, $"update-{result.remoteBuildCode}.zip");

            // A leftover partial download from an earlier attempt is removed so the new download
            // starts fresh. A failed delete is ignored and the download still proceeds.
            if (File.Exists(partFile))
            {
                try { File.Delete(partFile); } catch { }
            }

            // Download
            using (UnityWebRequest uwr = new UnityWebRequest(source, "GET"))
            {
                // UnityWebRequest aborts the request if it is not done within 180 seconds.
                uwr.timeout = 180;
                // When the request is aborted, the handler removes the partly written file itself.
                uwr.downloadHandler = new DownloadHandlerFile(partFile) { removeFileOnAbort = true };
                UnityWebRequestAsyncOperation reqOp = uwr.SendWebRequest();

                // Polls once per frame and publishes progress into the fields that the modal
                // reads.
                while (!reqOp.isDone)
                {
                    inAppUpdateProgress = reqOp.progress;
                    inAppUpdateDownloadedBytes = (long)uwr.downloadedBytes;
                    
                    // The size from the server is used as the total when known. Otherwise the
                    // total grows with the downloaded bytes, so the MB line never shows more
                    // downloaded than total.
                    if (result.packageSize > 0)
                    {
                        inAppUpdateTotalBytes = result.packageSize;
                    }
                    else
                    {
                        if (inAppUpdateDownloadedBytes > inAppUpdateTotalBytes)
                            inAppUpdateTotalBytes = inAppUpdateDownloadedBytes;
                    }

                    // The status text shows the rounded percentage and MB. For example, progress
                    // 0.42 with 22020096 bytes reads %42 (21.0 MB).
                    inAppUpdateStatusText = $"Yeni sürüm indiriliyor: %{Mathf.RoundToInt(inAppUpdateProgress * 100f)} ({(float)inAppUpdateDownloadedBytes / 1048576.0f:F1} MB)";
                    yield return null;
                }

                // A network or HTTP failure discards the partial file before the coroutine stops.
                if (uwr.result != UnityWebRequest.Result.Success)
                {
                    inAppUpdateState = InAppUpdateState.Failed;
                    inAppUpdateErrorMessage = "İndirme başarısız oldu: " + uwr.error;
                    try { if (File.Exists(partFile)) File.Delete(partFile); } catch { }
                    yield break;
                }
            }

            // Size Check
            if (result.packageSize > 0)
            {
                // A missing file counts as 0 bytes. For example, an expected 10485760 against
                // 10485000 downloaded fails with both numbers in the message.
                long actualLen = File.Exists(partFile) ? new FileInfo(partFile).Length : 0;
                if (actualLen != result.packageSize)
                {
                    inAppUpdateState = InAppUpdateState.Failed;
                    inAppUpdateErrorMessage = $"Paket boyut uyuşmazlığı: İndirilen {actualLen} bayt, beklenen {result.packageSize} bayt.";
                    try { if (File.Exists(partFile)) File.Delete(partFile); } catch { }
                    yield break;
                }
            }

            // Switches the stage and yields one frame first, so the Verifying title is drawn
            // before the hash runs synchronously on the main thread.
            inAppUpdateState = InAppUpdateState.Verifying;
            inAppUpdateStatusText = "Paket bütünlüğü (SHA-256) doğrulanıyor...";
            yield return null;

            // SHA-256 Verification
            string computedHash = "";
            try
            {
                using (var sha = SHA256.Create())
                {
                    using (FileStream fs = File.OpenRead(partFile))
                    {
                        // Each byte becomes two uppercase hex digits, giving 64 characters for
                        // SHA-256. The comparison below ignores case, so a lowercase hash from the
                        // server still matches.
                        byte[] hashBytes = sha.ComputeHash(fs);
                        StringBuilder sb = new StringBuilder();
                        for (int i = 0; i < hashBytes.Length; i++)
                            sb.Append(hashBytes[i].ToString("X2"));
                        computedHash = sb.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                inAppUpdateState = InAppUpdateState.Failed;
                inAppUpdateErrorMessage = "Paket doğrulanırken hata oluştu: " + ex.Message;
                try { if (File.Exists(partFile)) File.Delete(partFile); } catch { }
                yield break;
            }

            // On a mismatch the message shows only the first 8 characters of each hash, and the
            // unverified file is deleted.
            if (!string.Equals(computedHash, expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                inAppUpdateState = InAppUpdateState.Failed;
                inAppUpdateErrorMessage = $"Paket hash eşleşmedi!\nHesaplanan: {(computedHash.Length > 8 ? computedHash.Substring(0, 8) : computedHash)}...\nBeklenen: {(expectedHash.Length > 8 ? expectedHash.Substring(0, 8) : expectedHash)}...";
                try { if (File.Exists(partFile)) File.Delete(partFile); } catch { }
                yield break;
            }

            // Move to .zip
            if (File.Exists(zipFile))
            {
                try { File.Delete(zipFile); } catch { }
            }
            try
            {
                File.Move(partFile, zipFile);
            }
            catch (Exception ex)
            {
                inAppUpdateState = InAppUpdateState.Failed;
                inAppUpdateErrorMessage = "Paket hazırlanamadı: " + ex.Message;
                yield break;
            }

            // Yields one frame so the Installing title is shown before the file-system lookups
            // below.
            inAppUpdateState = InAppUpdateState.Installing;
            inAppUpdateStatusText = "Güncelleme hazırlanıyor...";
            yield return null;

            // Launch separate updater executable
            string appRoot = ResolveInstallationRoot();
            string updaterExe = Path.Combine(appRoot, "DunyaKlasikUpdater.exe");

            if (!File.Exists(updaterExe))
            {
                string localUpdater = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DunyaKlasikUpdater.exe");
                if (File.Exists(localUpdater))
                    updaterExe = localUpdater;
            }

            if (!File.Exists(updaterExe))
            {
                inAppUpdateState = InAppUpdateState.Failed;
                inAppUpdateErrorMessage = "Güncelleyici yürütülebilir dosyası (DunyaKlasikUpdater.exe) bulunamadı. Lütfen kurulumu yenileyin.";
                yield break;
            }

            // The half-second wait lets the restart message be drawn before the process exits.
            inAppUpdateState = InAppUpdateState.Restarting;
            inAppUpdateStatusText = "Güncelleme hazır. Oyun yeniden başlatılıyor...";
            yield return new WaitForSeconds(0.5f);

            // The updater argument string carries the zip path, this process's id, the version,
            // the build code and the root.
            int currentPid = System.Diagnostics.Process.GetCurrentProcess().Id;
            string launchArgsPart = "";
            // When the running game has either QA flag, the relaunch arguments forward batch mode,
            // -qaPing and -testProfile. That keeps the relaunched game on the temporary profile
            // chosen by ResolveDataDirectory.
            bool isQa = Array.IndexOf(Environment.GetCommandLineArgs(), "-qaInAppUpdate") >= 0 || 
                        Array.IndexOf(Environment.GetCommandLineArgs(), "-qaPing") >= 0;
            if (isQa)
            {
                launchArgsPart = " --launch-args \"-batchmode -qaPing -testProfile\"";
            }

            // Quotes and backslashes are stripped so the version cannot close its quoted argument
            // early. For example, 1.2"b becomes 1.2b.
            string safeVersion = (result.remoteVersion ?? "").Replace("\"", "").Replace("\\", "");
            string updaterArgs = $"--apply-zip \"{zipFile}\" --pid {currentPid} --newVersion \"{safeVersion}\" --newBuild {result.remoteBuildCode} --appRoot \"{appRoot}\"{launchArgsPart}";

            bool launched = false;
            try
            {
                // Shell execution is used. A null return from Process.Start means no new process
                // was started, and that is treated as a failure.
                launched = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = updaterExe,
                    Arguments = updaterArgs,
                    WorkingDirectory = appRoot,
                    UseShellExecute = true
                }) != null;
            }
            catch (Exception ex)
            {
                inAppUpdateState = InAppUpdateState.Failed;
                inAppUpdateErrorMessage = "Güncelleyici başlatılamadı: " + ex.Message;
                yield break;
            }

            if (!launched)
            {
                inAppUpdateState = InAppUpdateState.Failed;
                inAppUpdateErrorMessage = "Güncelleyici süreci oluşturulamadı.";
                yield break;
            }

            // Save preferences if possible before closing
            try { PreferencesFile.Write(preferencesPath, preferences); } catch { }

            Application.Quit();
        }

        /// <summary>
        /// True only with a model, a bot as the current player, and no winner yet (winner below 0).
        /// </summary>
        public bool ComputerTurn { get { return model != null && model.IsBot(model.State.player) && model.State.winner < 0; } }

        /// <summary>
        /// An in-range index gives the palette entry. Any other index falls back by parity: odd
        /// gives blue and even gives red. In C#, -1 % 2 is -1, so -1 gives blue.
        /// </summary>
        public Color PaletteColor(int colorIndex)
        {
            if (colorIndex >= 0 && colorIndex < PaletteColors.Length)
                return PaletteColors[colorIndex];
            return (colorIndex % 2 != 0) ? V1Theme.BlueTeam : V1Theme.RedTeam;
        }

        /// <summary>
        /// Prefers the colour stored in the match state for this player when it is a valid palette
        /// index. Out-of-range players fall back to 0 or 1 by parity, and otherwise the player
        /// number is used directly. For example, player 3 with a six-colour palette and no stored
        /// colours gives index 3.
        /// </summary>
        public int PlayerColorIndex(int p)
        {
            if (model != null && model.State != null && model.State.playerColors != null &&
                p >= 0 && p < model.State.playerColors.Length)
            {
                int ci = model.State.playerColors[p];
                if (ci >= 0 && ci < PaletteColors.Length) return ci;
            }
            if (p < 0 || p >= PaletteColors.Length)
                return (p % 2 != 0) ? 1 : 0;
            return p;
        }

        public Color PlayerColor(int p) { return PaletteColor(PlayerColorIndex(p)); }

        /// <summary>
        /// Sums troops over the regions owned by p, indexing the state arrays by region id, so
        /// owners and troops must cover every region id in the map.
        /// </summary>
        public int PlayerTotalTroops(int p)
        {
            if (model == null || model.State == null || map == null || map.regions == null) return 0;
            int total = 0;
            for (int i = 0; i < map.regions.Length; i++)
            {
                var r = map.regions[i];
                if (model.State.owners[r.id] == p) total += model.State.troops[r.id];
            }
            return total;
        }

        // Public properties for GameplayProcedures
        public WorldModel Model { get { return model; } set { model = value; } }
        /// <summary>
        /// An empty string means no modal; other code here tests modal != "" to detect an open
        /// modal.
        /// </summary>
        public void ClearModal() { modal = ""; }
        public string ActiveMessage { get { return message; } }
        public float MessageUntil { get { return messageUntil; } }
        public void TriggerNotification(string text) { Notify(text); }

        // Public test properties and methods for QA
        public int SelectedForTest { get { return selected; } set { selected = value; } }
        public int TargetForTest { get { return target; } set { target = value; } }
        public int AmountForTest { get { return amount; } set { amount = value; } }
        public bool LegalChoiceForTest(int id) { return LegalChoice(id); }

        /// <summary>
        /// Prepares the object without the scene. It builds a fresh model and match from the given
        /// map, clears hover and touch inspection, and defaults the save path to Temp/QA-TestUIUX
        /// under the working directory. It also clears the tactical timers, marks the app focused
        /// and up to date, and skips the fresh update check.
        /// </summary>
        public void InitializeForTest(WorldMap testMap, GamePreferences testPreferences = null, string testSavePath = null)
        {
            map = testMap;
            preferences = testPreferences ?? new GamePreferences();
            model = new WorldModel(map, null);
            model.NewMatch(true, true, 0, 0, null, null);
            hovered = -1;
            touchInspectedRegion = -1;
            savePath = testSavePath ?? Path.Combine(Directory.GetCurrentDirectory(), "Temp", "QA-TestUIUX", "world-match-v3.json");
            modal = "";
            appFocused = true;
            tacticalBotPresentationPaused = false;
            tacticalInitialWaitElapsed = 0f;
            tacticalResultTimer = 0f;
            mandatoryUpdateState = MandatoryUpdateState.UpToDate;
            skipFreshCheckForTest = true;
        }

        // Public accessors for Head-less Unity tests
        private bool Preview
        {
            get { return DeveloperPreview.Active; }
        }

        public int LastChangedRegion
        {
            get { return lastChangedRegion; }
            set { lastChangedRegion = value; }
        }

        public bool AppFocused
        {
            get { return appFocused; }
            set { appFocused = value; }
        }

        public Rect BoardRect
        {
            get { return board; }
            set { board = value; }
        }

        public float Zoom
        {
            get { return zoom; }
            set { zoom = value; }
        }

        public Vector2 Pan
        {
            get { return pan; }
            set { pan = value; }
        }

        /// <summary>
        /// The getter returns the combined touch and mouse inspection, but the setter writes only
        /// the touch value. A value set here can therefore read back differently when the layout
        /// rule prefers another input.
        /// </summary>
        public int HoveredRegion
        {
            get { return EffectiveInspectedRegion; }
            set { touchInspectedRegion = value; }
        }

        public int MouseHoverRegion
        {
            get { return hovered; }
            set { hovered = value; }
        }

        public int TouchInspectedRegion
        {
            get { return touchInspectedRegion; }
            set { touchInspectedRegion = value; }
        }

        public int EffectiveInspectedRegion
        {
            get
            {
                // Passes whether a modal is open and the region count to the layout rule, using 42
                // regions when no map is loaded.
                return GameplayLayout.GetEffectiveInspection(
                    touchInspectedRegion,
                    hovered,
                    modal != "",
                    map != null && map.regions != null ? map.regions.Length : 42
                );
            }
        }

        public string CurrentSavePath
        {
            get { return savePath; }
            set { savePath = value; }
        }

        public WorldMap CurrentMap
        {
            get { return map; }
        }

        /// <summary>
        /// Works like EffectiveInspectedRegion, but finds the mouse region fresh from mousePos
        /// instead of using the stored hover. The mouse counts as -1 when the board is not
        /// interactive or board mouse input is suppressed.
        /// </summary>
        public int ResolveBoardInspection(bool interactive, Vector2 mousePos, Rect area)
        {
            Rect mr = MapRect(area);
            int mouseInside = (interactive && !SuppressBoardMouse)
                ? RegionAt(area, mr, mousePos, false) : -1;
            return GameplayLayout.GetEffectiveInspection(
                touchInspectedRegion,
                mouseInside,
                modal != "",
                map != null && map.regions != null ? map.regions.Length : 42
            );
        }

        // ---- Conquest banner + last-change card ---------------------------
        public float ConquestBannerUntil { get { return conquestBannerUntil; } set { conquestBannerUntil = value; } }
        public string ConquestBannerRegionName { get { return conquestBannerRegionName; } }
        public int ConquestBannerAttacker { get { return conquestBannerAttacker; } }
        public int ConquestBannerMoved { get { return conquestBannerMoved; } }
        public bool PendingConquestBanner { get { return pendingConquestBanner; } }

        public Battle CurrentBattle { get { return battle; } set { battle = value; } }
        public float BattleRevealAt { get { return battleRevealAt; } set { battleRevealAt = value; } }
        public float BattleResultUntil { get { return battleResultUntil; } set { battleResultUntil = value; } }

        /// <summary>
        /// Returns 0 when there is no model, the match is not a combat-card prototype match, the
        /// stock array is missing, or the index is out of range.
        /// </summary>
        public int GetPlayerFocusStock(int playerIndex)
        {
            if (model == null || model.State == null || !model.State.isCombatCardPrototypeMatch) return 0;
            if (model.State.combatCardFocusStocks == null || playerIndex < 0 || playerIndex >= model.State.combatCardFocusStocks.Length) return 0;
            return model.State.combatCardFocusStocks[playerIndex];
        }

        public int GetPlayerPrecisionStock(int playerIndex)
        {
            if (model == null || model.State == null || !model.State.isCombatCardPrototypeMatch) return 0;
            if (model.State.combatCardPrecisionStocks == null || playerIndex < 0 || playerIndex >= model.State.combatCardPrecisionStocks.Length) return 0;
            return model.State.combatCardPrecisionStocks[playerIndex];
        }

        // Test Accessors for Integration Test Harness
        public float AttackerElapsedSecondsForTest { get; set; } = 0f;
        public float DefenderElapsedSecondsForTest { get; set; } = 0f;
        public float BattleResultUntilForTest { get { return battleResultUntil; } set { battleResultUntil = value; } }
        public Battle BattleForTest { get { return battle; } set { battle = value; } }
        public BattleFlowState BattleFlowForTest { get { return battleFlow; } set { battleFlow = value; } }
        public OnlineBattlePrepareData ActivePrepareBattleForTest { get { return activePrepareBattle; } }
        public bool IsAwaitingDefenseForTest { get { return isAwaitingDefense; } }
        public int AiAttacksForTest { get { return aiAttacks; } }
        public float NextAiTimeForTest { get { return nextAiTime; } set { nextAiTime = value; } }
        public float BattleTimeoutAtForTest { get { return battleTimeoutAt; } set { battleTimeoutAt = value; } }
        public float TimingMeterValueForTest { get { return timingMeterValue; } set { timingMeterValue = value; } }
        public bool TimingMeterStoppedForTest { get { return timingMeterStopped; } set { timingMeterStopped = value; } }
        public int ChosenAttackDiceForTest { get { return chosenAttackDice; } set { chosenAttackDice = value; } }
        public int ChosenDefenseDiceForTest { get { return chosenDefenseDice; } set { chosenDefenseDice = value; } }
        public int BattleSourceForTest { get { return battleSource; } }
        public int BattleTargetForTest { get { return battleTarget; } }
        public void UpdateForTest() { Update(); }
        public void ExecuteBattleRollForTest() { ExecuteBattleRoll(); }

        // Zaman kaydırıcısı — null iken Time.unscaledTime kullanılır.
        public float? PresentationTimeOverride { get; set; } = null;
        /// <summary>
        /// Returns the override when it is set. RecordAttackTrail and the other methods here read
        /// Time.unscaledTime directly, so the override affects only callers of this property.
        /// </summary>
        public float PresentationTime => PresentationTimeOverride ?? Time.unscaledTime;

        /// <summary>
        /// Replaces any earlier trail with one that expires 3.5 seconds after the current unscaled
        /// time. If a modal is open, the trail is recorded but not active on the map, and its map
        /// start time is 0.
        /// </summary>
        public void RecordAttackTrail(Battle b)
        {
            if (b == null) return;
            bool noModal = string.IsNullOrEmpty(modal);
            lastAttackTrail = new AttackTrail {
                source = b.source, target = b.target, attacker = b.attacker, defender = b.defender,
                lostAttack = b.lostAttack, lostDefense = b.lostDefense, captured = b.captured,
                timestamp = Time.unscaledTime, expiry = Time.unscaledTime + 3.5f,
                activeOnMap = noModal, mapStartTime = noModal ? Time.unscaledTime : 0f
            };
        }

        public void ClearAttackTrail()
        {
            lastAttackTrail = null;
        }

        /// <summary>
        /// Only during the Attack phase. It prefers the current selection, then a pending prepared
        /// battle, then a battle that is still rolling before its reveal time. Ids of 0 or below
        /// count as no route.
        /// </summary>
        public bool GetActiveAttackMapRoute(out int src, out int tgt)
        {
            src = tgt = -1;
            if (model == null || model.State == null || model.State.phase != Phase.Attack) return false;
            
            if (selected > 0 && target > 0)
            {
                src = selected; tgt = target; return true;
            }
            if (activePrepareBattle != null)
            {
                src = activePrepareBattle.source; tgt = activePrepareBattle.target;
                return src > 0 && tgt > 0;
            }
            if (battle != null && battleFlow == BattleFlowState.Rolling && Time.unscaledTime < battleRevealAt)
            {
                src = battle.source; tgt = battle.target;
                return src > 0 && tgt > 0;
            }
            return false;
        }

        /// <summary>
        /// Captures the names and counts now. An open modal defers the 4-second banner through the
        /// pending flag and leaves the end time unchanged. A target region of 0 or below gives an
        /// empty region name.
        /// </summary>
        public void TriggerConquestBanner(int targetRegion, int attackerPlayer, int movedTroops)
        {
            conquestBannerRegionName = model != null && targetRegion > 0 ? model.Region(targetRegion).name : "";
            conquestBannerAttackerName = model != null ? model.PlayerName(attackerPlayer) : Player(attackerPlayer);
            conquestBannerAttacker = attackerPlayer;
            conquestBannerMoved = movedTroops;
            float duration = 4.0f;
            if (modal != "")
            {
                pendingConquestBanner = true;
            }
            else
            {
                conquestBannerUntil = Time.unscaledTime + duration;
                pendingConquestBanner = false;
            }
        }

        // Data directory override for tests
        public static string DataDirectoryOverride { get; set; }
        /// <summary>
        /// Has a private setter and is not assigned anywhere in this file.
        /// </summary>
        public static string ActiveDataDirectory { get; private set; }

        /// <summary>
        /// True if any argument starts with -qa, ignoring case; null entries are skipped and a null
        /// array gives false.
        /// </summary>
        public static bool HasQaFlags(string[] args)
        {
            if (args == null) return false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] != null && args[i].StartsWith("-qa", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Resolves the data directory. An explicit -profile path wins, is made absolute and is
        /// created. Otherwise -testProfile uses Temp/TestProfile under the working directory. Any
        /// remaining QA flag throws, so QA runs never reach the fallback user directory. For
        /// example, "-qaPing -testProfile" gives the temp profile, and "-qaPing" alone throws.
        /// </summary>
        public static string ResolveDataDirectory(string[] args, string fallback)
        {
            bool isQa = HasQaFlags(args);

            if (args != null)
            {
                // Explicit profile argument takes priority over everything
                int profileIdx = Array.IndexOf(args, "-profile");
                if (profileIdx >= 0)
                {
                    // A missing, empty or dash-prefixed value after -profile is taken as a missing
                    // path and throws, instead of the next flag being used as a folder.
                    if (profileIdx + 1 < args.Length && !string.IsNullOrEmpty(args[profileIdx + 1]) && !args[profileIdx + 1].StartsWith("-"))
                    {
                        string path = Path.GetFullPath(args[profileIdx + 1]);
                        Directory.CreateDirectory(path);
                        return path;
                    }
                    else
                    {
                        throw new InvalidOperationException("Geçersiz -profile argümanı. Bir klasör yolu belirtilmelidir.");
                    }
                }

                if (Array.IndexOf(args, "-testProfile") >= 0)
                {
                    string temp = Path.Combine(Directory.GetCurrentDirectory(), "Temp", "TestProfile");
                    Directory.CreateDirectory(temp);
                    return temp;
                }
            }

            if (isQa)
            {
                throw new InvalidOperationException("QA komutları ayrı bir test profili gerektirir (-profile <dizin> veya -testProfile). Kullanıcı kayıt dizinine erişim engellendi.");
            }

            return fallback;
        }
    }
}
