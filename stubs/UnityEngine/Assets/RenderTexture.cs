// Stand-in for UnityEngine.RenderTexture (no Unity here): a sized target that is never drawn
// into, and the active one.
namespace UnityEngine
{
    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            m_width = width;
            m_height = height;
        }

        public static RenderTexture active { get; set; }
    }
}
