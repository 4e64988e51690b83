/*
 * Custom-painted WinForms controls for a task planner: a flat button, a task card, a dropdown
 * filter, a metric tile, a lane heading and double-buffered containers. Each control paints itself
 * through Palette helpers for rounded shapes, glyphs and scaled sizes. Each first clears to its
 * parent's or a palette colour so the pixels outside rounded corners blend in. Hover is tracked by
 * a pointer flag set on mouse enter and leave, and each change invalidates so the next paint picks
 * the hover fill or accent outline. FilterSelector reuses PlannerButton's painting through the
 * protected DropdownArrow flag, and TaskTile turns a left-button drag into a DragRequested event
 * while suppressing the click that would follow.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal class PlannerButton : Button
{
    private Color fill;
    private Color hover;
    private Color outline;
    /// <summary>
    /// True while the mouse is over the button; OnPaint uses the hover fill only when this is set
    /// and the button is enabled.
    /// </summary>
    private bool pointer;
    private readonly bool leftAligned;

    /// <summary>
    /// Only subclasses can set this; when on, OnPaint narrows the left inset to 9, reserves 14 on
    /// the right and draws a chevron there.
    /// </summary>
    protected bool DropdownArrow { get; set; }
    /// <summary>
    /// Name handed to Palette.Glyph; when non-null the icon is drawn at the left and the text
    /// starts after it.
    /// </summary>
    public string IconGlyph { get; set; }
    /// <summary>
    /// When set, a thin accent bar is drawn down the left edge.
    /// </summary>
    public bool CurrentPage { get; set; }
    /// <summary>
    /// A hex colour such as "#D9771F" that outlines the button in place of its own outline.
    /// </summary>
    public string Style { get; set; }

    public PlannerButton(Color fill, Color hover, Color text, Color outline = default(Color), bool leftAligned = false)
    {
        this.leftAligned = leftAligned;
        FlatStyle = FlatStyle.Flat;
        // UserPaint hands all drawing to OnPaint; double buffering with AllPaintingInWmPaint skips
        // a separate background erase, and ResizeRedraw repaints the whole control on every
        // resize.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        FlatAppearance.BorderSize = 0;
        Padding = new Padding(12, 0, 12, 0);
        Cursor = Cursors.Hand;
        MinimumSize = new Size(0, 36);
        // Height cannot drop below the 36 of MinimumSize; FilterSelector turns AutoSize off and
        // sets a fixed width instead.
        AutoSize = true;
        Font = Palette.SmallStrong;
        Margin = new Padding(0, 0, 8, 0);
        SetColors(fill, hover, text, outline);
    }

    /// <summary>
    /// Can be called at any time to recolour; text colour goes to ForeColor, which also tints the
    /// icon.
    /// </summary>
    public void SetColors(Color background, Color hoverBackground, Color text, Color border = default(Color))
    {
        fill = background;
        hover = hoverBackground;
        outline = border;
        ForeColor = text;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Clearing to the parent's colour makes the corners outside the rounded shape match
        // whatever the button sits on.
        Color parentColor = Parent == null ? Palette.Canvas : Parent.BackColor;
        e.Graphics.Clear(parentColor);
        // One pixel is taken off width and height so the outline stays inside the client area.
        Rectangle bounds = new Rectangle(0, 0, Width - 1, Height - 1);
        Color edge = Style == null ? outline : ColorTranslator.FromHtml(Style);
        // Focus cues override both Style and the stored outline for the border colour.
        Palette.Shape(e.Graphics, bounds, 10, pointer && Enabled ? hover : fill, Focused && ShowFocusCues ? Palette.Accent : edge);

        int trailing = DropdownArrow ? 14 : 0;
        // Example with DropdownArrow and an icon that Palette.Px sizes at 16: leading starts at 9,
        // the icon sits at x=10, leading becomes 34, and on a 200-wide button the text area is
        // 200-34-4-14 = 148 wide; without the arrow the insets are the 12/12 padding.
        int leading = DropdownArrow ? 9 : Padding.Left;
        if (IconGlyph != null)
        {
            int icon = Palette.Px(e.Graphics, 16);
            Palette.Glyph(e.Graphics, new Rectangle(leading + 1, (Height - icon) / 2, icon, icon), IconGlyph, ForeColor);
            leading += icon + 9;
        }
        if (CurrentPage)
        {
            Palette.Shape(e.Graphics, new Rectangle(2, 9, 3, Height - 18), 2, Palette.Accent, Color.Empty);
        }
        // Math.Max keeps the text rectangle at least one pixel wide on very narrow buttons.
        Rectangle textArea = new Rectangle(leading, 0, Math.Max(1, Width - leading - (DropdownArrow ? 4 : Padding.Right) - trailing), Height);
        if (DropdownArrow)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen pen = new Pen(Palette.Muted, 1.4f))
            {
                // The chevron is centred 12 pixels in from the right edge: three points 6 wide and
                // 3 tall.
                int x = Width - 12;
                int y = Height / 2;
                e.Graphics.DrawLines(pen, new[] { new Point(x - 3, y - 2), new Point(x, y + 1), new Point(x + 3, y - 2) });
            }
        }
        TextFormatFlags alignment = leftAligned ? TextFormatFlags.Left : TextFormatFlags.HorizontalCenter;
        // NoPrefix draws ampersands literally instead of as mnemonics; disabled buttons use
        // Palette.Faint for text.
        TextRenderer.DrawText(e.Graphics, Text, Font, textArea, Enabled ? ForeColor : Palette.Faint,
            alignment | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        pointer = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        pointer = false;
        Invalidate();
    }
}

/// <summary>
/// Every text and colour is fixed at construction, so showing changed task data means building a
/// new tile.
/// </summary>
internal sealed class TaskTile : Button
{
    private readonly string title;
    private readonly string assignees;
    private readonly string due;
    private readonly string priority;
    private readonly string byline;
    private readonly string repeatLine;
    private readonly Color dueColor;
    private readonly Color priorityColor;
    private readonly Color priorityFill;
    private bool pointer;
    private bool dragging;
    private Rectangle dragArea;

    public event EventHandler DragRequested;

    public TaskTile(string title, string assignees, string due, string priority,
        string byline, string repeatLine, Color dueColor, Color priorityColor, Color priorityFill)
    {
        this.title = title;
        this.assignees = assignees;
        this.due = due;
        this.priority = priority;
        this.byline = byline;
        this.repeatLine = repeatLine;
        this.dueColor = dueColor;
        this.priorityColor = priorityColor;
        this.priorityFill = priorityFill;
        FlatStyle = FlatStyle.Flat;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        FlatAppearance.BorderSize = 0;
        Text = title;
        // byline and repeatLine must be non-null because their Length is read; an empty string
        // leaves that line out of both the accessible name and the painted card.
        AccessibleName = title + ", " + assignees + ", " + due + ", " + priority +
            (byline.Length == 0 ? "" : ", " + byline) + (repeatLine.Length == 0 ? "" : ", " + repeatLine);
        AccessibleDescription = "Открыть карточку или перетащить её в другой статус";
        Cursor = Cursors.Hand;
        FitContents();
        Margin = new Padding(0, 0, 0, 8);
    }

    /// <summary>
    /// Sets the height again after a width change; the lines never wrap, so it stays the same.
    /// </summary>
    public void FitContents()
    {
        using (Graphics graphics = CreateGraphics())
        {
            // A base height of 137 plus 19 for each optional line, e.g. 175 before scaling when
            // both byline and repeat line are present.
            Height = Palette.Px(graphics, 137 + (byline.Length == 0 ? 0 : 19) + (repeatLine.Length == 0 ? 0 : 19));
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent == null ? Palette.Lane : Parent.BackColor);
        Func<int, int> s = value => Palette.Px(e.Graphics, value);
        // The card face is 3 scaled units shorter than the control; the shadow drawn next is
        // shifted 2 down so it shows beneath the face.
        Rectangle bounds = new Rectangle(0, 0, Width - 1, Height - s(3));
        // Active means hovered, or focused with focus cues shown; it selects the accent border and
        // the corner arrow glyph.
        bool active = pointer || Focused && ShowFocusCues;
        Palette.Shape(e.Graphics, new Rectangle(0, s(2), Width - 1, Height - s(3)), s(12), Palette.CardShadow, Color.Empty);
        Palette.Shape(e.Graphics, bounds, s(12), Palette.White, active ? Palette.Accent : Palette.Border);
        int cardWidth = Math.Max(1, Width - s(26));
        Size badgeText = TextRenderer.MeasureText(e.Graphics, priority, Palette.SmallStrong);
        // Badge width is the measured priority text plus 12, capped at the card width minus 16 and
        // kept at least 1.
        Rectangle badge = new Rectangle(s(13), s(10), Math.Min(Math.Max(1, cardWidth - s(16)), badgeText.Width + s(12)), s(22));
        Palette.Shape(e.Graphics, badge, s(6), priorityFill, Color.Empty);
        TextRenderer.DrawText(e.Graphics, priority, Palette.SmallStrong, badge, priorityColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        if (active)
        {
            Palette.Glyph(e.Graphics, new Rectangle(Width - s(26), s(12), s(15), s(15)), "arrow", Palette.Accent);
        }

        // The title is the only field that may wrap, into a 36-unit-high box, with an ellipsis if
        // it still does not fit.
        TextRenderer.DrawText(e.Graphics, title, Palette.Strong, new Rectangle(s(13), s(40), cardWidth, s(36)), Palette.Ink, TextFormatFlags.NoPadding | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        using (Pen divider = new Pen(Palette.Lane)) e.Graphics.DrawLine(divider, s(13), s(82), Width - s(13), s(82));
        TextRenderer.DrawText(e.Graphics, assignees, Palette.Small, new Rectangle(s(13), s(89), cardWidth, s(17)), Palette.Muted, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        Palette.Glyph(e.Graphics, new Rectangle(s(12), s(109), s(14), s(14)), "clock", dueColor);
        TextRenderer.DrawText(e.Graphics, due, Palette.SmallStrong, new Rectangle(s(30), s(108), Math.Max(1, cardWidth - s(17)), s(17)), dueColor, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        // footer is kept in unscaled units and scaled at each draw, so the repeat line moves from
        // 128 to 147 when a byline is present.
        int footer = 128;
        if (byline.Length != 0)
        {
            TextRenderer.DrawText(e.Graphics, byline, Palette.SmallStrong, new Rectangle(s(13), s(footer), cardWidth, s(17)), Palette.Accent, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            footer += 19;
        }
        if (repeatLine.Length != 0)
        {
            TextRenderer.DrawText(e.Graphics, repeatLine, Palette.SmallStrong, new Rectangle(s(13), s(footer), cardWidth, s(17)), Palette.Accent, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        pointer = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        pointer = false;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Size dragSize = SystemInformation.DragSize;
        if (e.Button == MouseButtons.Left)
        {
            // A drag-size rectangle centred on the press point; mouse moves inside it are treated
            // as jitter and do not start a drag.
            dragArea = new Rectangle(e.X - dragSize.Width / 2, e.Y - dragSize.Height / 2, dragSize.Width, dragSize.Height);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Only a left-button move leaving the press rectangle starts a drag, and not while one is
        // already being raised.
        if (e.Button != MouseButtons.Left || dragging || dragArea.IsEmpty || dragArea.Contains(e.Location))
        {
            return;
        }
        // Clearing dragArea first means one press raises DragRequested at most once.
        dragArea = Rectangle.Empty;
        // dragging stays true while handlers run, so a click raised during that time is dropped by
        // OnClick; finally resets it even if a handler throws.
        dragging = true;
        try
        {
            if (DragRequested != null)
            {
                DragRequested(this, EventArgs.Empty);
            }
        }
        finally
        {
            dragging = false;
        }
    }

    protected override void OnClick(EventArgs e)
    {
        if (!dragging)
        {
            base.OnClick(e);
        }
    }
}

/// <summary>
/// Left-aligned button with a dropdown arrow that shows the chosen entry and opens a checked menu
/// of choices.
/// </summary>
internal sealed class FilterSelector : PlannerButton
{
    private readonly string[] choices;
    private readonly ContextMenuStrip menu = new ContextMenuStrip();
    private int selectedIndex;

    public event EventHandler SelectedIndexChanged;

    public FilterSelector(string name, string[] choices, int selected, int width) : base(Palette.White, Palette.AccentWash, Palette.Ink, Palette.Border, true)
    {
        this.choices = choices;
        DropdownArrow = true;
        AccessibleName = name;
        Width = width;
        Height = 36;
        AutoSize = false;
        Margin = new Padding(0, 0, 8, 5);
        for (int i = 0; i < choices.Length; i++)
        {
            // A copy per iteration gives each menu handler its own index; the shared loop variable
            // would leave every handler seeing choices.Length.
            int option = i;
            menu.Items.Add(choices[i], null, delegate { SelectedIndex = option; });
        }
        // The field starts at 0, so for selected == 0 the setter returns early; ShowSelection is
        // called explicitly so the text and check marks are set either way.
        SelectedIndex = selected;
        ShowSelection();
        // Opens the menu 3 pixels below the button's bottom edge.
        Click += delegate { menu.Show(this, new Point(0, Height + 3)); };
    }

    public int SelectedIndex
    {
        get { return selectedIndex; }
        set
        {
            // Setting the current index again raises no event; the value must be a valid index
            // into choices, since ShowSelection indexes with it.
            if (selectedIndex == value)
            {
                return;
            }
            selectedIndex = value;
            ShowSelection();
            if (SelectedIndexChanged != null)
            {
                SelectedIndexChanged(this, EventArgs.Empty);
            }
        }
    }

    private void ShowSelection()
    {
        Text = choices[selectedIndex];
        AccessibleDescription = choices[selectedIndex];
        for (int i = 0; i < menu.Items.Count; i++)
        {
            ((ToolStripMenuItem)menu.Items[i]).Checked = i == selectedIndex;
        }
    }

    /// <summary>
    /// The menu is created and owned by this control, so it is disposed with it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            menu.Dispose();
        }
        base.Dispose(disposing);
    }
}

internal sealed class MetricTile : Control
{
    private readonly string caption;
    private string value;
    private readonly Color color;

    public MetricTile(string caption, string value, Color color)
    {
        this.caption = caption;
        this.color = color;
        // SetValue also builds the accessible name, so caption must be assigned before it.
        SetValue(value);
        AccessibleRole = AccessibleRole.StaticText;
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    public void SetValue(string newValue)
    {
        value = newValue;
        AccessibleName = caption + ", " + value;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Palette.Canvas);
        Func<int, int> s = amount => Palette.Px(e.Graphics, amount);
        Rectangle inner = new Rectangle(0, 0, Width - 1, Height - s(3));
        Palette.Shape(e.Graphics, new Rectangle(0, s(2), Width - 1, Height - s(3)), s(13), Palette.Lane, Color.Empty);
        // Background and glyph are picked by matching the colour against four palette colours; any
        // other colour gets BluePaper and the list glyph.
        Color wash = color == Palette.Red ? Palette.RosePaper : color == Palette.Green ? Palette.GreenWash : color == Palette.Accent ? Palette.Lilac : Palette.BluePaper;
        Palette.Shape(e.Graphics, inner, s(13), wash, Palette.Border);
        string glyph = color == Palette.Accent ? "clock" : color == Palette.Red ? "alert" : color == Palette.Green ? "check" : "list";
        int valueWidth = Math.Max(1, Width - s(29));
        // The icon chip appears only at 136 scaled units or wider; e.g. at 200 wide with unit
        // scale, the value width drops from 171 to 136.
        if (Width >= s(136))
        {
            Rectangle chip = new Rectangle(Width - s(45), Height - s(51), s(31), s(31));
            Palette.Shape(e.Graphics, chip, s(8), Palette.White, Color.Empty);
            Palette.Glyph(e.Graphics, new Rectangle(chip.X + s(6), chip.Y + s(6), s(19), s(19)), glyph, color);
            valueWidth -= s(35);
        }
        int captionTop = s(13);
        int captionHeight = TextRenderer.MeasureText(e.Graphics, caption, Palette.SmallStrong).Height;
        TextRenderer.DrawText(e.Graphics, caption, Palette.SmallStrong,
            new Rectangle(s(14), captionTop, Width - s(28), captionHeight), Palette.Muted,
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        // The value starts 2 units below the measured caption and fills the rest of the height,
        // less 9 at the bottom.
        int valueTop = captionTop + captionHeight + s(2);
        TextRenderer.DrawText(e.Graphics, value, Palette.Number,
            new Rectangle(s(13), valueTop, Math.Max(1, valueWidth), Height - valueTop - s(9)), color,
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}

/// <summary>
/// stage picks the wash and tone colours from Palette; sizes here are raw pixels, not passed
/// through Palette.Px.
/// </summary>
internal sealed class LaneHeading : Control
{
    private readonly string name;
    private readonly string count;
    private readonly int stage;

    public LaneHeading(string name, string count, int stage)
    {
        this.name = name;
        this.count = count;
        this.stage = stage;
        AccessibleName = name + ", " + count;
        AccessibleRole = AccessibleRole.StaticText;
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Palette.Lane);
        Palette.Shape(e.Graphics, new Rectangle(0, 0, Width - 1, 30), 8, Palette.StatusWash(stage), Color.Empty);
        // The count badge is 35 by 23 at the right edge, its x clamped to 0 on narrow headings;
        // the name box stops 56 short of the width to leave room for it.
        Rectangle badge = new Rectangle(Math.Max(0, Width - 36), 3, 35, 23);
        Palette.Shape(e.Graphics, badge, 7, Palette.White, Color.Empty);
        Palette.Shape(e.Graphics, new Rectangle(4, 11, 8, 8), 4, Palette.StatusTone(stage), Color.Empty);
        TextRenderer.DrawText(e.Graphics, name, Palette.SmallStrong, new Rectangle(17, 0, Math.Max(1, Width - 56), 29), Palette.Ink, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(e.Graphics, count, Palette.SmallStrong, badge, Palette.StatusTone(stage), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis);
    }
}

/// <summary>
/// Only switches on double buffering for the layout panel.
/// </summary>
internal sealed class BufferedLayout : TableLayoutPanel
{
    public BufferedLayout()
    {
        DoubleBuffered = true;
    }
}

/// <summary>
/// Only switches on double buffering for the panel.
/// </summary>
internal sealed class BufferedPage : Panel
{
    public BufferedPage()
    {
        DoubleBuffered = true;
    }
}

internal sealed class NotebookHeader : Panel
{
    public Rectangle StickerBounds
    {
        get { return stickerBounds; }
        set
        {
            // Assigning the same rectangle skips the repaint.
            if (stickerBounds == value) return;
            stickerBounds = value;
            Invalidate();
        }
    }
    private Rectangle stickerBounds;

    public NotebookHeader()
    {
        BackColor = Palette.RosePaper;
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    /// <summary>
    /// Drawing in OnPaintBackground puts the rounded panel, dots and stickers behind any child
    /// controls.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        e.Graphics.Clear(Palette.Canvas);
        Rectangle bounds = new Rectangle(0, 0, Width - 1, Height - 1);
        Palette.Shape(e.Graphics, bounds, 16, BackColor, Palette.Border);
        if (Palette.Theme == PlannerTheme.Garden)
        {
            using (SolidBrush highlight = new SolidBrush(Color.FromArgb(98, Color.FromArgb(197, 130, 150))))
            {
                // Dots on a 10-pixel grid across the right half only; at width 300, x runs from
                // 150 to 280 and y from 11 until 8 short of the bottom.
                for (int x = Width / 2; x < Width - 14; x += 10)
                    for (int y = 11; y < Height - 8; y += 10)
                        e.Graphics.FillEllipse(highlight, x, y, 2, 2);
            }
        }
        // A default Rectangle is empty, so no stickers are drawn until StickerBounds is set.
        if (!stickerBounds.IsEmpty)
        {
            NotebookStickers.Decorate(e.Graphics, stickerBounds);
        }
    }
}
