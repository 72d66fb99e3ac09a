/*
 * Paints three status icons pixel by pixel from shape functions on an IconCanvas and turns each
 * into a sprite on first use. Two icons share a base: a nest-shaped spawner inside a blue ward
 * bubble. The protecting icon adds an amber shield and the server icon a stone keep, both at the
 * lower right. The highlighting icon drops the bubble and rings the nest with an amber reticle and
 * an eye badge. A shape value below zero is inside, Min joins shapes, Max intersects them, and
 * Clamp01(0.5 - d) gives a soft one-pixel edge.
 */
using UnityEngine;

namespace LanleRel.ProtectSpawnerFarms.Domain
{
    /// <summary>
    /// Icons for the status messages, drawn in code in the same style as the buttons.
    /// </summary>
    internal static class StatusIcons
    {
        private static Sprite _protecting;
        private static Sprite _serverProtected;
        private static Sprite _highlighting;

        /// <summary>
        /// The truth test treats a destroyed Sprite as missing, so a destroyed sprite is painted
        /// again.
        /// </summary>
        internal static Sprite Protecting()
        {
            return _protecting ? _protecting : (_protecting = ProtectingPicture().ToSprite("ProtectSpawnerFarms_Protecting"));
        }

        internal static Sprite ServerProtected()
        {
            return _serverProtected ? _serverProtected : (_serverProtected = ServerProtectedPicture().ToSprite("ProtectSpawnerFarms_ServerProtected"));
        }

        internal static Sprite Highlighting()
        {
            return _highlighting ? _highlighting : (_highlighting = HighlightingPicture().ToSprite("ProtectSpawnerFarms_Highlighting"));
        }

        /// <summary>
        /// Paints a fresh canvas on every call and returns its raw colours; nothing is cached.
        /// </summary>
        internal static Color[] RenderProtecting()
        {
            return ProtectingPicture().Colors;
        }

        internal static Color[] RenderServerProtected()
        {
            return ServerProtectedPicture().Colors;
        }

        internal static Color[] RenderHighlighting()
        {
            return HighlightingPicture().Colors;
        }

        /// <summary>
        /// The centre of the ward's bubble and its radius, shared by every icon.
        /// </summary>
        private const float BubbleX = 28f;
        private const float BubbleY = 30f;
        private const float BubbleRadius = 26f;

        private static IconCanvas ProtectingPicture()
        {
            // The glow is painted first, so the shield covers its centre.
            IconCanvas canvas = BubbledSpawner();
            IconPaint.Glow(canvas, 47f, 47f, 17f, ButtonIcons.Amber, 0.55f);
            ButtonIcons.PaintShield(canvas, 47f, 47f, 13.5f);
            return canvas;
        }

        /// <summary>
        /// The bubbled spawner with a keep glowing in the ward's colour.
        /// </summary>
        private static IconCanvas ServerProtectedPicture()
        {
            IconCanvas canvas = BubbledSpawner();
            IconPaint.Glow(canvas, 47f, 47f, 17f, Ward, 0.55f);
            Keep(canvas);
            return canvas;
        }

        private static IconCanvas HighlightingPicture()
        {
            IconCanvas canvas = new IconCanvas();
            IconPaint.Glow(canvas, BubbleX, BubbleY, 32f, ButtonIcons.Amber, 0.3f);
            Reticle(canvas);
            Nest(canvas);

            // The highlighted spawner, outlined in amber.
            IconPaint.GlowLine(canvas,
                (x, y) => Mathf.Abs(NestShape(x, y)) - 0.6f,
                ButtonIcons.Amber,
                new Color(1f, 0.8f, 0.4f),
                4f,
                0.7f);
            // The eye badge sits at the lower right over its own amber glow.
            IconPaint.Glow(canvas, 46f, 50f, 16f, ButtonIcons.Amber, 0.55f);
            ButtonIcons.PaintEye(canvas, 46f, 50f, 0.48f);
            return canvas;
        }

        private const float NestX = 26f;
        private const float NestBase = 52f;

