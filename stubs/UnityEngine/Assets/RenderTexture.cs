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

        public override int width
        {
            get { return m_width; }
            set { m_width = value; }
        }

        public override int height
        {
            get { return m_height; }
            set { m_height = value; }
        }
    }
}
