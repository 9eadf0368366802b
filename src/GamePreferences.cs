using System;
using System.IO;
using UnityEngine;

namespace BraleMex
{
    /// <summary>
    /// Player settings kept in world-preferences.json.
    /// </summary>
    [Serializable]
    public class GamePreferences
    {
        public bool guideEnabled = true;
        public bool reducedMotion;
        // 0 fast, 1 normal, 2 calm.
        public int aiPace = 1;
        public float soundVolume = 0.8f;
        public bool updateNotificationsEnabled = true;

        private static readonly float[] ComputerPace = { 0.25f, 0.65f, 1.30f };
        private static readonly float[] TacticalPace = { 0.5f, 1.2f, 2.0f };

        public GamePreferences Copy() => (GamePreferences)MemberwiseClone();

        public void Validate()
        {
            if (aiPace < 0 || aiPace > 2) throw new InvalidOperationException("Bilgisayar hızı geçersiz.");
            if (!(soundVolume >= 0f && soundVolume <= 1f)) throw new InvalidOperationException("Ses düzeyi geçersiz.");
        }

        /// <summary>
        /// Seconds between classic computer moves; doubled while a move animation is on the map.
        /// </summary>
        public float ComputerDelay(bool movementVisible) => ComputerPace[aiPace] * (movementVisible ? 2f : 1f);

        /// <summary>
        /// The tactical pause the settings label names for each pace. The flag does not change it:
        /// callers pass either reducedMotion or MovementVisible.
        /// </summary>
        public float TacticalMoveDelay(bool flag) => TacticalPace[aiPace];

        /// <summary>
        /// How long a bot-led tactical result holds: 0.6 s past the move pause (1.8 s at normal
        /// pace), no extra with reduced motion.
        /// </summary>
        public float TacticalResultDelay(bool reducedMotion) => TacticalPace[aiPace] + (reducedMotion ? 0f : 0.6f);
    }

    public static class PreferencesFile
    {
        /// <summary>
        /// Never throws: a missing, unreadable or out-of-range file gives the defaults.
        /// </summary>
        public static GamePreferences Load(string path)
        {
            try
            {
                var prefs = JsonUtility.FromJson<GamePreferences>(File.ReadAllText(path));
                prefs.Validate();
                return prefs;
            }
            catch (Exception)
            {
                return new GamePreferences();
            }
        }

        /// <summary>
        /// Replaces the file atomically; I/O failures reach the caller.
        /// </summary>
        public static void Write(string path, GamePreferences prefs) => AtomicTextFile.Write(path, JsonUtility.ToJson(prefs, true), false, null);
    }
}
