using System;

namespace BraleMex
{
    public enum UpdateCheckStatus
    {
        Checking,
        UpToDate,
        UpdateAvailable,
        Error
    }

    /// <summary>
    /// Outcome of one version check. Every result carries the local version and build, since the
    /// dialogs show them whatever the status.
    /// </summary>
    public class UpdateCheckResult
    {
        public UpdateCheckStatus status;
        public string localVersion;
        public int localBuildCode;
        public string remoteVersion;
        public int remoteBuildCode;
        public string notes;
        public string targetUrl;
        public string packageUrl;
        public string packageSha256;
        public long packageSize;
        public string errorMessage;
        public UpdateManifest manifest;
    }

    /// <summary>
    /// surum.json: one entry per platform, plus notes used when an entry has none.
    /// </summary>
    [Serializable]
    public class UpdateManifest
    {
        public UpdateManifestPlatformEntry windows;
        public UpdateManifestPlatformEntry android;
        public string notes;
    }

    [Serializable]
    public class UpdateManifestPlatformEntry
    {
        public string version;
        public int buildCode;
        public string url;
        public string packageUrl;
        public string sha256;
        public long size;
        public string notes;
    }
}
