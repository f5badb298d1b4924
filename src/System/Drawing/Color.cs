/*
 * Provides a small color made of alpha, red, green and blue bytes, built through FromArgb; outside
 * code cannot change it because the setters are private.
 */
namespace System.Drawing
{
    // minimal color type with alpha, red, green and blue bytes.
    public class Color
    {
        public Color()
        {
        }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            Color color = new Color();
            color.R = r;
            color.G = g;
            color.B = b;
            color.A = a;
            return color;
        }

        public byte R { get; private set; }

        public byte G { get; private set; }

        public byte B { get; private set; }

        public byte A { get; private set; }

        /// <summary>
        /// All four components are zero, the default byte value.
        /// </summary>
        public static Color Empty = new Color();
    }
}
