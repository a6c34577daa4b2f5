/*
 * Builds one sprite per season for status displays. A sprite from SeasonPresetIcons is returned as
 * is when there is one. Otherwise Glyph draws the season's polylines from Paths into a 64x64 white
 * texture, where each pixel's alpha comes from Strokes, which uses Seg to find the nearest
 * segment. The result is stored in Cache, so each season is drawn once and reused after that.
 */
using System;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.World
{
    // Season status glyphs. A glyph from the preset icons wins; otherwise a
    // stroked vector glyph is rendered procedurally and cached per season.
    internal static class SeasonStatusSprites
    {
        // Rasterised strokes in a 24x24 design box, y down (texture row 0 is the
        // top). Spring: petals + stem + leaf. Summer: sun. Fall: leaf.
        // Winter: snowflake.
        private const int Size = 64;
        /// <summary>
        /// Indexed by (int)season, so it assumes season values run from 0 to SeasonClock.Count - 1.
        /// </summary>
        private static readonly Sprite[] Cache = new Sprite[SeasonClock.Count];

        internal static Sprite Glyph(Season season)
        {
            // The preset sprite is checked before the cache and is never stored in Cache.
            Sprite integrationProvider = SeasonPresetIcons.Glyph(season);
            if (integrationProvider != null) return integrationProvider;
            int i = (int)season;
            Sprite cached = Cache[i];
            if (cached != null) return cached;

            Sprite result;
            {
                Color32[] pixels = new Color32[Size * Size];
                for (int row = 0; row < Size; row++)
                for (int col = 0; col < Size; col++)
                {
                    // Pixel centres are mapped into the 24-unit design box, so each pixel spans
                    // 0.375 units: column 0 samples x = 0.1875 and column 63 samples x = 23.8125.
                    float gx = (col + 0.5f) / Size * 24f, gy = (row + 0.5f) / Size * 24f;
                    float cov = Strokes(Paths(season), gx, gy);
                    // Unity stores texture row 0 at the bottom, so design row 0, sampled at gy =
                    // 0.1875, is written to index 63 * 64 + col, the top row. Colour is always
                    // white, and only alpha carries the shape, rounded to the nearest byte.
                    pixels[(Size - 1 - row) * Size + col] = new Color32(255, 255, 255, (byte)(cov * 255f + 0.5f));
                }
                Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                tex.name = "CyriBex.SeasonGlyph." + season;
                tex.SetPixels32(pixels);
                // No mipmaps are built, and passing true for makeNoLongerReadable drops the
                // CPU-side pixel copy once the texture is uploaded.
                tex.Apply(false, true);
                // The pivot is the centre, at 100 pixels per unit.
                Sprite created = Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(.5f, .5f), 100f);
                created.name = tex.name;
                // The sprite is cached only after it is fully built, so a later call for the same
                // season returns this instance.
                result = Cache[i] = created;
                LedgerTrack.Object(tex, "season glyph texture");
                LedgerTrack.Object(created, "season glyph sprite");
            }
            return result;
        }

        // Coverage for a round-capped polyline: one pixel of core, one of anti-
        // aliased falloff.
        private static float Strokes(float[][] paths, float gx, float gy)
        {
            // Holds the smallest distance, in design units, from the sample point to any segment
            // of any path.
            float d = float.MaxValue;
            for (int p = 0; p < paths.Length; p++)
            {
                float[] pts = paths[p];
                // Each path is a flat x,y list, and every pair of neighbouring points forms one
                // segment, so a path of k points gives k - 1 segments.
                for (int i = 0; i < pts.Length - 2; i += 2)
                    d = Mathf.Min(d, Seg(gx, gy, pts[i], pts[i + 1], pts[i + 2], pts[i + 3]));
            }
            // Alpha is 1 at distances up to 0.6625 units, 0.5 at 0.85, and 0 from 1.0375 onward.
            // The ramp is 0.375 units wide, which is exactly one output pixel.
            return Mathf.Clamp01((0.85f - d) * 2.6666667f + 0.5f);
        }

        private static float Seg(float px, float py, float ax, float ay, float bx, float by)
        {
            // f is the projection of the point onto segment AB, clamped to 0..1, so a point beyond
            // either end measures to that endpoint. This gives the round caps.
            float vx = bx - ax, vy = by - ay, f = Mathf.Clamp01(((px - ax) * vx + (py - ay) * vy) / (vx * vx + vy * vy));
            float dx = ax + f * vx - px, dy = ay + f * vy - py;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        private static float[][] Paths(Season season)
        {
            switch (season)
            {
                case Season.Spring:
                    // Every season starts with the same ground line at y = 20.5. Spring adds a
                    // stem and two closed petal or leaf outlines.
                    return new[]
                    {
                        new float[] { 5f, 20.5f, 19f, 20.5f },
                        new float[] { 12f, 20.5f, 12f, 10f },
                        new float[] { 12f, 15f, 11.69f, 13.69f, 11.30f, 12.49f, 10.77f, 11.53f, 10.06f, 10.87f, 9.15f, 10.53f, 8.05f, 10.49f, 6.81f, 10.69f, 5.50f, 11f, 5.81f, 12.31f, 6.20f, 13.51f, 6.73f, 14.47f, 7.44f, 15.13f, 8.35f, 15.47f, 9.45f, 15.51f, 10.69f, 15.31f, 12f, 15f },
                        new float[] { 12f, 11.5f, 13.32f, 11.70f, 14.56f, 11.79f, 15.64f, 11.66f, 16.50f, 11.25f, 17.14f, 10.54f, 17.56f, 9.54f, 17.82f, 8.33f, 18f, 7f, 16.68f, 6.80f, 15.44f, 6.71f, 14.36f, 6.84f, 13.50f, 7.25f, 12.86f, 7.96f, 12.44f, 8.96f, 12.18f, 10.17f, 12f, 11.5f },
                    };
                case Season.Summer:
                    // Summer has a disc of radius 3.5 centred at (12, 10), plus eight rays that
                    // run from 5.5 to 7.75 units from that centre.
                    return new[]
                    {
                        new float[] { 5f, 20.5f, 19f, 20.5f },
                        Circle(12f, 10f, 3.5f),
                        new float[] { 17.5f, 10f, 19.75f, 10f },
                        new float[] { 15.89f, 13.89f, 17.48f, 15.48f },
                        new float[] { 8.11f, 13.89f, 6.52f, 15.48f },
                        new float[] { 6.5f, 10f, 4.25f, 10f },
                        new float[] { 8.11f, 6.11f, 6.52f, 4.52f },
                        new float[] { 12f, 4.5f, 12f, 2.25f },
                        new float[] { 15.89f, 6.11f, 17.48f, 4.52f },
                    };
                case Season.Fall:
                    // Fall has a closed leaf outline, a midrib from (7, 17) to (15.5, 7), and a
                    // short stalk.
                    return new[]
                    {
                        new float[] { 5f, 20.5f, 19f, 20.5f },
                        new float[] { 7f, 17f, 9.69f, 16.49f, 12.18f, 15.81f, 14.30f, 14.81f, 15.94f, 13.41f, 17.05f, 11.56f, 17.68f, 9.31f, 17.94f, 6.74f, 18f, 4f, 15.31f, 4.51f, 12.82f, 5.19f, 10.70f, 6.19f, 9.06f, 7.59f, 7.95f, 9.44f, 7.32f, 11.69f, 7.06f, 14.26f, 7f, 17f },
                        new float[] { 7f, 17f, 15.5f, 7f },
                        new float[] { 4.5f, 18.5f, 7f, 17f },
                    };
                case Season.Winter:
                    // Winter has six spokes of length 7 from (12, 10), each ending in a
                    // three-point chevron.
                    return new[]
                    {
                        new float[] { 5f, 20.5f, 19f, 20.5f },
                        new float[] { 12f, 10f, 12f, 3f },
                        new float[] { 10.25f, 5f, 12f, 6.75f, 13.75f, 5f },
                        new float[] { 12f, 10f, 18.06f, 6.50f },
                        new float[] { 15.46f, 5.98f, 14.81f, 8.38f, 17.21f, 9.02f },
                        new float[] { 12f, 10f, 18.06f, 13.50f },
                        new float[] { 17.21f, 10.98f, 14.81f, 11.62f, 15.46f, 14.02f },
                        new float[] { 12f, 10f, 12f, 17f },
                        new float[] { 13.75f, 15f, 12f, 13.25f, 10.25f, 15f },
                        new float[] { 12f, 10f, 5.94f, 13.50f },
                        new float[] { 8.54f, 14.02f, 9.19f, 11.63f, 6.79f, 10.98f },
                        new float[] { 12f, 10f, 5.94f, 6.50f },
                        new float[] { 6.79f, 9.02f, 9.19f, 8.38f, 8.54f, 5.98f },
                    };
                default:
                    // Any other value draws a plus sign: two 8-unit strokes crossing at (12, 12).
                    return new[] { new[] { 8f, 12f, 16f, 12f }, new[] { 12f, 8f, 12f, 16f } };
            }
        }

        private static float[] Circle(float cx, float cy, float r)
        {
            const int n = 20;
            // Holds 21 points for 20 segments, because the last point at angle 2π repeats the
            // first and closes the ring.
            float[] pts = new float[(n + 1) * 2];
            for (int i = 0; i <= n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                pts[i * 2] = cx + Mathf.Cos(a) * r;
                pts[i * 2 + 1] = cy + Mathf.Sin(a) * r;
            }
            return pts;
        }
    }
}