        /// <summary>
        /// Four arcs on the bubble's rim, with a tick pointing in at each side.
        /// </summary>
        private static void Reticle(IconCanvas canvas)
        {
            Color cream = new Color(1f, 0.8f, 0.4f);
            IconPaint.GlowLine(canvas,
                (x, y) =>
                {
                    float distance = IconPaint.Circle(x, y, BubbleX, BubbleY, 0f);
                    // Takes the angle within each 90-degree quadrant, measures it from the
                    // quadrant's middle and subtracts 31. The result is negative only from 14 to
                    // 76 degrees, giving four 62-degree arcs on the diagonals with gaps around the
                    // axes.
                    float arc = Mathf.Abs(Mathf.Repeat(Mathf.Atan2(y - BubbleY, x - BubbleX) * Mathf.Rad2Deg, 90f) - 45f) - 31f;
                    // The angular margin is turned into pixels along the rim (radians times the
                    // radius). It is then intersected with a band 1.8 pixels wide at radius 25.
                    float ring = Mathf.Max(Mathf.Abs(distance - 25f) - 0.9f, arc * Mathf.Deg2Rad * BubbleRadius);
                    // Four capsules of radius 1, one in each gap, run from the canvas edge toward
                    // the bubble: top, left, right and bottom.
                    float ticks = Mathf.Min(
                        Mathf.Min(
                            IconPaint.Capsule(x, y, BubbleX, 3f, BubbleX, 10f, 1f),
                            IconPaint.Capsule(x, y, 1f, BubbleY, 8f, BubbleY, 1f)),
                        Mathf.Min(
                            IconPaint.Capsule(x, y, 55f, BubbleY, 48f, BubbleY, 1f),
                            IconPaint.Capsule(x, y, BubbleX, 57f, BubbleX, 50f, 1f)));
                    return Mathf.Min(ring, ticks);
                },
                ButtonIcons.Amber, cream, 3.5f, 0.6f);
        }

        /// <summary>
        /// A spawner inside the ward's bubble.
        /// </summary>
        private static IconCanvas BubbledSpawner()
        {
            IconCanvas canvas = new IconCanvas();
            // Painted back to front: glow, then nest, then the translucent bubble over the nest.
            IconPaint.Glow(canvas, BubbleX, BubbleY, 32f, Ward, 0.3f);
            Nest(canvas);
            Bubble(canvas);
            return canvas;
        }

        /// <summary>
        /// The spawner's dome and its four legs, as a distance field.
        /// </summary>
        private static float NestShape(float x, float y)
        {
            // The ellipse is intersected with y - NestBase, which keeps only values of y up to
            // NestBase, so the dome has a flat base.
            float dome = Mathf.Max(
                IconPaint.Ellipse(x, y, NestX, NestBase, 18.5f, 22f),
                y - NestBase);
            // The outer pair of legs is thicker than the inner pair, and both pairs splay outward.
            float legs = Mathf.Min(
                Mathf.Min(
                    IconPaint.Capsule(x, y, 13f, 49f, 5f, 53.5f, 1.8f),
                    IconPaint.Capsule(x, y, 39f, 49f, 47f, 53.5f, 1.8f)),
                Mathf.Min(
                    IconPaint.Capsule(x, y, 20f, 50f, 16.5f, 54.5f, 1.5f),
                    IconPaint.Capsule(x, y, 32f, 50f, 35.5f, 54.5f, 1.5f)));
            return Mathf.Min(dome, legs);
        }

        private static float NestMouth(float x, float y)
        {
            return IconPaint.Ellipse(x, y, NestX, 44f, 5f, 6.5f);
        }

