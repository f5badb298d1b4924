// Stand-in for UnityEngine.MeshRenderer (no Unity here): a Renderer for the MeshFilter's mesh.
namespace UnityEngine
{
    public class MeshRenderer : Renderer
    {
    }
}
