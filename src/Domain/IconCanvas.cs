using System;
using UnityEngine;

namespace LanleRel.ProtectSpawnerFarms.Domain;

/// <summary>
/// An in-memory icon: a 64x64 grid of colors, shaded one pixel at a time.
/// </summary>
internal sealed class IconCanvas
{
    /// <summary>
    /// Must equal IconPaint.Size, which Shadow uses to index these pixels.
    /// </summary>
    private const int Size = 64;
    private readonly Color[] _pixels = new Color[Size * Size];

    /// <summary>
    /// Returns the backing array itself, so writes go straight into the canvas.
    /// </summary>
    internal Color[] Colors => _pixels;

    /// <summary>Composites a color over whatever is already there.</summary>
    internal void Blend(int index, Color color)
    {
        _pixels[index] = Over(_pixels[index], color);
    }

    /// <summary>Shades every pixel with the color the callback picks for its center.</summary>
    internal void Paint(Func<float, float, Color> shade)
    {
        for (var y = 0; y < Size; y++)
        {
            for (var x = 0; x < Size; x++)
                Blend(y * Size + x, shade(x + 0.5f, y + 0.5f));
        }
    }

    internal static Color Over(Color below, Color above)
    {
        // "Over" compositing with straight alpha. For example, above a = 0.5 over below a = 1
        // gives alpha 1, with each color weighted 0.5.
        var alpha = above.a + below.a * (1f - above.a);
        // Both inputs are transparent, and dividing by zero alpha would give NaN.
        if (alpha <= 0f) return Color.clear;
        var belowWeight = below.a * (1f - above.a);
        return new Color(
            (above.r * above.a + below.r * belowWeight) / alpha,
            (above.g * above.a + below.g * belowWeight) / alpha,
            (above.b * above.a + below.b * belowWeight) / alpha,
            alpha);
    }

    /// <summary>Two passes of a box blur, enough for a soft coverage mask.</summary>
    internal static float[] Blur(float[] values, int radius)
    {
        // The input is never written; each pass works in new arrays.
        var result = values;
        for (var pass = 0; pass < 2; pass++)
        {
            var horizontal = new float[result.Length];
            var vertical = new float[result.Length];
            for (var y = 0; y < Size; y++)
            {
                for (var x = 0; x < Size; x++)
                {
                    var sum = 0f;
                    // Edge samples repeat the border pixel instead of counting as zero. With
                    // radius 2, each output averages 5 samples.
                    for (var d = -radius; d <= radius; d++)
                        sum += result[y * Size + Mathf.Clamp(x + d, 0, Size - 1)];
                    horizontal[y * Size + x] = sum / (2 * radius + 1);
                }
            }

            for (var y = 0; y < Size; y++)
            {
                for (var x = 0; x < Size; x++)
                {
                    var sum = 0f;
                    for (var d = -radius; d <= radius; d++)
                        sum += horizontal[Mathf.Clamp(y + d, 0, Size - 1) * Size + x];
                    vertical[y * Size + x] = sum / (2 * radius + 1);
                }
            }

            result = vertical;
        }

        return result;
    }

    /// <summary>Uploads the pixels as a sprite, flipped so the first row ends up on top.</summary>
    internal Sprite ToSprite(string name)
    {
        var pixels = new Color[_pixels.Length];
        // Texture rows count from the bottom, so row y lands on row Size - 1 - y.
        for (var y = 0; y < Size; y++)
            Array.Copy(_pixels, y * Size, pixels, (Size - 1 - y) * Size, Size);

        var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
        {
            name = name,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };
        texture.SetPixels(pixels);
        // No mipmaps, and the CPU copy is released; the texture cannot be read or rewritten
        // afterwards.
        texture.Apply(false, true);

        // Pivot at the center, 100 pixels per unit, so the icon is 0.64 units wide.
        var sprite = Sprite.Create(texture, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = name;
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }
}
