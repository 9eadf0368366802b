using System;

namespace BraleMex
{
    /// <summary>
    /// The installed version and the update manifest address.
    /// </summary>
    public static class AppVersionConfig
    {
        public const string Version = "0.11.9";
        public const int BuildCode = 32;
        public const string DefaultManifestUrl = "https://game-updates.example/surum.json";
        /// <summary>
        /// Environment variable that replaces DefaultManifestUrl, e.g. with the update server's
        /// stand-in on 127.0.0.1.
        /// </summary>
        public const string ManifestUrlVariable = "BRALEMEX_MANIFEST_URL";

        /// <summary>
        /// Shown after the product name, e.g. "v0.11.9 (Derleme 32)".
        /// </summary>
        public static string FullVersionString => "v" + Version + " (Derleme " + BuildCode + ")";

        public static string ManifestUrl
        {
            get
            {
                string url = Environment.GetEnvironmentVariable(ManifestUrlVariable);
                return string.IsNullOrEmpty(url) ? DefaultManifestUrl : url;
            }
        }
    }
}
