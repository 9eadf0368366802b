using UnityEngine;

namespace BraleMex
{
    /// <summary>
    /// Plays the game's cues. There is no audio device here and no clips ship with the game, so a
    /// cue is only recorded with its volume.
    /// </summary>
    public class GameAudio : MonoBehaviour
    {
        public GameCue lastCue;
        public float lastVolume;

        public void Play(GameCue cue, float volume01)
        {
            lastCue = cue;
            lastVolume = Mathf.Clamp01(volume01);
        }
    }
}
