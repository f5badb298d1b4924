using UnityEngine;

/// <summary>
/// Resizes a texture in place. The caller applies the new pixels (Texture2D.Apply).
/// </summary>
public static class TextureScale
{
    /// <summary>
    /// Resamples the texture to newWidth x newHeight, each new pixel blended from the four source
    /// pixels around its centre.
    /// </summary>
    public static void Bilinear(Texture2D tex, int newWidth, int newHeight)
    {
        int width = tex.width;
        int height = tex.height;
        Color[] src = tex.GetPixels();
        Color[] dst = new Color[newWidth * newHeight];

        for (int y = 0; y < newHeight; y++)
        {
            float fy = Mathf.Clamp((y + 0.5f) * height / newHeight - 0.5f, 0f, height - 1);
            int y0 = (int)fy;
            int y1 = Mathf.Min(y0 + 1, height - 1);
            float ty = fy - y0;
            for (int x = 0; x < newWidth; x++)
            {
                float fx = Mathf.Clamp((x + 0.5f) * width / newWidth - 0.5f, 0f, width - 1);
                int x0 = (int)fx;
                int x1 = Mathf.Min(x0 + 1, width - 1);
                float tx = fx - x0;
                Color bottom = Lerp(src[y0 * width + x0], src[y0 * width + x1], tx);
                Color top = Lerp(src[y1 * width + x0], src[y1 * width + x1], tx);
                dst[y * newWidth + x] = Lerp(bottom, top, ty);
            }
        }

        tex.Resize(newWidth, newHeight);
        tex.SetPixels(dst);
    }

    static Color Lerp(Color a, Color b, float t)
    {
        return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
    }
}
