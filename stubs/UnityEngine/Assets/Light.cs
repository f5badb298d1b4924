// Stand-in for UnityEngine.Light (no Unity here): a light that lights nothing.
namespace UnityEngine
{
    public sealed class Light : Behaviour
    {
    }
}
