// Stand-in for UnityEngine.RuntimeAnimatorController (no Unity here): a blank controller asset.
namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
        protected RuntimeAnimatorController()
        {
        }
    }
}
