// Stand-in for Unity's UnityEngine.AudioSource and AudioClip: there is no audio device, so a clip plays nothing.
namespace UnityEngine
{
    public class AudioClip : Object
    {
    }

    public class AudioSource : Behaviour
    {
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
        }
    }
}
