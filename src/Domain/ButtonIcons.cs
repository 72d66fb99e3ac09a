using UnityEngine;

namespace LanleRel.ProtectSpawnerFarms.Domain;

/// Vector icons for the two buttons, drawn on a canvas.
internal static class ButtonIcons
{
    internal static readonly Color Amber = new Color(1f, 0.50f, 0.12f);

    private static Sprite _shield;
    private static Sprite _eye;

    internal static Sprite Shield()
    {
        // The check uses Unity's object truth test, so a sprite that has been destroyed counts as
        // missing and is built again.
        return _shield ? _shield : (_shield = ShieldPicture().ToSprite("ProtectSpawnerFarms_Shield"));
    }

    internal static Sprite Eye()
    {
        return _eye ? _eye : (_eye = EyePicture().ToSprite("ProtectSpawnerFarms_Eye"));
    }

    /// <summary>
    /// Builds a new canvas on every call and bypasses the cached sprite.
    /// </summary>
    internal static Color[] RenderShield()
    {
        return ShieldPicture().Colors;
    }

    internal static Color[] RenderEye()
    {
        return EyePicture().Colors;
    }

    private static IconCanvas ShieldPicture()
    {
        var icon = new IconCanvas();
        IconPaint.Glow(icon, 32, 32, 31, Amber, 0.45f);
        PaintShield(icon, 32, 32, 27);
        return icon;
    }

    /// <summary>The protection marker: wood planks inside a metal rim around a boss.</summary>
    internal static void PaintShield(IconCanvas canvas, float cx, float cy, float radius)
    {
        // All sizes are designed for radius 27, where s is 1. At radius 13.5, s is 0.5, so the rim
        // is 1.75 wide and the face radius is 11.75.
        var s = radius / 27f;
        var rimWidth = 3.5f * s;
        var face = radius - rimWidth;
        // Layers are painted back to front: shadow, wood, rim, seam shadow, then the boss.
        IconPaint.Shadow(canvas, (x, y) => IconPaint.Circle(x, y, cx, cy, radius), 0.6f);

        // wood face: vertical planks with dark seams, shaded from top to bottom
        var left = cx - 28 * s;
        var top = cy - 24 * s;
        var board = 9 * s;
        canvas.Paint((x, y) =>
        {
            var d = IconPaint.Circle(x, y, cx, cy, face);
            // Alpha is Clamp01(0.5 - d), so the edge fades over one pixel: it is full at d = -0.5
            // and zero at d = 0.5. Past 0.5 nothing would show anyway.
            if (d > 0.5f) return Color.clear;
            // The planks are 9*s wide and start at cx - 28*s, left of the face, so the seams fall
            // at cx - 19s, -10s, -1s, 8s and 17s. Even and odd planks alternate tint.
            var index = Mathf.FloorToInt((x - left) / board);
            // This is 0 in the middle of a plank and 1 on its seam. The sixth power darkens only
            // close to the seam.
            var across = Mathf.Abs((x - left) - (index + 0.5f) * board) / (board / 2f);
            var tint = index % 2 == 0 ? 1f : 0.88f;
            // Brightness falls from 1 at cy - 24*s to 0.62 at 48*s below that.
            var shade = Mathf.Lerp(1f, 0.62f, Mathf.Clamp01((y - top) / (48f * s))) * tint;
            shade *= Mathf.Lerp(1f, 0.6f, Mathf.Pow(across, 6f));
            // The wood darkens to 0.8 within 3*s of the rim.
            shade *= 0.8f + 0.2f * Mathf.Clamp01(-d / (3f * s));
            return new Color(0.62f * shade, 0.38f * shade, 0.2f * shade, Mathf.Clamp01(0.5f - d));
        });

        // rim band, lit from the top so it reads as metal
        canvas.Paint((x, y) =>
        {
            // This is the signed distance to a band centred at radius - rimWidth/2, rimWidth wide.
            var rim = Mathf.Abs(IconPaint.Circle(x, y, cx, cy, 0) - (radius - rimWidth / 2f)) - rimWidth / 2f;
            // y points down, so this is 1 at the top of the rim, 0.5 level with the centre and 0
            // at the bottom.
            var light = Mathf.Clamp01((cy - y) / radius * 0.5f + 0.5f);
            var edge = Mathf.Clamp01(-rim / (1.5f * s));
            var value = Mathf.Lerp(0.3f, 0.68f, light) * (0.7f + 0.3f * edge);
            return new Color(value, value * 0.98f, value * 0.95f, Mathf.Clamp01(0.5f - rim));
        });

        // shadow where the rim meets the wood
        canvas.Paint((x, y) =>
        {
            // A ring one pixel wide on the face edge, under the inner side of the rim.
            var d = Mathf.Abs(IconPaint.Circle(x, y, cx, cy, face)) - 0.5f;
            return new Color(0.12f, 0.07f, 0.04f, Mathf.Clamp01(0.5f - d) * 0.7f);
        });
        PaintBoss(canvas, cx, cy, s);
    }

