// Stand-in for UnityEngine.Texture (no Unity here): the base of the textures, with their size.
namespace UnityEngine
{
    public class Texture : Object
    {
        internal int m_width;
        internal int m_height;

        protected Texture()
        {
        }

        public virtual int width
        {
            get { return m_width; }
        }

        public virtual int height
        {
            get { return m_height; }
        }
    }
}
