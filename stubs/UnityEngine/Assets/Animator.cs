// Stand-in for UnityEngine.Animator (no Unity here): records the state last asked for; nothing is
// animated.
namespace UnityEngine
{
    public sealed class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        // The state last passed to Play, for the stand-in's driver.
        internal string StateName { get; private set; }

        public void Play(string stateName, int layer, float normalizedTime)
        {
            StateName = stateName;
        }
    }
}
