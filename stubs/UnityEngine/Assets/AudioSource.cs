// Stand-in for UnityEngine.AudioSource (no Unity here): nothing is played.
namespace UnityEngine
{
    public sealed class AudioSource : Behaviour
    {
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position)
        {
        }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
        }
    }
}
