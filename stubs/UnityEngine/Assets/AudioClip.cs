// Stand-in for UnityEngine.AudioClip (no Unity here): a blank clip, no sound.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        // Resources makes the blank clips.
        internal AudioClip()
        {
        }

        public float length
        {
            get { return 0f; }
        }
    }
}