    /// The metal boss in the middle, with an amber glow ring behind it and a catchlight on top.
    private static void PaintBoss(IconCanvas canvas, float cx, float cy, float s)
    {
        var r = 9 * s;
        // The Max floors keep the glow ring visible at small scales.
        IconPaint.GlowLine(canvas, (x, y) => Mathf.Abs(IconPaint.Circle(x, y, cx, cy, r + 2.2f * s)) - Mathf.Max(0.9f * s, 0.6f),
            new Color(1f, 0.45f, 0.1f), new Color(1f, 0.82f, 0.45f), Mathf.Max(4.5f * s, 2.5f), 0.8f);
        IconPaint.Shadow(canvas, (x, y) => IconPaint.Circle(x, y, cx, cy, r), 0.5f);
        canvas.Paint((x, y) =>
        {
            var d = IconPaint.Circle(x, y, cx, cy, r);
            var lx = (x - cx) / r;
            var ly = (y - cy) / r;
            // Light comes from the upper left, the same side as the catchlight.
            var light = Mathf.Clamp01(0.55f - 0.6f * (lx * 0.6f + ly * 0.8f) - 0.35f * (lx * lx + ly * ly));
            var value = Mathf.Lerp(0.22f, 0.8f, light);
            return new Color(value, value * 0.97f, value * 0.93f, Mathf.Clamp01(0.5f - d));
        });
        canvas.Paint((x, y) =>
            new Color(1f, 1f, 0.95f, Mathf.Clamp01(0.5f - IconPaint.Circle(x, y, cx - 3 * s, cy - 3.5f * s, Mathf.Max(1.8f * s, 0.8f))) * 0.7f));
    }

    /// <summary>
    /// Degrees from vertical. Each angle draws one ray above the eye and its mirror below.
    /// </summary>
    private static readonly float[] RayAngles = { -60, -30, 0, 30, 60 };

    private static IconCanvas EyePicture()
    {
        var icon = new IconCanvas();
        IconPaint.Glow(icon, 32, 32, 32, Amber, 0.5f);
        IconPaint.GlowLine(icon, (x, y) =>
        {
            var dist = float.MaxValue;
            foreach (var angle in RayAngles)
            {
                var rad = angle * Mathf.Deg2Rad;
                var dx = Mathf.Sin(rad);
                var dy = Mathf.Cos(rad);
                // This is 19 at 0° and about 22.5 at ±60°, following the wider middle of the eye.
                var near = 19 + 4 * Mathf.Abs(dx); // out past the eyelids
                var far = near + 7;
                dist = Mathf.Min(dist, IconPaint.Capsule(x, y, 32 + dx * near, 32 - dy * near, 32 + dx * far, 32 - dy * far, 1.3f));
                dist = Mathf.Min(dist, IconPaint.Capsule(x, y, 32 + dx * near, 32 + dy * near, 32 + dx * far, 32 + dy * far, 1.3f));
            }
            return dist;
        }, Amber, new Color(1f, 0.85f, 0.5f), 3.5f, 0.6f);
        PaintEye(icon, 32, 32, 1);
        return icon;
    }

