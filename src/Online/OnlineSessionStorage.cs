/*
 * Saves, loads and expires one OnlineSavedSession as JSON, stored in the active data directory or,
 * when that is empty, in Unity's persistent data path. HasPendingSession loads the file and
 * rejects a session that lacks a token or room code. It measures the window from the disconnect
 * time, or from the last activity when no disconnect was recorded, and deletes the file once the
 * window has run out. UpdateDisconnectTime rewrites that time on a session that is already saved.
 */
using System;
using System.IO;
using UnityEngine;

namespace BraleMex.Online
{
    /// <summary>
    /// Keeps one saved online session per profile, as JSON beside the profile's other data. A
    /// session may be resumed for 60 seconds after the disconnect (or the last activity).
    /// </summary>
    public static class OnlineSessionStorage
    {
        private const int ReconnectWindowSeconds = 60;
        private const string FileName = "online-session.json";

        private static string FilePath()
        {
            string directory = WorldGame.ActiveDataDirectory;
            if (string.IsNullOrEmpty(directory)) directory = Application.persistentDataPath;
            return Path.Combine(directory, FileName);
        }

        public static void SaveSession(OnlineSavedSession session)
        {
            if (session == null) return;
            string path = FilePath();
            // WriteAllText throws when the folder is missing, so the folder is created first.
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonUtility.ToJson(session));
        }

        public static OnlineSavedSession LoadSession()
        {
            string path = FilePath();
            if (!File.Exists(path)) return null;
            // A file that cannot be read or parsed is reported as no session instead of throwing.
            try
            {
                return JsonUtility.FromJson<OnlineSavedSession>(File.ReadAllText(path));
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static bool HasPendingSession(out OnlineSavedSession session, out int remainingSeconds)
        {
            session = LoadSession();
            remainingSeconds = 0;
            // A session without a token or room code counts as unusable. Unlike an expired
            // session, it is left on disk.
            if (session == null || string.IsNullOrEmpty(session.reconnectToken) || string.IsNullOrEmpty(session.roomCode))
            {
                session = null;
                return false;
            }
            // Example: a disconnect recorded at 1000 with the clock now at 1045 gives 60 - 45 = 15
            // seconds left. At exactly 1060 the result is 0 and the session still counts as
            // pending. At 1061 the result is -1 and the file is deleted.
            long anchor = session.disconnectUnixTime > 0 ? session.disconnectUnixTime : session.lastActiveUnixTime;
            long remaining = ReconnectWindowSeconds - (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - anchor);
            if (remaining < 0)
            {
                ClearSession();
                session = null;
                return false;
            }
            // A timestamp ahead of the current clock would make remaining exceed 60, so the value
            // is capped at the window before the cast to int.
            remainingSeconds = (int)Math.Min(ReconnectWindowSeconds, remaining);
            return true;
        }

        public static void ClearSession()
        {
            string path = FilePath();
            if (File.Exists(path)) File.Delete(path);
        }

        /// <summary>
        /// 0 means now; 0 cannot be stored as given because it means "no disconnect".
        /// </summary>
        public static void UpdateDisconnectTime(long unixSeconds)
        {
            // Acts only on a session that is already saved and never creates one.
            OnlineSavedSession session = LoadSession();
            if (session == null) return;
            session.disconnectUnixTime = unixSeconds > 0 ? unixSeconds : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            SaveSession(session);
        }
    }
}
