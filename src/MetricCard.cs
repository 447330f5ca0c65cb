/*
 * A dashboard card that paints its own rounded white panel showing a small title, a large value, a
 * single-line note and, optionally, a usage bar. Painting reads the public fields, and assigning
 * them runs no code, so a new value shows only after the control repaints.
 */
using System;
using System.Drawing;
using System.Management;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace OblaZa;

public sealed class MetricCard : Control
{
    public string Title = "";
    public string Value = "—";
    public string Note = "";
    /// <summary>
    /// Any negative value hides the bar; values above 0.9 use the warning fill, and values above 1
    /// draw a full bar.
    /// </summary>
    public double UsedRatio = -1;
    public Color ValueColor = Theme.Ink;

    public MetricCard()
    {
        DoubleBuffered = true;
        Dock = DockStyle.Fill;
        BackColor = Color.White;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Fixed layout coordinates are in 96-DPI units, so at 144 DPI the scale is 1.5 and a
        // 300-pixel-wide card is laid out as 200 units.
        float scale = e.Graphics.DpiX / 96f;
        e.Graphics.ScaleTransform(scale, scale);
        var layoutWidth = Width / scale;
        var layoutHeight = Height / scale;
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        e.Graphics.Clear(Theme.Background);
        // The half-unit offset and the minus one keep the border stroke inside the control's
        // bounds.
        using (var path = Theme.Round(new System.Drawing.RectangleF(0.5f, 0.5f, layoutWidth - 1, layoutHeight - 1), 10)) {
        using (var border = new Pen(Theme.Line))
        {
            e.Graphics.FillPath(Brushes.White, path);
            e.Graphics.DrawPath(border, path);
        }
        }
        using (var labelFont = Theme.PaintFont(9, FontStyle.Regular))
        using (var muted = new SolidBrush(Theme.Muted))
            e.Graphics.DrawString(Title, labelFont, muted, 18, 12);
        using (var valueFont = Theme.PaintFont(23, FontStyle.Bold))
        using (var valueBrush = new SolidBrush(ValueColor))
            e.Graphics.DrawString(Value, valueFont, valueBrush, 15, 31);
        using (var noteFont = Theme.PaintFont(8, FontStyle.Regular))
        using (var noteBrush = new SolidBrush(Theme.Muted))
        using (var noteFormat = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
            e.Graphics.DrawString(Note, noteFont, noteBrush, new System.Drawing.RectangleF(19, 78, layoutWidth - 32, 20), noteFormat);
        if (UsedRatio >= 0)
        {
            using var track = new SolidBrush(Theme.Line);
            e.Graphics.FillRectangle(track, 19, layoutHeight - 8, layoutWidth - 38, 3);
            using var fill = new SolidBrush(UsedRatio > 0.9 ? Color.FromArgb(213, 140, 61) : Theme.Green);
            // For a layout width of 238 the track is 200 units long, so a ratio of 0.5 fills 100
            // units.
            e.Graphics.FillRectangle(fill, 19, layoutHeight - 8, (layoutWidth - 38) * (float)Math.Min(1, UsedRatio), 3);
        }
    }
}
