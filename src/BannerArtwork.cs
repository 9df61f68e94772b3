/*
 * Turns a motif image into banner cloth and a build-menu icon. Build sizes a canvas to the cloth's
 * aspect ratio, places the motif with Fit, and fills the rest with a woven pattern in the source's
 * average corner colour, edged by a darker hem. Icon then reads Build's pixels, so the cloth
 * texture must still be readable when Icon runs.
 */
using UnityEngine;

namespace ClanholdDecor
{
internal static class BannerArtwork
{
    /// <summary>
    /// Scales the source uniformly into 94% of the width and 88% of the height, centres it
    /// horizontally, and centres it at 54% of the height; rows count from the bottom, so the motif
    /// sits slightly high. Example: 256×256 into 171×256 gives scale 0.628, a 160.7-pixel square at
    /// x 5.1, y 57.9.
    /// </summary>
    internal static Rect Fit(int sourceWidth, int sourceHeight, int width,
        int height)
    {
        float fit = Mathf.Min(width * 0.94f / sourceWidth,
            height * 0.88f / sourceHeight);
        float drawn = sourceWidth * fit;
        float drawnHeight = sourceHeight * fit;
        return new Rect((width - drawn) / 2f,
            height * 0.54f - drawnHeight / 2f, drawn, drawnHeight);
    }

    internal static Texture2D Build(Texture2D source, float clothWidth,
        float clothHeight, string shape)
    {
        // Long and gate cloths get 512 rows and other shapes 256; the width follows the cloth
        // ratio, so a small 0.8×1.2 cloth gets 171 columns.
        int height = shape == "long" || shape == "gate" ? 512 : 256;
        int width = Mathf.RoundToInt(height * clothWidth / clothHeight);
        var art = new Texture2D(width, height, TextureFormat.RGBA32, true)
        {
            name = "clan_banner_art_" + source.name + "_" + shape,
        };
        art.filterMode = FilterMode.Point;
        art.wrapMode = TextureWrapMode.Clamp;
        Color32[] sourcePixels = source.GetPixels32();
        var pixels = new Color32[width * height];
        Color frame = (source.GetPixel(0, 0)
            + source.GetPixel(source.width - 1, 0)
            + source.GetPixel(0, source.height - 1)
            + source.GetPixel(source.width - 1, source.height - 1)) * 0.25f;
        frame.a = 1f;
        Rect part = Fit(source.width, source.height, width, height);
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                float u = (x + 0.5f - part.x) / part.width;
                float v = (y + 0.5f - part.y) / part.height;
                if (u >= 0f && u < 1f && v >= 0f && v < 1f)
                    pixels[y * width + x] = sourcePixels[
                        Mathf.Min(source.height - 1, (int)(v * source.height))
                        * source.width + Mathf.Min(source.width - 1,
                        (int)(u * source.width))];
                else
                {
                    // Outside the motif, 3×3-pixel cells alternate between full and 94% brightness
                    // to look like weave, and the outer 3 pixels form a hem at 70%.
                    float weave = ((x / 3 + y / 3) % 2) == 0 ? 1f : 0.94f;
                    bool hem = x < 3 || x >= width - 3 || y < 3 || y >= height - 3;
                    Color color = frame * (hem ? 0.7f : weave);
                    color.a = 1f;
                    pixels[y * width + x] = color;
                }
            }
        }
        art.SetPixels32(pixels);
        // Builds mipmaps and keeps the pixels readable, because Icon reads them afterwards.
        art.Apply(true, false);
        return art;
    }

    internal static Sprite Icon(Texture2D art, string shape)
    {
        var pixels = new Color32[128 * 128];
        Color32[] source = art.GetPixels32();
        // A small 171×256 cloth is scaled by 0.414 to 70.8×106 pixels, placed at left 28.6 with
        // its top at row 115, leaving rows above for the rod.
        float fit = Mathf.Min(112f / art.width, 106f / art.height);
        float width = art.width * fit;
        float height = art.height * fit;
        float left = (128f - width) / 2f;
        float bottom = 115f - height;
        for (int y = 0; y < 128; y++)
        for (int x = 0; x < 128; x++)
        {
            float u = (x + 0.5f - left) / width;
            float v = (y + 0.5f - bottom) / height;
            // Raises the lower edge of the icon. Long icons lose up to 15% of their height at the
            // centre, which leaves a notch. Small and gate icons lose it at the sides, which
            // leaves a point. Wide icons keep a straight edge. Skipped pixels stay transparent.
            float clip = shape == "long"
                ? (1f - Mathf.Abs(2f * u - 1f)) * 0.15f
                : shape == "wide" ? 0f : Mathf.Abs(2f * u - 1f) * 0.15f;
            if (u >= 0f && u < 1f && v >= clip && v < 1f)
                pixels[y * 128 + x] = source[
                    Mathf.Min(art.height - 1, (int)(v * art.height)) * art.width
                    + Mathf.Min(art.width - 1, (int)(u * art.width))];
            // Brown rod 4 rows high, reaching 4 pixels past each side of the cloth; it is drawn
            // last, so it covers any cloth below it.
            if (x >= left - 4f && x <= left + width + 4f && y >= 117 && y <= 120)
                pixels[y * 128 + x] = new Color32(135, 93, 49, 255);
        }
        var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
        texture.filterMode = FilterMode.Point;
        texture.name = art.name + "_icon";
        texture.SetPixels32(pixels);
        texture.Apply(false, true);
        return Sprite.Create(texture, new Rect(0, 0, 128, 128),
            new Vector2(0.5f, 0.5f));
    }
}
}
