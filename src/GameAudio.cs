using UnityEngine;

namespace BraleMex
{
    /// <summary>
    /// Plays the game's cues. There is no audio device here and no clips ship with the game, so a
    /// cue plays nothing.
    /// </summary>
    public class GameAudio : MonoBehaviour
    {
        public void Play(GameCue cue, float volume01)
        {
        }
    }
}
