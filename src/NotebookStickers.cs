/*
 * Draws small vector stickers with GDI+. Each drawer saves the Graphics state, maps a fixed design
 * grid onto the bounds with a translate and a scale, paints with antialiasing, then restores the
 * state so the caller's transform and smoothing mode come back unchanged. Decorate chooses a set
 * from Palette.Theme, and Cluster places the cat and three flowers.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

internal static class NotebookStickers {
    public static void Cat(Graphics graphics, Rectangle bounds, Color paper, Color ink) {
        GraphicsState state = graphics.Save();
        graphics.TranslateTransform(bounds.X, bounds.Y);
        graphics.ScaleTransform(bounds.Width / 56f, bounds.Height / 44f);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath path = new GraphicsPath())
        using (SolidBrush paperBrush = new SolidBrush(paper))
        using (SolidBrush pink = new SolidBrush(Color.FromArgb(238, 157, 178)))
        using (SolidBrush eye = new SolidBrush(ink))
        using (Pen outline = new Pen(ink, 1.6f) {
            LineJoin = LineJoin.Round,
            StartCap = LineCap.Round,
            EndCap = LineCap.Round
        })
        {
            // The closed outline is seven Bézier segments in a 56-by-44 space: it rises to peaks
            // at (11,4) and (46,4), dips to y 11 between them, and rounds off at y 41.
            path.StartFigure();
            path.AddBezier(8, 21, 7, 11, 7, 4, 11, 4);
            path.AddBezier(11, 4, 16, 3, 18, 8, 22, 11);
            path.AddBezier(22, 11, 25, 10, 30, 10, 34, 11);
            path.AddBezier(34, 11, 38, 8, 42, 3, 46, 4);
            path.AddBezier(46, 4, 49, 5, 49, 15, 48, 21);
            path.AddBezier(48, 21, 52, 33, 44, 41, 28, 41);
            path.AddBezier(28, 41, 12, 41, 4, 33, 8, 21);
            path.CloseFigure();
            // Filling before stroking keeps the fill from covering half of the outline's width.
            graphics.FillPath(paperBrush, path);
            graphics.DrawPath(outline, path);
            graphics.FillEllipse(pink, 12, 27, 9, 5);
            graphics.FillEllipse(pink, 35, 27, 9, 5);
            graphics.FillEllipse(eye, 17, 23, 3.5f, 4);
            graphics.FillEllipse(eye, 35, 23, 3.5f, 4);
            // The arcs share a 5-by-6 box at x 23 and x 28. The first runs from 0 degrees and the
            // second ends at 180, so both pass through (28,28) and join into one curve.
            graphics.DrawArc(outline, 23, 25, 5, 6, 0, 155);
            graphics.DrawArc(outline, 28, 25, 5, 6, 25, 155);
            graphics.DrawLine(outline, 4, 25, 10, 27);
            graphics.DrawLine(outline, 4, 32, 10, 30);
            graphics.DrawLine(outline, 46, 27, 52, 25);
            graphics.DrawLine(outline, 46, 30, 52, 32);
        }
        graphics.Restore(state);
    }

    /// <summary>
    /// Five petals of diameter 10 sit 72 degrees apart around (15,15) in a 30-by-30 space, and the
    /// centre circle is painted last over their inner ends.
    /// </summary>
    public static void Flower(Graphics graphics, Rectangle bounds, Color petals) {
        GraphicsState state = graphics.Save();
        graphics.TranslateTransform(bounds.X, bounds.Y);
        graphics.ScaleTransform(bounds.Width / 30f, bounds.Height / 30f);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (SolidBrush petal = new SolidBrush(petals))
        using (Pen outline = new Pen(Color.FromArgb(160, 128, 140), 1f))
        using (SolidBrush center = new SolidBrush(Color.FromArgb(244, 188, 97)))
        {
            for (int i = 0; i < 5; i++) {
                // For i = 0 the angle is -90 degrees, so x = 10 and y = 2. That petal spans y 2 to
                // 12, overlapping the centre circle's 10 to 20.
                double angle = (i * 72f - 90) * Math.PI / 180f;
                float x = (float)(10 + Math.Cos(angle) * 8);
                float y = (float)(10 + Math.Sin(angle) * 8);
                graphics.FillEllipse(petal, x, y, 10, 10);
                graphics.DrawEllipse(outline, x, y, 10, 10);
            }
            graphics.FillEllipse(center, 10, 10, 10, 10);
        }
        graphics.Restore(state);
    }

    /// <summary>
    /// Garden draws the cluster and Night the moon; any other theme draws nothing.
    /// </summary>
    public static void Decorate(Graphics graphics, Rectangle bounds) {
        if (Palette.Theme == PlannerTheme.Garden) {
            Cluster(graphics, bounds);
        } else if (Palette.Theme == PlannerTheme.Night) {
            Moon(graphics, bounds);
        }
    }

    public static void Moon(Graphics graphics, Rectangle bounds) {
        if (bounds.Width < 1 || bounds.Height < 1) return;
        GraphicsState state = graphics.Save();
        graphics.TranslateTransform(bounds.X, bounds.Y);
        graphics.ScaleTransform(bounds.Width / 112f, bounds.Height / 65f);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath moonPath = new GraphicsPath())
        using (SolidBrush moon = new SolidBrush(Color.FromArgb(222, 233, 255)))
        using (SolidBrush spark = new SolidBrush(Color.FromArgb(173, 192, 255)))
        {
            // The arc lies on a circle of radius 23 centred at (63,32) and sweeps 252 degrees from
            // 12. The Bézier curves inward to (85,37), near the arc's start at about (85.5,36.8),
            // and closing the figure leaves a crescent.
            moonPath.AddArc(40, 9, 46, 46, 12, 252);
            moonPath.AddBezier(moonPath.GetLastPoint(), new PointF(57, 25), new PointF(63, 42), new PointF(85, 37));
            moonPath.CloseFigure();
            graphics.FillPath(moon, moonPath);
            Point[] stars = new[] { new Point(19,23), new Point(94,14), new Point(31,49), new Point(103,45) };
            foreach (Point star in stars) {
                // An even X gives arms of 6 and an odd X arms of 4, so (94,14) is the only large
                // star.
                int size = (star.X % 2 == 0 ? 6 : 4);
                graphics.FillPolygon(spark, new[] { new Point(star.X - size, star.Y), new Point(star.X - 1, star.Y - 1), new Point(star.X, star.Y - size), new Point(star.X + 1, star.Y - 1), new Point(star.X + size, star.Y), new Point(star.X + 1, star.Y + 1), new Point(star.X, star.Y + size), new Point(star.X - 1, star.Y + 1) });
            }
        }
        graphics.Restore(state);
    }

    /// <summary>
    /// Only the origin of bounds is used, with fixed pixel offsets reaching 108 by 63. The flowers
    /// are drawn after the cat, so they cover it where they overlap.
    /// </summary>
    public static void Cluster(Graphics graphics, Rectangle bounds) {
        int x = bounds.X;
        int y = bounds.Y;
        Cat(graphics, new Rectangle(x + 31, y + 12, 65, 51), Palette.White, Palette.Accent);
        Flower(graphics, new Rectangle(x + 8, y + 32, 23, 23), Palette.Lilac);
        Flower(graphics, new Rectangle(x + 81, y + 1, 27, 27), Palette.White);
        Flower(graphics, new Rectangle(x + 1, y + 16, 14, 14), Palette.GreenWash);
    }
}
