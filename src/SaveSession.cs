using System;
using System.IO;

namespace BraleMex
{
    /// <summary>
    /// Holds the save's .lock file open and unshared, so a second copy of the game (or a second
    /// session in this one) cannot use the same save. The constructor throws when the lock is held.
    /// </summary>
    public class SaveSession : IDisposable
    {
        private FileStream lockStream;

        public SaveSession(string lockPath)
        {
            lockStream = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        public void Dispose()
        {
            lockStream?.Dispose();
            lockStream = null;
        }
    }

    public static class DeveloperPreview
    {
        /// <summary>
        /// True only for the exact -preview argument, not -menuPreview and the like.
        /// </summary>
        public static bool Active => Array.IndexOf(Environment.GetCommandLineArgs(), "-preview") >= 0;
    }
}
