// Stand-in for UnityEngine.Texture (no Unity here): the base of the textures, with their size.
// As on the engine, only a render texture can be resized through width and height.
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
            set { throw new System.NotSupportedException("Texture.width can't be set on a " + GetType().Name); }
        }

        public virtual int height
        {
            get { return m_height; }
            set { throw new System.NotSupportedException("Texture.height can't be set on a " + GetType().Name); }
        }
    }
}
