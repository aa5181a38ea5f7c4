using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace VideoCapture
{
  // 미리 보기의 시간 막대: 지금 자리, 저장한 장면(파란 줄), 누르거나 끌면 Scrub
  internal class TimeBar : Control
  {
    private double value;
    public readonly List<double> Markers = new List<double>();
    public event Action<double> Scrub;

    public TimeBar()
    {
      DoubleBuffered = true;
      Cursor = Cursors.Hand;
    }

    // 0..1
    public double Value
    {
      get { return value; }
      set { this.value = Math.Max(0, Math.Min(1, value)); Invalidate(); }
    }

    private Rectangle Track { get { return new Rectangle(8, Height / 2 - 3, Math.Max(1, Width - 16), 6); } }

    protected override void OnPaint(PaintEventArgs e)
    {
      Graphics g = e.Graphics;
      g.Clear(Parent != null ? Parent.BackColor : BackColor);
      Rectangle t = Track;
      int x = t.X + (int)(value * t.Width);
      using (var b = new SolidBrush(Color.FromArgb(210, 210, 210))) g.FillRectangle(b, t);
      using (var b = new SolidBrush(Color.FromArgb(0, 103, 192))) g.FillRectangle(b, t.X, t.Y, x - t.X, t.Height);
      using (var p = new Pen(Color.FromArgb(30, 110, 230), 2))
        foreach (double m in Markers)
        {
          int mx = t.X + (int)(m * t.Width);
          g.DrawLine(p, mx, 2, mx, Height - 3);
        }
      using (var b = new SolidBrush(AppInfo.Navy)) g.FillEllipse(b, x - 7, Height / 2 - 7, 14, 14);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
      base.OnMouseDown(e);
      if (e.Button == MouseButtons.Left) Raise(e.X);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
      base.OnMouseMove(e);
      if (e.Button == MouseButtons.Left) Raise(e.X);
    }

    private void Raise(int px)
    {
      Rectangle t = Track;
      Value = (px - t.X) / (double)t.Width;
      Scrub?.Invoke(value);
    }
  }
}
