// Stand-in for UnityEngine.Texture2D (no Unity here): real pixels (8 bits a channel), rows from the
// bottom as on the engine. LoadImage decodes with StbImageSharp and EncodeToPNG/JPG encode with
// StbImageWriteSharp (image files store rows from the top, so rows are flipped both ways).
// ReadPixels leaves the pixels as they are: nothing is ever rendered. A shallow copy
// (Instantiate) copies the pixels before its first change, so it never changes the original.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public class Texture2D : Texture
    {
        Color32[] m_pixels;
        TextureFormat m_format;

        // The id this texture had when its pixel array was made; a shallow copy has another id.
        int m_stateId;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// The mipChain argument is ignored and only the full-size level is stored, so
        /// GetRawTextureData never holds mip levels; on the engine, a texture made with a mip chain
        /// has the smaller levels as well, and its raw data includes them.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_format = textureFormat;
            Allocate(width, height);
        }

        void Allocate(int width, int height)
        {
            m_width = Math.Max(0, width);
            m_height = Math.Max(0, height);
            m_pixels = new Color32[m_width * m_height];
            m_stateId = GetInstanceID();
        }

        void BeforeChange()
        {
            if (m_stateId != GetInstanceID())
            {
                m_pixels = (Color32[])m_pixels.Clone();
                m_stateId = GetInstanceID();
            }
        }

        // Alpha is kept only by the formats that have it.
        Color32 Stored(Color32 c)
        {
            if (m_format == TextureFormat.RGB24)
            {
                c.a = 255;
            }
            return c;
        }

        public Color GetPixel(int x, int y)
        {
            if (m_pixels.Length == 0)
            {
                return Color.clear;
            }
            // Coordinates wrap around, as with the default repeat wrap mode.
            x = ((x % m_width) + m_width) % m_width;
            y = ((y % m_height) + m_height) % m_height;
            return m_pixels[y * m_width + x];
        }

        public Color[] GetPixels()
        {
            return GetPixels(0, 0, m_width, m_height);
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > m_width || y + blockHeight > m_height)
            {
                throw new ArgumentException("Texture rectangle is out of bounds (" + x + "," + y + "," + blockWidth + "," + blockHeight + " in " + m_width + "x" + m_height + ").");
            }
            var colors = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
            {
                for (int col = 0; col < blockWidth; col++)
                {
                    colors[row * blockWidth + col] = m_pixels[(y + row) * m_width + x + col];
                }
            }
            return colors;
        }

        public void SetPixels(Color[] colors)
        {
            CheckPixelCount(colors == null ? 0 : colors.Length);
            BeforeChange();
            for (int i = 0; i < m_pixels.Length; i++)
            {
                m_pixels[i] = Stored(colors[i]);
            }
        }

        public Color32[] GetPixels32()
        {
            return (Color32[])m_pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckPixelCount(colors == null ? 0 : colors.Length);
            BeforeChange();
            for (int i = 0; i < m_pixels.Length; i++)
            {
                m_pixels[i] = Stored(colors[i]);
            }
        }

        void CheckPixelCount(int count)
        {
            if (count < m_pixels.Length)
            {
                throw new ArgumentException("Array size must be at least width*height (" + m_pixels.Length + "), got " + count + ".");
            }
        }

        /// <summary>
        /// Apply does nothing in this stub, since the pixel array is already what is read back. On
        /// the engine, Apply uploads the changed pixels to the GPU, and nothing drawn sees the
        /// changes until it is called.
        /// </summary>
        public void Apply()
        {
        }

        // The new pixels are blank.
        public bool Resize(int width, int height)
        {
            Allocate(width, height);
            return true;
        }

        // Reads from the active render target; nothing is rendered, so the pixels stay as they are.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            if (destX < 0 || destY < 0 || destX + (int)source.width > m_width || destY + (int)source.height > m_height)
            {
                Debug.LogError("Trying to read pixel out of bounds");
            }
        }

        // PNG, JPEG, BMP, TGA and the other formats stb_image reads. The texture takes the image's
        // size; the format becomes RGB24 for a JPEG and ARGB32 for the others.
        public bool LoadImage(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return false;
            }
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (image == null || image.Data == null || image.Width <= 0 || image.Height <= 0)
            {
                return false;
            }
            bool jpeg = data.Length > 1 && data[0] == 0xFF && data[1] == 0xD8;
            m_format = jpeg ? TextureFormat.RGB24 : TextureFormat.ARGB32;
            Allocate(image.Width, image.Height);
            for (int y = 0; y < m_height; y++)
            {
                int src = (m_height - 1 - y) * m_width * 4;
                for (int x = 0; x < m_width; x++, src += 4)
                {
                    var c = new Color32(image.Data[src], image.Data[src + 1], image.Data[src + 2], image.Data[src + 3]);
                    m_pixels[y * m_width + x] = Stored(c);
                }
            }
            return true;
        }

        public byte[] EncodeToPNG()
        {
            bool alpha = m_format != TextureFormat.RGB24;
            var components = alpha ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue;
            using (var stream = new MemoryStream())
            {
                new ImageWriter().WritePng(TopDownBytes(alpha), m_width, m_height, components, stream);
                return stream.ToArray();
            }
        }

        // At the engine's default quality, 75.
        public byte[] EncodeToJPG()
        {
            using (var stream = new MemoryStream())
            {
                new ImageWriter().WriteJpg(TopDownBytes(false), m_width, m_height, StbImageWriteSharp.ColorComponents.RedGreenBlue, stream, 75);
                return stream.ToArray();
            }
        }

        byte[] TopDownBytes(bool alpha)
        {
            int channels = alpha ? 4 : 3;
            var bytes = new byte[m_width * m_height * channels];
            int dst = 0;
            for (int y = m_height - 1; y >= 0; y--)
            {
                for (int x = 0; x < m_width; x++)
                {
                    Color32 c = m_pixels[y * m_width + x];
                    bytes[dst++] = c.r;
                    bytes[dst++] = c.g;
                    bytes[dst++] = c.b;
                    if (alpha)
                    {
                        bytes[dst++] = c.a;
                    }
                }
            }
            return bytes;
        }

        int BytesPerPixel
        {
            get { return m_format == TextureFormat.RGB24 ? 3 : 4; }
        }

        // The pixels in the texture's format, rows from the bottom.
        public byte[] GetRawTextureData()
        {
            int size = BytesPerPixel;
            var bytes = new byte[m_pixels.Length * size];
            for (int i = 0; i < m_pixels.Length; i++)
            {
                Color32 c = m_pixels[i];
                int o = i * size;
                if (m_format == TextureFormat.ARGB32)
                {
                    bytes[o] = c.a;
                    bytes[o + 1] = c.r;
                    bytes[o + 2] = c.g;
                    bytes[o + 3] = c.b;
                }
                else
                {
                    bytes[o] = c.r;
                    bytes[o + 1] = c.g;
                    bytes[o + 2] = c.b;
                    if (size == 4)
                    {
                        bytes[o + 3] = c.a;
                    }
                }
            }
            return bytes;
        }

        public void LoadRawTextureData(byte[] data)
        {
            int size = BytesPerPixel;
            if (data == null || data.Length < m_pixels.Length * size)
            {
                throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            }
            BeforeChange();
            for (int i = 0; i < m_pixels.Length; i++)
            {
                int o = i * size;
                if (m_format == TextureFormat.ARGB32)
                {
                    m_pixels[i] = new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]);
                }
                else
                {
                    m_pixels[i] = new Color32(data[o], data[o + 1], data[o + 2], size == 4 ? data[o + 3] : (byte)255);
                }
            }
        }
    }
}
