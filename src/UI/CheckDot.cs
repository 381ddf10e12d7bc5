/*
 * Draws a round toggle that paints with its Palette colors. A click flips Checked, which repaints
 * and raises CheckedChanged. Painting sizes the circle from the control's shorter side, then draws
 * either a filled accent circle with a tick or an outlined ring that turns to the accent color
 * while the pointer hovers.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace WindowPin.UI;

/// <summary>Round checkbox: an empty ring when unchecked, a filled accent circle with a tick when done.</summary>
public sealed class CheckDot : Control
{
    private bool _hover;
    private bool _checked;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Checked
    {
        get => _checked;
        // Assigning the current value neither repaints nor raises CheckedChanged.
        set { if (_checked != value) { _checked = value; Invalidate(); CheckedChanged?.Invoke(this, EventArgs.Empty); } }
    }
    public event EventHandler CheckedChanged;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public NoteColor Palette { get; set; } = Theme.Get(0);

    public CheckDot()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
               | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        // Not selectable and no tab stop, so the dot stays out of keyboard focus.
        SetStyle(ControlStyles.Selectable, false);
        BackColor = Color.Transparent;
        TabStop = false;
        Cursor = Cursors.Hand;
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnClick(EventArgs e) { Checked = !Checked; base.OnClick(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        using (var bg = new SolidBrush(Palette.Body)) g.FillRectangle(bg, ClientRectangle);

        // Leaves a 5px margin unless that makes the circle smaller than 8. For example, 26x26
        // gives d=21, while 10x10 gives 5 and so falls back to the full 10.
        int d = Math.Min(Width, Height) - 5;
        if (d < 8) d = Math.Min(Width, Height);
        var box = new Rectangle((Width - d) / 2, (Height - d) / 2, d, d);

        if (_checked)
        {
            using (var acc = new SolidBrush(Palette.Accent)) g.FillEllipse(acc, box);
            // The tick uses the body color on dark palettes and white otherwise, at least 1.6 wide
            // (d=21 gives 3).
            using var tick = new Pen(Palette.Dark ? Palette.Body : Color.White, Math.Max(1.6f, d / 7f))
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round,
            };
            // The points are fractions of d from the box corner: a short stroke down to b, then a
            // longer one up to c.
            var a = new PointF(box.Left + d * 0.26f, box.Top + d * 0.52f);
            var b = new PointF(box.Left + d * 0.43f, box.Top + d * 0.70f);
            var c = new PointF(box.Left + d * 0.75f, box.Top + d * 0.32f);
            g.DrawLines(tick, new[] { a, b, c });
        }
        else
        {
            // The ring is at least 1.4 wide, or d/9 for larger circles.
            using var ring = new Pen(_hover ? Palette.Accent : Palette.Border, Math.Max(1.4f, d / 9f));
            g.DrawEllipse(ring, box);
        }
    }
}
