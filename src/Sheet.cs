using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;

namespace VideoCapture
{
  // 썸네일 시트: 여러 장면을 한 장의 그림에
  internal static class Sheet
  {
    public static string OutputDir(string video, Settings s)
    {
      return s.SheetSave == SaveMode.Fixed ? s.SheetDir : Path.GetDirectoryName(video);
    }

    public static int CellCount(double seconds, Settings s) { return Times(seconds, s).Length; }

    /// <summary>
    /// Cell times in seconds within the trimmed length (trims longer than the video are ignored).
    /// Count mode cuts it into Cols × Rows equal parts and takes each middle; interval mode takes
    /// every multiple of the interval (01:00, 02:00 …), or the middle when none fits.
    /// </summary>
    internal static double[] Times(double seconds, Settings s)
    {
      double a = s.TrimStart, b = seconds - s.TrimEnd;
      if (b <= a) { a = 0; b = seconds; }
      if (s.SheetBy == SheetBy.Count)
      {
        int n = Math.Max(1, s.Cols * s.Rows);
        var t = new double[n];
        for (int i = 0; i < n; i++) t[i] = a + (b - a) * (i + 0.5) / n;
        return t;
      }
      double step = Math.Max(1, s.IntervalValue) * (s.IntervalUnit == TimeUnit.Min ? 60 : 1);
      long first = (long)Math.Ceiling(a / step - 1e-9), last = (long)Math.Ceiling(b / step - 1e-9) - 1;
      if (first < 1) first = 1;
      if (last < first) return new[] { (a + b) / 2 };
      var r = new double[last - first + 1];
      for (long k = first; k <= last; k++) r[k - first] = k * step;
      return r;
    }

    // 시트 그림 (width 폭). progress(i, n): i 번째 칸을 만드는 중
    public static Bitmap Render(string path, Settings s, int width, Action<int, int> progress, CancellationToken ct)
    {
      using (VideoReader v = VideoReader.Open(path))
      {
        double[] times = Times(v.Duration / 1e7, s);
        int cols = Math.Max(1, Math.Min(times.Length, s.SheetBy == SheetBy.Count ? s.Cols : s.IntervalCols));
        int rows = (times.Length + cols - 1) / cols;
        int gap = Math.Max(2, width / 200);
        int cw = Math.Max(8, (width - gap * (cols + 1)) / cols);
        int ch = Math.Max(6, (int)Math.Round(cw * (double)v.Height / Math.Max(1, v.Width)));
        float fontPx = Math.Max(9f, Math.Min(cw / 14f, 28f));
        int top = 0;
        string info = null;
        if (s.ShowInfo)
        {
          long bytes = new FileInfo(path).Length;
          info = Path.GetFileName(path) + " · " + TimeText.Format(v.Duration / 1e7, false) + " · " + v.Width + "×" + v.Height + " · " + Ui.SizeText(bytes);
          top = (int)(Math.Max(12f, width / 60f) * 2.2f);
        }
        var sheet = new Bitmap(width, top + gap + rows * (ch + gap));
        try
        {
          using (Graphics g = Graphics.FromImage(sheet))
          using (var font = new Font("맑은 고딕", fontPx, GraphicsUnit.Pixel))
          using (var back = new SolidBrush(Color.FromArgb(150, 0, 0, 0)))
          {
            g.Clear(Color.White);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            if (info != null)
              using (var big = new Font("맑은 고딕", Math.Max(12f, width / 60f), FontStyle.Bold, GraphicsUnit.Pixel))
                g.DrawString(info, big, Brushes.Black, gap, (top - big.GetHeight(g)) / 2 + gap / 2f);
            for (int i = 0; i < times.Length; i++)
            {
              ct.ThrowIfCancellationRequested();
              progress?.Invoke(i, times.Length);
              int x = gap + (i % cols) * (cw + gap), y = top + gap + (i / cols) * (ch + gap);
              long ft;
              using (Bitmap frame = v.GrabAt((long)(times[i] * 1e7), true, ct, out ft))
                if (frame != null) g.DrawImage(frame, new Rectangle(x, y, cw, ch));
              if (!s.ShowTime) continue;
              string stamp = TimeText.Format(ft / 1e7, false);
              SizeF size = g.MeasureString(stamp, font);
              g.FillRectangle(back, x + cw - size.Width - 4, y + ch - size.Height - 2, size.Width + 2, size.Height);
              g.DrawString(stamp, font, Brushes.White, x + cw - size.Width - 3, y + ch - size.Height - 2);
            }
            progress?.Invoke(times.Length, times.Length);
          }
          return sheet;
        }
        catch { sheet.Dispose(); throw; }
      }
    }

    // 시트를 만들어 저장하고 그 파일 경로를 돌려준다 — 같은 이름이 있으면 "이름_sheet (2).jpg"
    public static string Make(string video, Settings s, Action<int, int> progress, CancellationToken ct)
    {
      using (Bitmap bmp = Render(video, s, s.SheetWidth, progress, ct))
      {
        string dir = OutputDir(video, s);
        Directory.CreateDirectory(dir);
        string dst = FreeName(dir, Path.GetFileNameWithoutExtension(video) + "_sheet", Imaging.Ext(s.SheetFormat));
        Imaging.Save(bmp, dst, s.SheetFormat, s.SheetQuality);
        return dst;
      }
    }

    internal static string FreeName(string dir, string core, string ext)
    {
      string p = Path.Combine(dir, core + ext);
      for (int n = 2; File.Exists(p); n++) p = Path.Combine(dir, core + " (" + n + ")" + ext);
      return p;
    }
  }
}
