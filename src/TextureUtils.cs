using System.IO;
using UnityEngine;

/// <summary>
/// Texture helpers: reading Truevision TGA files, which Texture2D.LoadImage does not read.
/// </summary>
public static class TextureUtils
{
    /// <summary>
    /// Reads an uncompressed or run-length encoded TGA (true colour 24/32 bit or 8 bit grey).
    /// Returns null when the file can't be read or its kind is not one of those.
    /// </summary>
    public static Texture2D LoadTGA(string fileName)
    {
        byte[] data;
        if (PlatformUtils.ReadAllBytes(fileName, out data).Failed() || data.Length < 18)
            return null;

        int idLength = data[0];
        int colorMapType = data[1];
        int imageType = data[2];
        int colorMapLength = data[5] | (data[6] << 8);
        int colorMapEntryBits = data[7];
        int width = data[12] | (data[13] << 8);
        int height = data[14] | (data[15] << 8);
        int bitsPerPixel = data[16];
        bool topOrigin = (data[17] & 0x20) != 0;

        bool rle = imageType == 10 || imageType == 11;
        bool grey = imageType == 3 || imageType == 11;
        if (colorMapType != 0 || !(imageType == 2 || imageType == 3 || rle)
            || !(grey ? bitsPerPixel == 8 : bitsPerPixel == 24 || bitsPerPixel == 32)
            || width == 0 || height == 0)
            return null;

        int bytesPerPixel = bitsPerPixel / 8;
        int pos = 18 + idLength + colorMapLength * ((colorMapEntryBits + 7) / 8);
        Color32[] pixels = new Color32[width * height];
        int count = width * height;
        int n = 0;
        try
        {
            while (n < count)
            {
                int run = 1;
                bool repeat = false;
                if (rle)
                {
                    byte header = data[pos++];
                    run = (header & 0x7F) + 1;
                    repeat = (header & 0x80) != 0;
                }
                for (int i = 0; i < run && n < count; i++)
                {
                    pixels[n++] = ReadPixel(data, pos, bytesPerPixel);
                    if (!repeat)
                        pos += bytesPerPixel;
                }
                if (repeat)
                    pos += bytesPerPixel;
            }
        }
        catch (System.IndexOutOfRangeException)
        {
            return null;
        }

        if (topOrigin)
        {
            // Texture rows run from the bottom up, so a top-first image is turned over.
            Color32[] flipped = new Color32[count];
            for (int y = 0; y < height; y++)
                System.Array.Copy(pixels, y * width, flipped, (height - 1 - y) * width, width);
            pixels = flipped;
        }

        Texture2D tex = new Texture2D(width, height, bytesPerPixel == 3 ? TextureFormat.RGB24 : TextureFormat.RGBA32, false);
        tex.name = Path.GetFileName(fileName);
        tex.SetPixels32(pixels);
        tex.Apply();
        return tex;
    }

    static Color32 ReadPixel(byte[] data, int pos, int bytesPerPixel)
    {
        if (bytesPerPixel == 1)
            return new Color32(data[pos], data[pos], data[pos], 255);
        // Stored blue, green, red, then alpha.
        byte a = bytesPerPixel == 4 ? data[pos + 3] : (byte)255;
        return new Color32(data[pos + 2], data[pos + 1], data[pos], a);
    }
}