    /// An eye: a dark lid outline, the white, an amber iris with a dark pupil and a catchlight.
    /// The eye shape is the overlap of two vertically offset circles.
    /// <code>y</code> is screen space (down is positive), so "top" below means screen-up.
    internal static void PaintEye(IconCanvas canvas, float cx, float cy, float scale)
    {
        var s = scale;
        // The outline never gets thinner than 1.2 pixels.
        var outline = Mathf.Max(2f * s, 1.2f); // thinnest outline worth drawing
        float Lids(float x, float y)
        {
            // The Max of two distances gives their overlap. Circles of radius 30*s centred 18*s
            // above and below meet in an eye spanning cy ± 12*s vertically and cx ± 24*s
            // horizontally.
            return Mathf.Max(
                IconPaint.Circle(x, y, cx, cy + 18 * s, 30 * s),
                IconPaint.Circle(x, y, cx, cy - 18 * s, 30 * s));
        }

        float Eyelid(float x, float y)
        {
            return Lids(x, y) - outline;
        }

        IconPaint.Shadow(canvas, Eyelid, 0.6f);

        // eyelid outline
        canvas.Paint((x, y) =>
        {
            // This is the eye grown by the outline. The sclera painted next covers all of it except
            // an outline-wide band.
            var d = Lids(x, y) - outline;
            return new Color(0.24f, 0.14f, 0.08f, Mathf.Clamp01(0.5f - d));
        });

        // sclera, darker toward the corners and shaded from the top
        canvas.Paint((x, y) =>
        {
            var d = Lids(x, y);
            var spread = Mathf.Lerp(1f, 0.7f, Mathf.Clamp01(Mathf.Abs(x - cx) / (22 * s)));
            // Brightness goes from 0.82 at cy - 10*s up to 1 at cy and below.
            var light = Mathf.Lerp(0.82f, 1f, Mathf.Clamp01((y - (cy - 10 * s)) / (10 * s)));
            var value = spread * light;
            return new Color(0.95f * value, 0.9f * value, 0.8f * value, Mathf.Clamp01(0.5f - d));
        });

        // iris: amber, lighter toward the middle, with a darker rim, clipped to the eye
        var irisRadius = 10 * s;
        canvas.Paint((x, y) =>
        {
            // Taking the Max with Lids clips the iris where the lids cover it.
            var iris = Mathf.Max(IconPaint.Circle(x, y, cx, cy, irisRadius), Lids(x, y));
            var edge = Mathf.Clamp01(-IconPaint.Circle(x, y, cx, cy, irisRadius) / irisRadius);
            // edge is 0 on the iris boundary and 1 at its centre.
            var fill = new Color(1f, Mathf.Lerp(0.45f, 0.82f, edge), Mathf.Lerp(0.08f, 0.35f, edge), Mathf.Clamp01(0.5f - iris));
            var rim = Mathf.Clamp01(0.5f - Mathf.Max(
                Mathf.Abs(IconPaint.Circle(x, y, cx, cy, irisRadius - 0.6f * s)) - Mathf.Max(0.6f * s, 0.4f), Lids(x, y)));
            return IconCanvas.Over(fill, new Color(0.45f, 0.18f, 0.05f, rim * 0.8f));
        });

        // pupil
        canvas.Paint((x, y) =>
            new Color(0.08f, 0.04f, 0.02f, Mathf.Clamp01(0.5f - IconPaint.Circle(x, y, cx, cy, Mathf.Max(4.2f * s, 1.6f)))));

        // catchlight
        canvas.Paint((x, y) =>
            new Color(1f, 1f, 0.95f,
                Mathf.Clamp01(0.5f - IconPaint.Circle(x, y, cx - 3.5f * s, cy - 3.5f * s, Mathf.Max(2f * s, 0.9f))) * 0.9f));
    }
}