        private static void Nest(IconCanvas canvas)
        {
            // A flat dark ellipse under the nest, at most 45 percent opaque, forms the ground
            // shadow.
            canvas.Paint((x, y) => new Color(0, 0, 0, Mathf.Clamp01(0.5f - IconPaint.Ellipse(x, y, NestX, 53f, 23f, 3f)) * 0.45f));
            IconPaint.Shadow(canvas, NestShape, 0.5f);
            const float crownY = 22f;
            IconPaint.Fill(canvas, NestShape, (x, y, depth) =>
            {
                // The angle around a crown point at (NestX, 22), wobbled slightly with y, drives
                // eleven-fold facets. Their creases darken to 55 percent.
                float angle = Mathf.Atan2(x - NestX, y - crownY) + Mathf.Sin(y * 0.45f) * 0.08f;
                float facets = Mathf.Abs(Mathf.Sin(angle * 11f));
                float distance = Mathf.Sqrt((x - 17f) * (x - 17f) + (y - 33f) * (y - 33f));
                // Light falls from 1.2 at the point (17, 33) to 0.55 at a distance of BubbleX (28)
                // pixels or more.
                float lit = Mathf.Lerp(1.2f, 0.55f, Mathf.Clamp01(distance / BubbleX));
                lit *= Mathf.Lerp(0.55f, 1f, Mathf.SmoothStep(0f, 1f, facets));
                // Depth 1.5 or more gives full brightness, while depth 0 gives 80 percent.
                lit *= 0.8f + 0.2f * Mathf.Clamp01(depth / 1.5f);
                Color dry = new Color(0.44f * lit, 0.29f * lit, 0.17f * lit, 1f);
                Color mossy = new Color(0.36f * lit, 0.46f * lit, 0.18f * lit, 1f);
                // Moss blends in toward smaller y: none at y 37 or more, and the full 75 percent
                // at y 33 or less.
                return Color.Lerp(dry, mossy, Mathf.Clamp01((37f - y) / 4f) * 0.75f);
            });
            canvas.Paint((x, y) =>
            {
                float mouth = NestMouth(x, y);
                // A dark lip band about 1.6 pixels wide follows the mouth's edge.
                float lip = Mathf.Clamp01(0.5f - (Mathf.Abs(mouth) - 0.8f)) * 0.8f;
                Color hole = new Color(0.07f, 0.03f, 0.02f, Mathf.Clamp01(0.5f - mouth));
                // An orange heat glow is centred at y 47, three pixels past the mouth's centre. It
                // fades with the square of the distance to zero at 7 pixels and shows only inside
                // the mouth.
                float heat = Mathf.Pow(Mathf.Clamp01(1f - IconPaint.Circle(x, y, NestX, 47f, 0f) / 7f), 2f);
                return IconCanvas.Over(IconCanvas.Over(hole, new Color(1f, 0.25f, 0.08f, heat * 0.7f * Mathf.Clamp01(0.5f - mouth))), new Color(0.16f, 0.09f, 0.05f, lip));
            });
            // Two small amber dots sit 1.7 pixels either side of NestX at y 41.5.
            foreach (float side in new[] { -1.7f, 1.7f })
            {
                canvas.Paint((x, y) =>
                    new Color(1f, 0.75f, 0.3f,
                        Mathf.Clamp01(0.5f - IconPaint.Circle(x, y, NestX + side, 41.5f, 0.95f))));
            }
        }

        /// <summary>
        /// The ward's bubble: a faint fill that thickens towards the rim, a glowing edge
        /// and a highlight along part of it.
        /// </summary>
        private static void Bubble(IconCanvas canvas)
        {
            canvas.Paint((x, y) =>
            {
                float distance = IconPaint.Circle(x, y, BubbleX, BubbleY, 0f);
                if (distance > BubbleRadius + 0.5f)
                {
                    return Color.clear;
                }

                // Alpha is 0.1 at the centre and rises with the fifth power of the relative
                // distance: about 0.11 at half the radius and 0.5 at the rim, then fades out over
                // the last half pixel.
                float centre = Mathf.Pow(Mathf.Clamp01(distance / BubbleRadius), 5f);
                return new Color(Ward.r, Ward.g, Ward.b, (0.1f + 0.4f * centre) * Mathf.Clamp01(BubbleRadius + 0.5f - distance));
            });
            IconPaint.GlowLine(canvas,
                (x, y) => Mathf.Abs(IconPaint.Circle(x, y, BubbleX, BubbleY, BubbleRadius)) - 0.7f,
                Ward, new Color(0.8f, 0.92f, 1f), 3.5f, 0.6f);
            canvas.Paint((x, y) =>
            {
                float distance = IconPaint.Circle(x, y, BubbleX, BubbleY, 0f);
                float angle = Mathf.Atan2(y - BubbleY, x - BubbleX) * Mathf.Rad2Deg;
                // The highlight is strongest at -132 degrees and falls to 0 at 30 degrees either
                // side. Where it is lit, it thickens a ring 4.5 pixels inside the rim.
                float lit = Mathf.Clamp01(1f - Mathf.Abs(angle + 132f) / 30f);
                float ring = Mathf.Abs(distance - (BubbleRadius - 4.5f)) - 1.3f * lit;
                return new Color(1f, 1f, 1f, Mathf.Clamp01(0.5f - ring) * Mathf.SmoothStep(0f, 1f, lit) * 0.8f);
            });
        }

