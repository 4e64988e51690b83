/*
 * Provides theme-dependent colours and fonts plus GDI+ helpers for rounded surfaces and 20-unit
 * line icons. Palette reads its static Theme on every property access, so colours and fonts follow
 * the theme at the moment they are read. Shape and Glyph draw onto a caller's Graphics, and Shape
 * builds its outline with RoundedRectangle. Surface is a Panel that paints itself through Shape
 * using colours captured when it is built.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal static class Palette {
    public static PlannerTheme Theme { get; set; }

    /// <summary>
    /// Night picks the night value, Minimal picks the minimal value, and any other theme picks the
    /// garden value. Full alpha is then ORed in, so Canvas under Night becomes 0xFF10182A, fully
    /// opaque.
    /// </summary>
    static Color Tone(int garden, int night, int minimal) {
        int rgb = Theme == PlannerTheme.Night ? night : Theme == PlannerTheme.Minimal ? minimal : garden;
        // The unchecked cast is required because 0xff000000 is larger than int.MaxValue.
        return Color.FromArgb(unchecked((int)0xff000000) | rgb);
    }
    public static Color Canvas { get { return Tone(0xFBF6F0, 0x10182A, 0xF5F6F7); } }
    public static Color White { get { return Tone(0xFFFEFC, 0x19243B, 0xffffff); } }
    public static Color Ink { get { return Tone(0x2C2330, 0xEFF3FF, 0x21282C); } }
    public static Color Muted { get { return Tone(0x685867, 0xB7C5E4, 0x526067); } }
    public static Color Faint { get { return Tone(0x786879, 0xA4B4D6, 0x637178); } }
    public static Color Border { get { return Tone(0xE8DCD9, 0x354466, 0xDCE2E5); } }
    public static Color Sidebar { get { return Tone(0xFAE8E5, 0x111C32, 0xEBEFF1); } }
    public static Color SidebarActive { get { return Tone(0xF5CED8, 0x283A5C, 0xDCE9E8); } }
    public static Color SidebarText { get { return Tone(0x594455, 0xCBD7F3, 0x3D4B52); } }
    public static Color Accent { get { return Tone(0x963A64, 0x9AB9FF, 0x26615D); } }
    public static Color AccentHover { get { return Tone(0x7A294E, 0xBBCFFF, 0x194A47); } }
    public static Color AccentWash { get { return Tone(0xFBE1E9, 0x253C64, 0xE2F0EE); } }
    public static Color Lane { get { return Tone(0xF4EBE6, 0x152039, 0xECF0F1); } }
    public static Color Red { get { return Tone(0xA02C49, 0xFF9CAF, 0xA34152); } }
    public static Color RedWash { get { return Tone(0xFDE1E8, 0x4C293E, 0xF7EBEE); } }
    public static Color Amber { get { return Tone(0x80501D, 0xF8CE86, 0x78531E); } }
    public static Color AmberWash { get { return Tone(0xFAE9C9, 0x493B33, 0xF1ECE2); } }
    public static Color Green { get { return Tone(0x276046, 0x97E1C1, 0x26634D); } }
    public static Color GreenWash { get { return Tone(0xDBECDD, 0x22443F, 0xE3EFE9); } }
    public static Color Lilac { get { return Tone(0xEBE0F9, 0x322E54, 0xEDEBF4); } }
    public static Color BluePaper { get { return Tone(0xDDEBF6, 0x233858, 0xE7EDF2); } }
    public static Color RosePaper { get { return Tone(0xFBE2E6, 0x202C49, 0xEAF0EF); } }
    public static Color OnAccent { get { return Tone(0xffffff, 0x172545, 0xffffff); } }
    public static Color CardShadow { get { return Tone(0xEBDFD8, 0x121B2D, 0xE5EAEC); } }
    public static Color AccentEnd { get { return Tone(0xA9426A, 0xB0B7FF, 0x26615D); } }
    public static Color AccentSoft { get { return Tone(0xE7A9C0, 0x5A78B8, 0x9CC7C2); } }

    /// <summary>
    /// Today is the UTC date shifted by a fixed five hours, as the board computes it.
    /// </summary>
    public static DateTime Today() { return DateTime.UtcNow.AddHours(5).Date; }

    /// <summary>
    /// Stages 0 and 1 have their own tones and stage 2 uses Amber. Every other value, such as 3, 5
    /// or -1, falls through to Green.
    /// </summary>
    public static Color StatusTone(int stage) { return stage == 0 ? Tone(0x355B78, 0xA7C9FF, 0x476574) : stage == 1 ? Tone(0x62408D, 0xD1B8FF, 0x66557A) : stage == 2 ? Amber : Green; }
    /// <summary>
    /// This follows the same stage mapping as StatusTone, so a stage's tone and wash always match.
    /// </summary>
    public static Color StatusWash(int stage) { return stage == 0 ? BluePaper : stage == 1 ? Lilac : stage == 2 ? AmberWash : GreenWash; }

    /// <summary>
    /// These fonts are created once per process and shared by every caller.
    /// </summary>
    static readonly Font GardenTitle = new Font("Georgia", 29, FontStyle.Bold);
    static readonly Font GardenHeading = new Font("Georgia", 20, FontStyle.Bold);
    static readonly Font GardenNumber = new Font("Georgia", 25, FontStyle.Bold);
    static readonly Font ModernTitle = new Font("Segoe UI", 28, FontStyle.Bold);
    static readonly Font ModernHeading = new Font("Segoe UI", 20, FontStyle.Bold);
    static readonly Font ModernNumber = new Font("Segoe UI", 25, FontStyle.Bold);
    /// <summary>
    /// Garden gets the Georgia fonts, while Night and Minimal share the Segoe UI ones.
    /// </summary>
    public static Font Title { get { return Theme == PlannerTheme.Garden ? GardenTitle : ModernTitle; } }
    public static Font Heading { get { return Theme == PlannerTheme.Garden ? GardenHeading : ModernHeading; } }
    public static Font Number { get { return Theme == PlannerTheme.Garden ? GardenNumber : ModernNumber; } }
    public static readonly Font Strong = new Font("Segoe UI", 10, FontStyle.Bold);
    public static readonly Font Small = new Font("Segoe UI", 9);
    public static readonly Font SmallStrong = new Font("Segoe UI", 9, FontStyle.Bold);
    public static Font ItemFont { get { return Small; } }

    /// <summary>
    /// This converts a 96-DPI logical size to device pixels. At 144 DPI, 10 becomes 15. At 120 DPI,
    /// 10 becomes 12.5, which Math.Round rounds to even, giving 12.
    /// </summary>
    public static int Px(Graphics graphics, float value) { return (int)Math.Round(value * graphics.DpiX / 96); }

    // Icons are drawn on a 20px grid.
    public static void Glyph(Graphics graphics, Rectangle box, string glyph, Color color) {
        // The saved state is restored at the end, so the caller gets back its transform and
        // smoothing mode.
        GraphicsState state = graphics.Save(); graphics.TranslateTransform(box.X, box.Y);
        // The scale maps the 20-unit grid onto the box and also scales the pen. In a 40x40 box
        // every point doubles and the 1.65 stroke draws 3.3 pixels wide.
        graphics.ScaleTransform(box.Width / 20f, box.Height / 20f); graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (Pen pen = new Pen(color, 1.65f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round }) {
            switch (glyph) {
            case "chat": graphics.DrawLines(pen, new[] { new Point(3,4),new Point(17,4),new Point(17,14),new Point(8,14),new Point(3,17),new Point(3,4) }); graphics.DrawLine(pen,6,8,14,8); graphics.DrawLine(pen,6,11,11,11); break;
            case "theme": graphics.DrawEllipse(pen,3,3,14,14); graphics.DrawLine(pen,10,3,10,17); graphics.DrawLine(pen,6,7,6,13); break;
            case "team": graphics.DrawEllipse(pen,4,3,6,6); graphics.DrawEllipse(pen,12,5,4,4); graphics.DrawArc(pen,2,11,10,8,180,180); graphics.DrawArc(pen,12,11,6,7,205,155); break;
            case "board": graphics.DrawRectangle(pen,3,4,14,12); graphics.DrawLine(pen,8,4,8,16); graphics.DrawLine(pen,12,4,12,16); break;
            case "exit": graphics.DrawLines(pen,new[]{new Point(9,4),new Point(3,4),new Point(3,16),new Point(9,16)}); graphics.DrawLine(pen,7,10,17,10); graphics.DrawLines(pen,new[]{new Point(13,6),new Point(17,10),new Point(13,14)}); break;
            case "check": graphics.DrawLines(pen,new[]{new Point(4,10),new Point(8,14),new Point(16,6)}); break;
            case "clock": graphics.DrawEllipse(pen,3,3,14,14); graphics.DrawLines(pen,new[]{new Point(10,6),new Point(10,10),new Point(13,12)}); break;
            // The tiny line from 13 to 13.4, drawn with round caps, forms the dot of the
            // exclamation mark.
            case "alert": graphics.DrawPolygon(pen,new[]{new Point(10,3),new Point(18,16),new Point(2,16)}); graphics.DrawLine(pen,10,8,10,11); graphics.DrawLine(pen,10,13,10,13.4f); break;
            case "arrow": graphics.DrawLines(pen,new[]{new Point(8,5),new Point(13,10),new Point(8,15)}); break;
            // Any unrecognised name, including null, draws a rectangle with two lines.
            default: graphics.DrawRectangle(pen,4,3,12,14); graphics.DrawLine(pen,7,7,13,7); graphics.DrawLine(pen,7,11,13,11); break; }
        }
        graphics.Restore(state);
    }
    public static GraphicsPath RoundedRectangle(Rectangle rectangle, int radius) {
        // The diameter is clamped to the shorter side so the arcs fit. For example, radius 12 on a
        // 100x20 rectangle gives min(24, 20) = 20.
        int diameter = Math.Min(radius * 2, Math.Min(rectangle.Width, rectangle.Height)); GraphicsPath path = new GraphicsPath();
        // When the radius is 0 or the rectangle is tiny, a plain rectangle is returned.
        if (diameter <= 1) { path.AddRectangle(rectangle); return path; }
        Rectangle arc = new Rectangle(rectangle.X, rectangle.Y, diameter, diameter);
        // Corners are added clockwise from the top-left, and the straight edges come from the path
        // joining consecutive arcs.
        path.AddArc(arc, 180, 90); arc.X = rectangle.Right - diameter; path.AddArc(arc, 270, 90);
        arc.Y = rectangle.Bottom - diameter; path.AddArc(arc, 0, 90); arc.X = rectangle.X; path.AddArc(arc, 90, 90);
        path.CloseFigure(); return path;
    }
    public static void Shape(Graphics graphics, Rectangle rectangle, int radius, Color fill, Color outline) {
        // AntiAlias remains set on the caller's Graphics after this returns.
        if (rectangle.Width < 1 || rectangle.Height < 1) return; graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath path = RoundedRectangle(rectangle, radius))
        using (SolidBrush brush = new SolidBrush(fill)) {
            // Filled surfaces carry the accent as a gentle gradient.
            if (fill == Accent && rectangle.Width > 3 && rectangle.Height > 3)
                using (LinearGradientBrush wash = new LinearGradientBrush(rectangle, Accent, AccentEnd, 20)) graphics.FillPath(wash, path);
            else graphics.FillPath(brush, path);
            // Passing Color.Empty as the outline skips the border.
            if (outline != Color.Empty) using (Pen pen = new Pen(outline)) graphics.DrawPath(pen, path);
        }
    }
}

internal sealed class Surface : Panel {
    /// <summary>
    /// The colours are fixed at construction, so a later theme change does not recolour an existing
    /// Surface.
    /// </summary>
    readonly Color fill, outline; readonly int radius;
    public Surface(Color fill, Color outline, int radius = 12) {
        this.fill = fill; this.outline = outline; this.radius = radius;
        // ResizeRedraw repaints the whole control on resize, so the rounded corners are redrawn at
        // the new size.
        BackColor = fill; DoubleBuffered = true; ResizeRedraw = true;
    }
    protected override void OnPaintBackground(PaintEventArgs e) {
        // The corners outside the rounded shape take the parent's back colour, or the fill when
        // there is no parent.
        e.Graphics.Clear(Parent == null ? fill : Parent.BackColor);
        // Subtracting 1 keeps the right and bottom outline pixels inside the client area.
        Palette.Shape(e.Graphics, new Rectangle(0, 0, Width - 1, Height - 1), radius, fill, outline);
    }
}
