/*
 * Turns a palette name and a scalar t into an opaque color for drawing value maps.
 * ColorFromPalette clamps t to [0,1] and rewrites a few lowercase synonyms. It then either
 * computes the jet map from formulas or looks the name up in the Palettes table of sorted stops,
 * with unknown or blank names falling back to jet. MultiStop finds the stop pair around t, and
 * LerpColor blends their channels linearly. Every color returned has alpha 255.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Diatom
{
    /// <summary>
    /// Color palettes for visualization (DrawColour matrices).
    /// Includes PLOTS-style "NeonGreenRed" and several classic matplotlib maps.
    /// </summary>
    public static class PaletteUtils
    {
        /// <summary>
        /// Null or blank names become "jet"; "jet" in any case returns at once, "blue-red" and
        /// "green-red" become table keys, and any other trimmed name is looked up as given, e.g.
        /// "viridis" finds "Viridis" because the table ignores case.
        /// </summary>
        public static Color ColorFromPalette(string name, double t)
        {
            if (string.IsNullOrWhiteSpace(name))
                name = "jet";

            t = Clamp01(t);
            var key = name.Trim();

            // Friendly synonyms
            switch (key.ToLowerInvariant())
            {
                case "jet": return Jet(t);
                case "blue-red": key = "BlueRed"; break;
                case "green-red": key = "GreenRed"; break;
                default:
                    break;
            }

            if (Palettes.TryGetValue(key, out Stop[] stops) && stops != null && stops.Length > 0)
                return MultiStop(t, stops);

            // Fallback: classic jet
            return Jet(t);
        }

        /// <summary>
        /// Values outside [0,1] are pinned to the nearer end; NaN fails both comparisons and is
        /// returned as is.
        /// </summary>
        public static double Clamp01(double x)
        {
            if (x < 0.0) return 0.0;
            if (x > 1.0) return 1.0;
            return x;
        }

        /// <summary>
        /// Each channel is c0 + (c1 - c0)·t rounded with Math.Round's default to-even rule, e.g. R
        /// from 0 to 255 at t = 0.5 gives 127.5, which becomes 128; the inputs' alpha is ignored
        /// and set to 255.
        /// </summary>
        public static Color LerpColor(Color c0, Color c1, double t)
        {
            t = Clamp01(t);
            int r = (int)Math.Round(c0.R + (c1.R - c0.R) * t);
            int g = (int)Math.Round(c0.G + (c1.G - c0.G) * t);
            int b = (int)Math.Round(c0.B + (c1.B - c0.B) * t);
            r = Math.Max(0, Math.Min(255, r));
            g = Math.Max(0, Math.Min(255, g));
            b = Math.Max(0, Math.Min(255, b));
            return Color.FromArgb(255, r, g, b);
        }

        // -------------------- Jet ------------------------
        private static Color Jet(double t)
        {
            // Standard jet approximation
            // r = 1.5 - |4t - 3| etc. (clamped 0..1)
            t = Clamp01(t);
            // Each channel is a peak of height 1.5 centred at t = 0.75, 0.5 and 0.25 for red,
            // green and blue, clipped to [0,1]: t = 0.5 gives (128, 255, 128) and t = 0 gives (0,
            // 0, 128).
            double r = Clamp01(1.5 - Math.Abs(4 * t - 3));
            double g = Clamp01(1.5 - Math.Abs(4 * t - 2));
            double b = Clamp01(1.5 - Math.Abs(4 * t - 1));
            return Color.FromArgb(255, (int)Math.Round(255 * r), (int)Math.Round(255 * g), (int)Math.Round(255 * b));
        }

        // ------------------ Multi-stop palettes ---------------------
        private static Color MultiStop(double t, Stop[] stops)
        {
            // Stops must be in ascending T; the first segment with s0.T ≤ t ≤ s1.T wins, so a t on
            // a shared stop such as 0.5 uses the lower segment with u = 1 and returns that stop's
            // color.
            t = Clamp01(t);
            // If no segment contains t, for example when the first stop lies above 0, these
            // defaults stay and u clamps to 0 or 1, giving the nearer end color.
            Stop lo = stops[0];
            Stop hi = stops[stops.Length - 1];

            // Find the segment containing t
            for (int i = 0; i < stops.Length - 1; i++)
            {
                var s0 = stops[i];
                var s1 = stops[i + 1];
                if (t >= s0.T && t <= s1.T)
                {
                    lo = s0;
                    hi = s1;
                    break;
                }
            }

            double span = hi.T - lo.T;
            // u is t's fraction of its segment, e.g. t = 0.75 between stops at 0.5 and 1.0 gives u
            // = 0.5; two stops at the same T yield u = 0 instead of a division by zero.
            double u = Math.Abs(span) < 1e-12 ? 0.0 : (t - lo.T) / span;
            u = Clamp01(u);
            return LerpColor(lo.C, hi.C, u);
        }

        /// <summary>
        /// One palette anchor: T is its position on the [0,1] scale and C the color reached there.
        /// </summary>
        public struct Stop
        {
            public double T;
            public Color C;
            public Stop(double t, Color c)
            {
                T = t;
                C = c;
            }
        }

        /// <summary>
        /// Keys compare OrdinalIgnoreCase. Every entry lists stops in ascending T from 0.0 to 1.0,
        /// which MultiStop's segment search relies on, and the three-argument FromArgb gives each
        /// color alpha 255.
        /// </summary>
        private static readonly Dictionary<string, Stop[]> Palettes =
            new Dictionary<string, Stop[]>(StringComparer.OrdinalIgnoreCase)
            {
                // --- Plots-style Neon (Green -> Yellow -> Red) ---
                ["NeonGreenRed"] = new[]
                {
                    new Stop(0.0, Color.FromArgb(  0,255, 80)), // green
                    new Stop(0.5, Color.FromArgb(255,240,  0)), // yellow
                    new Stop(1.0, Color.FromArgb(255,  0,  0)), // red
                },

                // Simple green->red
                ["GreenRed"] = new[]
                {
                    new Stop(0.0, Color.FromArgb(  0,200, 60)),
                    new Stop(1.0, Color.FromArgb(220, 20, 20)),
                },

                // Diverging (blue <-> red)
                ["BlueRed"] = new[]
                {
                    new Stop(0.0, Color.FromArgb( 33,102,172)),
                    new Stop(0.5, Color.FromArgb(247,247,247)),
                    new Stop(1.0, Color.FromArgb(178, 24, 43)),
                },

                // Classic sequential/perceptual maps (sampled stops)
                ["Viridis"] = new[]
                {
                    new Stop(0.00, Color.FromArgb( 68,  1, 84)),
                    new Stop(0.25, Color.FromArgb( 59, 82,139)),
                    new Stop(0.50, Color.FromArgb( 33,145,140)),
                    new Stop(0.75, Color.FromArgb( 94,201, 98)),
                    new Stop(1.00, Color.FromArgb(253,231, 37)),
                },
                ["Turbo"] = new[]
                {
                    new Stop(0.00, Color.FromArgb( 48, 18, 59)),
                    new Stop(0.25, Color.FromArgb( 50,140,225)),
                    new Stop(0.50, Color.FromArgb(122,252, 82)),
                    new Stop(0.75, Color.FromArgb(255,210, 73)),
                    new Stop(1.00, Color.FromArgb(180,  4, 38)),
                },
                ["Plasma"] = new[]
                {
                    new Stop(0.00, Color.FromArgb( 13,  8,135)),
                    new Stop(0.25, Color.FromArgb(126,  3,168)),
                    new Stop(0.50, Color.FromArgb(204, 71, 78)),
                    new Stop(0.75, Color.FromArgb(248,149, 64)),
                    new Stop(1.00, Color.FromArgb(240,249, 33)),
                },
                ["BlueWhite"] = new[]
                {
                    new Stop(0.0, Color.FromArgb( 33, 63,154)), // deep blue
                    new Stop(1.0, Color.FromArgb(247,247,247)), // near white
                },
                ["Inferno"] = new[]
                {
                    new Stop(0.00, Color.FromArgb(  0,  0,  4)),
                    new Stop(0.25, Color.FromArgb( 87, 16,110)),
                    new Stop(0.50, Color.FromArgb(188, 55, 84)),
                    new Stop(0.75, Color.FromArgb(249,142,  9)),
                    new Stop(1.00, Color.FromArgb(252,255,164)),
                },
                ["Coolwarm"] = new[]
                {
                    new Stop(0.0, Color.FromArgb( 59, 76,192)), // cool
                    new Stop(0.5, Color.FromArgb(221,221,221)), // white
                    new Stop(1.0, Color.FromArgb(180,  4, 38)), // warm
                },
                ["Grayscale"] = new[]
                {
                    new Stop(0.0, Color.FromArgb( 20,20,20)),
                    new Stop(1.0, Color.FromArgb(240,240,240)),
                },
            };
    }
}
