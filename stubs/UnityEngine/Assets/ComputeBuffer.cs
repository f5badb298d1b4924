// Stand-in for UnityEngine.ComputeBuffer (no GPU here): the project only declares a field of this
// type, so the class has no members.
namespace UnityEngine
{
    public sealed class ComputeBuffer
    {
    }
}
