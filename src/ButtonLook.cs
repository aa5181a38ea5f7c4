/*
 * Defines the looks a RoundButton can take and paints them. Native hands drawing back to the
 * standard button. Every other look clears the control to its parent's colour and draws a filled,
 * outlined rounded rectangle with centred single-line text, all in one grey set when the button is
 * disabled.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VideoCapture
{
  /// <summary>
  /// Outline and Registered both draw dark accent text; any look other than Native, Accent or
  /// Registered falls into the Outline colours in OnPaint.
  /// </summary>
  internal enum ButtonLook
  {
    Native,
    Accent,
    Outline,
    Registered
  }

  /// <summary>
  /// A button drawn with rounded corners in its Look; Native leaves the system drawing.
  /// </summary>
  internal class RoundButton : Button
  {
    private ButtonLook look = ButtonLook.Native;

    public ButtonLook Look
    {
      get { return look; }
      // Invalidate makes a change of look show at once, which SetStopLook relies on when it flips
      // a button between Accent and Outline.
      set { look = value; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      if (look == ButtonLook.Native) { base.OnPaint(e); return; }
      Color back, line, fore;
      switch (look)
      {
        case ButtonLook.Accent: back = Color.FromArgb(0, 103, 192); line = back; fore = Color.White; break;
        case ButtonLook.Registered: back = Color.FromArgb(232, 241, 251); line = Color.FromArgb(170, 198, 230); fore = AppInfo.AccentDark; break;
        default: back = Color.White; line = Color.FromArgb(0, 103, 192); fore = AppInfo.AccentDark; break;
      }
      // A disabled button ignores its look and always uses this single grey set.
      if (!Enabled) { back = Color.FromArgb(235, 235, 235); line = Color.FromArgb(210, 210, 210); fore = Color.FromArgb(160, 160, 160); }

      Graphics g = e.Graphics;
      // Clearing to the parent's back colour first fills the corners that lie outside the rounded
      // path.
      g.Clear(Parent != null ? Parent.BackColor : SystemColors.Control);
      g.SmoothingMode = SmoothingMode.AntiAlias;
      // The corner radius is half the height, capped at 8: a 42-pixel button gets 8, and a
      // 12-pixel one gets 6, which makes the ends fully round.
      int r = Math.Min(Height / 2, 8);
      using (var path = new GraphicsPath())
      {
        // The rectangle is one pixel smaller than the control so the outline pen stays inside the
        // client area.
        var b = new Rectangle(0, 0, Width - 1, Height - 1);
        path.AddArc(b.X, b.Y, r * 2, r * 2, 180, 90);
        path.AddArc(b.Right - r * 2, b.Y, r * 2, r * 2, 270, 90);
        path.AddArc(b.Right - r * 2, b.Bottom - r * 2, r * 2, r * 2, 0, 90);
        path.AddArc(b.X, b.Bottom - r * 2, r * 2, r * 2, 90, 90);
        path.CloseFigure();
        using (var brush = new SolidBrush(back)) g.FillPath(brush, path);
        using (var pen = new Pen(line)) g.DrawPath(pen, path);
      }
      TextRenderer.DrawText(g, Text, Font, ClientRectangle, fore,
        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
  }
}
