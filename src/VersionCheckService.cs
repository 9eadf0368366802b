using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace BraleMex
{
    /// <summary>
    /// Fetches the update manifest and compares it with the installed build. Only a manifest whose
    /// build for this platform is not higher than the installed one reports UpToDate; every fault
    /// reports Error.
    /// </summary>
    public static class VersionCheckService
    {
        /// <summary>
        /// Calls onComplete exactly once, with an Error result when the address is refused or the
        /// request fails.
        /// </summary>
        public static IEnumerator CheckForUpdatesCoroutine(string manifestUrl, bool isMobilePlatform, Action<UpdateCheckResult> onComplete, int timeoutSeconds)
        {
            // Plain HTTP is allowed only on the loopback names, as for the package download.
            if (!IsValidHttpsUri(manifestUrl) && !IsLoopbackHttpUri(manifestUrl))
            {
                onComplete?.Invoke(ErrorResult("Güncelleme adresi geçerli bir HTTPS adresi değil."));
                yield break;
            }

            string error = null;
            string text = null;
            using (UnityWebRequest request = UnityWebRequest.Get(manifestUrl))
            {
                request.timeout = timeoutSeconds;
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    error = string.IsNullOrEmpty(request.error) ? "Sunucuya ulaşılamadı." : request.error;
                }
                else
                {
                    text = request.downloadHandler.text;
                }
            }

            onComplete?.Invoke(error != null ? ErrorResult(error) : EvaluateManifest(text, AppVersionConfig.Version, AppVersionConfig.BuildCode, isMobilePlatform));
        }

        /// <summary>
        /// Never throws and never returns null. The platform entry's build code decides: higher
        /// than localBuildCode is UpdateAvailable, otherwise UpToDate. Version texts are only shown.
        /// </summary>
        public static UpdateCheckResult EvaluateManifest(string manifestJson, string localVersion, int localBuildCode, bool isMobilePlatform)
        {
            UpdateCheckResult result = new UpdateCheckResult { status = UpdateCheckStatus.Error, localVersion = localVersion, localBuildCode = localBuildCode };
            try
            {
                result.manifest = string.IsNullOrWhiteSpace(manifestJson) ? null : JsonUtility.FromJson<UpdateManifest>(manifestJson);
            }
            catch (Exception)
            {
                result.manifest = null;
            }

            // An absent key still gives an empty entry, so a build code of 0 means "no entry".
            UpdateManifestPlatformEntry entry = result.manifest == null ? null : (isMobilePlatform ? result.manifest.android : result.manifest.windows);
            if (entry == null || entry.buildCode <= 0)
            {
                result.errorMessage = "Güncelleme bilgisi okunamadı veya geçersiz.";
                return result;
            }

            result.remoteVersion = entry.version;
            result.remoteBuildCode = entry.buildCode;
            result.notes = !string.IsNullOrEmpty(entry.notes) ? entry.notes : result.manifest.notes;
            result.targetUrl = entry.url;
            result.packageUrl = entry.packageUrl;
            result.packageSha256 = entry.sha256;
            result.packageSize = entry.size;
            result.status = entry.buildCode > localBuildCode ? UpdateCheckStatus.UpdateAvailable : UpdateCheckStatus.UpToDate;
            return result;
        }

        /// <summary>
        /// True only for an absolute https address with a host.
        /// </summary>
        public static bool IsValidHttpsUri(string uri)
        {
            return Uri.TryCreate(uri, UriKind.Absolute, out Uri parsed) && parsed.Scheme == Uri.UriSchemeHttps && !string.IsNullOrEmpty(parsed.Host);
        }

        static bool IsLoopbackHttpUri(string uri)
        {
            return Uri.TryCreate(uri, UriKind.Absolute, out Uri parsed) && parsed.Scheme == Uri.UriSchemeHttp && (parsed.Host == "127.0.0.1" || parsed.Host == "localhost");
        }

        static UpdateCheckResult ErrorResult(string message)
        {
            return new UpdateCheckResult { status = UpdateCheckStatus.Error, errorMessage = message, localVersion = AppVersionConfig.Version, localBuildCode = AppVersionConfig.BuildCode };
        }
    }
}
