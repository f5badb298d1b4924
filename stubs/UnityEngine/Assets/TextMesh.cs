// Stand-in for UnityEngine.TextMesh and TextAlignment (no Unity here): text drawn in the world,
// kept with its look; nothing is drawn.
namespace UnityEngine
{
    public enum TextAlignment
    {
        Left,
        Center,
        Right
    }

    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public TextAlignment alignment { get; set; } = TextAlignment.Left;
        public Color color { get; set; } = Color.white;
        public float characterSize { get; set; } = 1f;
        public int fontSize { get; set; }
    }
}
