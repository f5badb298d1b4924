// Stand-in for UnityEngine.Sprite (no Unity here): a rectangle of a texture.
namespace UnityEngine
{
    public sealed class Sprite : Object
    {
        Texture2D m_texture;
        Rect m_rect;

        Sprite()
        {
        }

        // The pivot only places the sprite when drawn, which the stand-in never does.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { m_texture = texture, m_rect = rect };
        }

        public Texture2D texture
        {
            get { return m_texture; }
        }

        public Rect rect
        {
            get { return m_rect; }
        }
    }
}