        private static float KeepShape(float x, float y)
        {
            // A body, a wider lintel across its top and three crenels above, joined by Min.
            float body = IconPaint.Box(x, y, 40.5f, 40f, 53.5f, 60f);
            float lintel = IconPaint.Box(x, y, 39.5f, 37f, 54.5f, 41f);
            float crenel = Mathf.Min(IconPaint.Box(x, y, 39.5f, 33.5f, 42.5f, 38f),
                Mathf.Min(IconPaint.Box(x, y, 45.5f, 33.5f, 48.5f, 38f), IconPaint.Box(x, y, 51.5f, 33.5f, 54.5f, 38f)));
            return Mathf.Min(Mathf.Min(body, lintel), crenel);
        }

        /// <summary>
        /// A small stone keep beside the bubble.
        /// </summary>
        private static void Keep(IconCanvas canvas)
        {
            IconPaint.Shadow(canvas, KeepShape, 0.6f);
            IconPaint.Fill(canvas, KeepShape, (x, y, depth) =>
            {
                // Brick rows are 4 pixels high from 33.5; mortar is 0 in the middle of a row and 1
                // on a row line.
                int course = Mathf.FloorToInt((y - 33.5f) / 4f);
                float mortar = Mathf.Abs(y - 33.5f - (course + 0.5f) * 4f) / 2f;
                // Odd rows shift their joints by half of a 5-pixel brick, so the joints stagger.
                float offset = course % 2 == 0 ? 0f : 2.5f;
                float joint = Mathf.Abs(Mathf.Repeat(x - 40f + offset, 5f) - 2.5f) / 2.5f;
                // The high powers confine the mortar darkening to thin lines near each joint.
                float width = Mathf.Max(Mathf.Pow(mortar, 8f), Mathf.Pow(joint, 10f));
                float lit = Mathf.Lerp(1.1f, 0.65f, Mathf.Clamp01((x - 39.5f) / 15f * 0.6f + (y - 33.5f) / 27f * 0.4f));
                lit *= Mathf.Lerp(1f, 0.62f, width);
                lit *= 0.78f + 0.22f * Mathf.Clamp01(depth / 1.2f);
                // Row and column give an index taken mod 3, minus 1, so each brick is 10 percent
                // darker, unchanged or 10 percent brighter.
                lit *= 1f + 0.1f * (((course * 7) + Mathf.FloorToInt((x - 40f + offset) / 5f) * 2 + 3) % 3 - 1);
                return new Color(0.62f * lit, 0.61f * lit, 0.6f * lit, 1f);
            });

            // A lit window above, and an arched door below.
            IconPaint.GlowLine(canvas,
                (x, y) => IconPaint.Capsule(x, y, 47f, 45f, 47f, 49.5f, 1.7f),
                Ward, new Color(0.82f, 0.95f, 1f), 4f, 0.8f);
            canvas.Paint((x, y) =>
            {
                // The arch is a box joined with a circle of radius 2.5 on its top edge.
                float door = Mathf.Min(IconPaint.Box(x, y, 44.5f, 56f, 49.5f, 60f), IconPaint.Circle(x, y, 47f, 56f, 2.5f));
                return new Color(0.1f, 0.08f, 0.07f, Mathf.Clamp01(0.5f - door));
            });
        }

        private static readonly Color Ward = new Color(0.4f, 0.72f, 1f);
    }
}
