using UnityEngine;

namespace BraleMex
{
    /// <summary>
    /// Plays the game's cues through an AudioSource, one clip per cue from Resources/Audio/&lt;cue&gt;.
    /// No clips ship with the game, so a missing clip plays nothing.
    /// </summary>
    public class GameAudio : MonoBehaviour
    {
        private AudioSource source;

        private void Awake()
        {
            source = gameObject.AddComponent<AudioSource>();
        }

        public void Play(GameCue cue, float volume01)
        {
            AudioClip clip = Resources.Load<AudioClip>("Audio/" + cue);
            if (clip != null) source.PlayOneShot(clip, Mathf.Clamp01(volume01));
        }
    }
}
