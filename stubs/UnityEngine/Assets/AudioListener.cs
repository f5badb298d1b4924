// Stand-in for UnityEngine.AudioListener (no Unity here): the master volume is kept; nothing is
// heard.
namespace UnityEngine
{
    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }
}
