// Stand-in for UnityEngine.Animation (no Unity here): records the clip last played; nothing is
// animated.
namespace UnityEngine
{
    public sealed class Animation : Behaviour
    {
        // The clip last passed to Play, for the stand-in's driver.
        internal string ClipName { get; private set; }

        public bool Play(string animation)
        {
            ClipName = animation;
            return true;
        }
    }
}
