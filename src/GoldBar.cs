/*
 * A double-buffered bar control that fills a left-hand share of its width, given as a whole
 * percent, with a vertical gradient from light gold to Fill over Back.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal class GoldBar : Control
{
    private int value;
    public int Value { get { return value; } set { this.value = Math.Max(0, Math.Min(100, value)); Invalidate(); } }
    public Color Fill, Back;

    public GoldBar()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Back);
        // Uses integer math, e.g. width 500 at 37 fills 185 pixels; at 0, only the background is
        // drawn.
        int w = Width * value / 100;
        if (w > 0)
        {
            using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(1, w), Height),
                Color.FromArgb(240, 200, 110), Fill, LinearGradientMode.Vertical))
                e.Graphics.FillRectangle(b, 0, 0, w, Height);
        }
    }
}
