/*
 * Signed distances, negative inside a shape, zero on its edge and positive outside, are turned
 * here into antialiased fills, radial glows, glowing lines and blurred drop shadows on an
 * IconCanvas. Every painter composites over what is already on the canvas, so layers stack in call
 * order; a shadow drawn after its shape would darken the shape itself.
 */
using UnityEngine;

namespace LanleRel.ProtectSpawnerFarms.Domain;

/// <summary>Distance shapes and shading for drawing icons on an <see cref="IconCanvas"/>.</summary>
internal static class IconPaint
{
    /// <summary>
    /// Shadow indexes its own arrays with this value, so it has to match the canvas's private 64.
    /// </summary>
    internal const int Size = 64;

    internal static void Glow(IconCanvas canvas, float cx, float cy, float radius, Color color, float strength)
    {
        canvas.Paint((x, y) =>
        {
            var d = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
            // Alpha falls off with the square of the remaining distance: at half the radius it is
            // (1 - 0.5)^2 = 0.25 times strength, and zero at or beyond the radius.
            return new Color(color.r, color.g, color.b, Mathf.Pow(Mathf.Clamp01(1f - d / radius), 2f) * strength);
        });
    }

    internal static void Shadow(IconCanvas canvas, System.Func<float, float, float> shape, float strength)
    {
        var coverage = new float[Size * Size];
        for (var y = 0; y < Size; y++)
        {
            for (var x = 0; x < Size; x++)
                coverage[y * Size + x] = Mathf.Clamp01(0.5f - shape(x + 0.5f, y + 0.5f));
        }

        var blurred = IconCanvas.Blur(coverage, 2);
        // Starting at Size and reading i - Size moves the shadow down one row, so the top row gets
        // no shadow.
        for (var i = Size; i < blurred.Length; i++)
            canvas.Blend(i, new Color(0f, 0f, 0f, blurred[i - Size] * strength));
    }

    internal static void GlowLine(IconCanvas canvas, System.Func<float, float, float> line, Color glow, Color core, float width, float strength)
    {
        canvas.Paint((x, y) =>
        {
            var d = line(x, y);
            // Max(d, 0) keeps the glow at full strength inside the line and fades it to zero width
            // pixels outside; the core is composited over the glow with the same half-pixel edge.
            var glowAlpha = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(d, 0f) / width), 2f) * strength;
            return IconCanvas.Over(
                new Color(glow.r, glow.g, glow.b, glowAlpha),
                new Color(core.r, core.g, core.b, Mathf.Clamp01(0.5f - d)));
        });
    }

    internal static void Fill(IconCanvas canvas, System.Func<float, float, float> shape, System.Func<float, float, float, Color> color)
    {
        canvas.Paint((x, y) =>
        {
            var d = shape(x, y);
            // The callback receives -d, so it gets the depth inside the shape and can shade by
            // distance from the edge.
            if (d > 0.5f) return Color.clear;
            var paint = color(x, y, -d);
            paint.a *= Mathf.Clamp01(0.5f - d);
            return paint;
        });
    }

    internal static float Circle(float x, float y, float cx, float cy, float r)
    {
        return Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - r;
    }

    internal static float Ellipse(float x, float y, float cx, float cy, float rx, float ry)
    {
        var nx = (x - cx) / rx;
        var ny = (y - cy) / ry;
        // The normalized distance is scaled by the smaller radius, so equal radii give exactly
        // Circle.
        return (Mathf.Sqrt(nx * nx + ny * ny) - 1f) * Mathf.Min(rx, ry);
    }

    internal static float Box(float x, float y, float left, float top, float right, float bottom)
    {
        // Top is smaller than bottom because y grows downward; outside a corner the larger axis
        // distance is used.
        var dx = Mathf.Max(left - x, x - right);
        var dy = Mathf.Max(top - y, y - bottom);
        return Mathf.Max(dx, dy);
    }

    internal static float Capsule(float x, float y, float ax, float ay, float bx, float by, float r)
    {
        var dx = bx - ax;
        var dy = by - ay;
        var lengthSq = dx * dx + dy * dy;
        // t projects the point onto the segment, clamped to its ends; a zero-length segment
        // becomes a circle around a.
        var t = lengthSq == 0f ? 0f : Mathf.Clamp01(((x - ax) * dx + (y - ay) * dy) / lengthSq);
        var ox = ax + t * dx - x;
        var oy = ay + t * dy - y;
        return Mathf.Sqrt(ox * ox + oy * oy) - r;
    }
}
