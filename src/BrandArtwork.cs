/*
 * Draws the brand mark from fixed polygon outlines that share one source coordinate space, scaled
 * to fit any rectangle. DrawSymbol and DrawWordmark both go through Draw. Draw picks a source
 * crop, sets a centred uniform transform on the caller's Graphics and fills each shape with Fill.
 * It restores the caller's graphics state afterwards, so the same Graphics can keep painting.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace VelsaFen {
    internal static class BrandArtwork {
        internal static readonly Color Coral = Color.FromArgb(253, 103, 64);
        internal static readonly Color Turquoise = Color.FromArgb(37, 237, 204);
        internal static readonly Color White = Color.FromArgb(252, 250, 249);

        /// <summary>
        /// Each array is a flat x,y list. Symbol[0] is filled coral and Symbol[1] turquoise, and
        /// both are drawn in either mode.
        /// </summary>
        private static readonly float[][] Symbol = {
            new float[] { 191, 336, 254, 278, 525, 278, 465, 337, 406, 337, 359, 436, 268, 479, 338, 337 },
            new float[] { 148, 523, 206, 445, 166, 443, 238, 363, 295, 363, 236, 425, 288, 428 }
        };

        /// <summary>
        /// One entry per letter. A letter with several outlines is filled as one path, so under the
        /// alternate fill rule any area where its outlines overlap is left unfilled.
        /// </summary>
        private static readonly float[][][] Letters = {
            new[] { new float[] { 484, 454, 513, 335, 549, 335, 520, 454 } },
            new[] { new float[] { 538, 454, 567, 335, 602, 335, 632, 381, 684, 335, 724, 335, 695, 454, 659, 454, 675, 387, 620, 434, 589, 388, 574, 454 } },
            new[] {
                new float[] { 713, 454, 741, 335, 847, 335, 862, 348, 863, 356, 856, 383, 844, 393, 851, 402, 851, 408, 845, 435, 831, 450, 823, 454 },
                new float[] { 755, 426, 809, 426, 814, 421, 815, 408, 812, 406, 759, 406 },
                new float[] { 766, 381, 819, 381, 824, 376, 825, 364, 770, 363 }
            },
            new[] { new float[] { 843, 454, 929, 335, 968, 335, 1005, 454, 903, 454, 923, 424, 959, 424, 943, 370, 941, 370, 882, 454 } },
            new[] { new float[] { 985, 365, 1010, 335, 1128, 335, 1116, 365, 1076, 365, 1054, 454, 1019, 454, 1040, 365 } },
            new[] { new float[] { 1115, 434, 1139, 335, 1174, 335, 1153, 420, 1156, 424, 1211, 423, 1214, 420, 1234, 335, 1270, 335, 1246, 437, 1227, 453, 1133, 454 } },
            new[] { new float[] { 1259, 454, 1286, 335, 1320, 335, 1372, 404, 1389, 335, 1424, 335, 1396, 454, 1362, 454, 1311, 385, 1294, 454 } }
        };

        /// <summary>
        /// Every polygon goes into a single path before one fill, which is what lets overlapping
        /// polygons cancel under FillMode.Alternate; filling them one by one would paint the
        /// overlaps solid.
        /// </summary>
        private static void Fill(Graphics g, Color color, params float[][] polygons) {
            using (var path = new GraphicsPath(FillMode.Alternate))
            using (var brush = new SolidBrush(color)) {
                foreach (var coordinates in polygons) {
                    // Consecutive pairs of coordinates become points, and integer division drops a
                    // trailing unpaired value.
                    var points = new PointF[coordinates.Length / 2];
                    for (var i = 0; i < points.Length; i++) points[i] = new PointF(coordinates[i * 2], coordinates[i * 2 + 1]);
                    path.AddPolygon(points);
                }
                g.FillPath(brush, path);
            }
        }

        /// <summary>
        /// For the symbol the source is 450×450. In 90×60 bounds the scale is min(0.2, 0.133) =
        /// 0.133, so the art becomes 60×60 and is shifted 15 px right to centre it.
        /// </summary>
        private static void Draw(Graphics g, RectangleF bounds, bool wordmark) {
            // A zero or negative size would give a zero or negative scale, so nothing is drawn.
            if (bounds.Width <= 0 || bounds.Height <= 0) return;
            var source = wordmark ? new RectangleF(136, 266, 1300, 270) : new RectangleF(112, 176, 450, 450);
            var scale = Math.Min(bounds.Width / source.Width, bounds.Height / source.Height);
            // Saving the state lets the finally block undo the smoothing mode and transforms even
            // if a fill throws.
            var state = g.Save();
            try {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // These transforms prepend, so each point is first shifted to put the crop's
                // corner at the origin, then scaled, then moved to the centred position.
                g.TranslateTransform(bounds.X + (bounds.Width - source.Width * scale) / 2f, bounds.Y + (bounds.Height - source.Height * scale) / 2f);
                g.ScaleTransform(scale, scale);
                g.TranslateTransform(-source.X, -source.Y);
                Fill(g, Coral, Symbol[0]);
                Fill(g, Turquoise, Symbol[1]);
                // Letters are only drawn for the wordmark, whose wider crop includes them.
                if (wordmark) foreach (var letter in Letters) Fill(g, White, letter);
            } finally { g.Restore(state); }
        }

        internal static void DrawSymbol(Graphics g, RectangleF bounds) { Draw(g, bounds, false); }
        internal static void DrawWordmark(Graphics g, RectangleF bounds) { Draw(g, bounds, true); }
    }
}
