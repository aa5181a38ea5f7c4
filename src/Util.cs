/*
 * Shared helpers for the interface and small services: scale-aware fonts and button factories,
 * launching folders and web pages, byte-size and time-text formatting, a background check of a
 * remote JSON file for a newer version, and a screenshot mode driven by IZ_SHOT. Ui reads its
 * factor from Shot.ReadScale when Ui is first used, and Shot.Attach sizes forms with that same
 * Ui.Scale, so the whole run uses one factor. UpdateCheck does its network work on the thread pool
 * and yields null whenever nothing newer was found or the check failed.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VideoCapture
{
  internal static class Ui
  {
    // 시험 125~200%: 창이 같은 간격으로 커진다
    public static readonly float Scale = Shot.ReadScale();
    /// <summary>
    /// These fonts are built once per run. With screenshot mode off, Scale is 1 and the sizes are
    /// 9, 11 and 8.25 points; at 1.5 the body font becomes 13.5 points.
    /// </summary>
    public static readonly Font Font = new Font("맑은 고딕", 9f * Scale);
    public static readonly Font Bold = new Font("맑은 고딕", 9f * Scale, FontStyle.Bold);
    public static readonly Font BigBold = new Font("맑은 고딕", 11f * Scale, FontStyle.Bold);
    public static readonly Font Small = new Font("맑은 고딕", 8.25f * Scale);

    public static void AutoScale(Form f)
    {
      f.AutoScaleDimensions = new SizeF(96f, 96f);
      // In screenshot mode WinForms does not rescale, so Shot.Attach alone decides the window
      // size; otherwise forms scale from a 96-DPI design.
      f.AutoScaleMode = Shot.On ? AutoScaleMode.None : AutoScaleMode.Dpi;
    }

    /// <summary>
    /// The result is screen DPI over 96 times Scale, so 144 DPI with Scale 1 gives 1.5.
    /// </summary>
    public static float K(Control c)
    {
      // Control.DeviceDpi is missing from Mono; the screen's DPI is read through GDI+ instead.
      using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) return g.DpiX / 96f * Scale;
    }

    public static PictureBox LogoBox(ToolTip tip, int height)
    {
      Image img = AppInfo.Logo;
      // The width follows the logo's aspect ratio at the requested height using integer
      // arithmetic, so a 400×100 logo at height 32 becomes 128×32.
      var p = new PictureBox
      {
        Image = img,
        SizeMode = PictureBoxSizeMode.Zoom,
        Size = new Size(height * img.Width / img.Height, height),
        Cursor = Cursors.Hand,
        Margin = new Padding(0, 0, 12, 0),
        Anchor = AnchorStyles.Left
      };
      tip.SetToolTip(p, "홈페이지 연결");
      p.Click += delegate { OpenUrl("https://talleto.pages.dev"); };
      return p;
    }

    public static RoundButton AccentButton(string text)
    {
      var b = new RoundButton();
      b.Text = text;
      b.Font = BigBold;
      b.Size = new Size(150, 42);
      b.Anchor = AnchorStyles.Right;
      b.Look = ButtonLook.Accent;
      return b;
    }

    public static RoundButton OutlineButton(string text, int w)
    {
      var b = new RoundButton();
      b.Text = text;
      b.Size = new Size(w, 28);
      b.Margin = new Padding(0, 0, 6, 0);
      b.Look = ButtonLook.Outline;
      return b;
    }

    public static void SetStopLook(RoundButton b, bool stop, string idleText)
    {
      // While stop is true the button shows the stop label in the Outline look; otherwise it shows
      // idleText in the Accent look.
      b.Text = stop ? "멈춤" : idleText;
      b.Look = stop ? ButtonLook.Outline : ButtonLook.Accent;
    }

    public static void OpenFolder(string dir)
    {
      try
      {
        // Quotes are removed from the path before it is wrapped in quotes, so it reaches explorer
        // as one argument. Null becomes an empty string, and any launch failure is ignored.
        System.Diagnostics.Process.Start("explorer.exe", "\"" + (dir ?? "").Replace("\"", "") + "\"");
      }
      catch { }
    }

    public static string SizeText(long n)
    {
      // Negative counts show a dash. Below 1024 the count is shown as bytes, below 1048576 as
      // truncated whole KB, then as MB with one decimal and GB with two. So 1536 gives "1KB" and
      // 1572864 gives "1.5MB", with the current culture's decimal separator.
      if (n < 0) return "-";
      if (n < 1024) return n + "B";
      if (n < 1048576) return (n / 1024) + "KB";
      if (n < 1073741824) return string.Format("{0:0.#}MB", n / 1048576.0);
      return string.Format("{0:0.##}GB", n / 1073741824.0);
    }

    public static void OpenUrl(string url)
    {
      try
      {
        // Shell execution opens the address with its registered default handler; any failure is
        // ignored.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
        {
          UseShellExecute = true
        });
      }
      catch { }
    }

    // 결과 파일이 있는 폴더를 연다 (최대 10개)
    public static void OpenFolders(System.Collections.Generic.IEnumerable<string> dirs)
    {
      int n = 0;
      foreach (string d in dirs)
      {
        // The counter is incremented before the test, so reaching the eleventh item returns; at
        // most ten folders open and later items are never enumerated.
        if (++n > 10) return;
        try
        {
          System.Diagnostics.Process.Start("explorer.exe", "\"" + (d ?? "").Replace("\"", "") + "\"");
        }
        catch { }
      }
    }

    public static void ShowNewVersion(IWin32Window owner, string version)
    {
      float k = 1f;
      var inv = CultureInfo.InvariantCulture;
      // The test factor is parsed from BRABENEX with invariant culture. A failed parse leaves k at
      // 0, which the range check below turns back into 1.
      float.TryParse(Environment.GetEnvironmentVariable("BRABENEX") ?? "1", NumberStyles.Float, inv, out k);
      if (k < 1f || k > 3f) k = 1f; // 시험: 실제 창 배율 (1, 1.25, 1.5, 1.75, 2)
      // S and P multiply design pixel values by k and truncate, so at k 1.25, S(90, 30) gives
      // 112×37.
      Size S(int w, int h) { return new Size((int)(w * k), (int)(h * k)); }
      Padding P(int l, int t, int r, int b) { return new Padding((int)(l * k), (int)(t * k), (int)(r * k), (int)(b * k)); }
      // At k equal to 1 the shared font is reused; any other factor makes a new font k times
      // larger.
      Font dlgFont = k == 1f ? Font : new Font(Font.FontFamily, Font.Size * k);
      using (var f = new Form
             {
               Text = "RalviLor" + (k != 1f ? string.Format(" (시험 {0:0}%)", k * 100f) : ""),
               Font = dlgFont,
               FormBorderStyle = FormBorderStyle.FixedDialog,
               StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
               MinimizeBox = false,
               MaximizeBox = false,
               ShowInTaskbar = owner == null,
               AutoScaleDimensions = new SizeF(96f, 96f),
               AutoScaleMode = AutoScaleMode.Dpi,
               AutoSize = true,
               AutoSizeMode = AutoSizeMode.GrowAndShrink,
               Icon = AppInfo.AppIcon // 대화상자도 앱 아이콘을 쓴다
             })
      {
        var t = new TableLayoutPanel
        {
          AutoSize = true,
          AutoSizeMode = AutoSizeMode.GrowAndShrink,
          ColumnCount = 1,
          Padding = P(18, 16, 18, 12)
        };
        var l = new Label
        {
          Text = "새 버전 V" + version + "이 있습니다.\n"
               + "홈페이지에서 내려받을 수 있습니다. (지금 버전 " + AppInfo.VersionText + ")",
          AutoSize = true,
          MaximumSize = S(460, 0),
          Margin = P(0, 0, 0, 14)
        };
        // With right-to-left flow the first button added, later, sits at the far right, and open
        // sits to its left.
        var row = new FlowLayoutPanel
        {
          AutoSize = true,
          FlowDirection = FlowDirection.RightToLeft,
          Dock = DockStyle.Fill,
          Margin = new Padding(0)
        };
        var later = new Button { Text = "나중에", AutoSize = true, MinimumSize = S(90, 30), DialogResult = DialogResult.Cancel, Margin = P(6, 0, 0, 0) };
        var open = new Button { Text = "홈페이지 열기", AutoSize = true, MinimumSize = S(110, 30), DialogResult = DialogResult.OK, Margin = P(6, 0, 0, 0) };
        row.Controls.Add(later);
        row.Controls.Add(open);
        t.Controls.Add(l, 0, 0);
        t.Controls.Add(row, 0, 1);
        f.Controls.Add(t);
        // Enter maps to open, which returns OK, and Esc maps to later, which returns Cancel; only
        // OK leads to the page being opened.
        f.AcceptButton = open;
        f.CancelButton = later;
        if (f.ShowDialog(owner) == DialogResult.OK)
          OpenUrl("https://talleto.pages.dev/apps/videocapture/");
      }
    }
  }

  // 새 버전 확인 — update.json 을 읽는다 (인터넷 없으면 조용히 넘어간다)
  internal static class UpdateCheck
  {
    // 메뉴에서 누른 경우 — 응답을 기다린다
    public static Task<string> NewerVersionAsync()
    {
      // The ok flag is discarded because a manual check writes no stamp; the task's result is the
      // newer version or null.
      return Task.Run(delegate { bool ok; return Check(out ok); });
    }

    // 시작할 때 — 하루에 한 번만 확인한다
    public static Task<string> DailyAsync()
    {
      return Task.Run(delegate
      {
        // With TELLADOR set, the daily limit is skipped and no stamp is written, so every start
        // checks.
        bool fixedUrl = Environment.GetEnvironmentVariable("TELLADOR") != null;
        // The stamp file holds the local date of the last successful check. A matching date
        // returns null without any network access, and an error while reading the stamp falls
        // through to a fresh check.
        string today = DateTime.Now.ToString("yyyy-MM-dd");
        string stamp = Path.Combine(AppInfo.DataDir, "update_check.txt");
        try
        {
          if (!fixedUrl && File.Exists(stamp) && File.ReadAllText(stamp).Trim() == today)
            return null;
        }
        catch { }
        bool ok;
        string v = Check(out ok);
        // The stamp is written only when a version number was actually read, so a start with no
        // connection tries again on the next start the same day.
        if (ok && !fixedUrl)
          try
          {
            File.WriteAllText(stamp, today);
          }
          catch { }
        return v;
      });
    }

    // 서버에 있는 버전 — 더 새 버전이 있으면 버전 번호를, 없으면(또는 확인을 못 했으면) null
    private static string Check(out bool ok)
    {
      ok = false;
      try
      {
        // TLS 1.2 is added with OR to the process-wide protocol set, so protocols already enabled
        // stay on.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        // 캐시된 옛 응답을 받지 않도록 항상 새로 받는다
        string url = AppInfo.UpdateUrl;
        // Only addresses starting with http get a tick-based query string to defeat caches; any
        // other address is requested unchanged.
        if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
          url += "?t=" + DateTime.UtcNow.Ticks;
        var req = WebRequest.Create(url);
        // Both the connect and the read timeouts are 4 seconds, so a slow server ends as a failed
        // check instead of a hang.
        req.Timeout = 4000;
        var web = req as HttpWebRequest;
        if (web != null)
        {
          web.ReadWriteTimeout = 4000;
          web.UserAgent = "RalviLor/1.0.0.0";
        }
        using (WebResponse resp = req.GetResponse())
        using (var sr = new StreamReader(resp.GetResponseStream()))
        {
          string json = sr.ReadToEnd();
          // A regular expression pulls out the first quoted "version" value made only of digits
          // and dots; no JSON parser is used.
          Match m = Regex.Match(json, "\"version\"\\s*:\\s*\"([0-9.]+)\"");
          if (!m.Success) return null; // 버전을 읽지 못했으면 '확인 실패'
          ok = true;
          return new Version(m.Groups[1].Value) > new Version("1.0.0.0")
               ? m.Groups[1].Value : null;
        }
      }
      catch { return null; } // 인터넷이 없거나 느려도 프로그램은 그대로 쓴다
    }
  }

  // 화면 찍기 모드 — IZ_SHOT 에 배율(1 ~ 2)을 주면 창을 정한 크기 × 배율로 왼쪽 위에 연다
  internal static class Shot
  {
    public static readonly bool On = Environment.GetEnvironmentVariable("IZ_SHOT") != null;

    public static float ReadScale()
    {
      float k;
      // Anything unreadable or outside 1..2 gives 1.
      if (!On || !float.TryParse(Environment.GetEnvironmentVariable("IZ_SHOT"), NumberStyles.Float, CultureInfo.InvariantCulture, out k)) return 1f;
      return k >= 1f && k <= 2f ? k : 1f;
    }

    public static void Attach(Form f, Size design)
    {
      if (!On) return;
      f.StartPosition = FormStartPosition.Manual;
      f.Location = Point.Empty;
      // The client size is the design size times Ui.Scale, truncated, so 800×600 at 1.25 becomes
      // 1000×750 at the screen's top-left.
      f.ClientSize = new Size((int)(design.Width * Ui.Scale), (int)(design.Height * Ui.Scale));
    }
  }

  // 시간 글자 ↔ 초: "1:00", "00:01:00", "75", "0:01:02.5"
  internal static class TimeText
  {
    public static double? Parse(string text)
    {
      // Null becomes empty, and text that is empty or starts with a colon fails at once, as does
      // text with more than three parts.
      string[] parts = (text ?? "").Trim().Split(':');
      if (parts.Length > 3 || parts[0].Length == 0) return null;
      double sec = 0;
      for (int i = 0; i < parts.Length; i++)
      {
        double v;
        // Only digits and a decimal point are accepted, so signs, spaces inside numbers and empty
        // middle parts such as "1::2" all fail.
        if (!double.TryParse(parts[i].Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out v)) return null;
        // Minutes and seconds after a larger unit stay under 60.
        if (i > 0 && v >= 60) return null;
        // Each part multiplies the running total by 60 before adding: "0:01:02.5" becomes 62.5. A
        // lone part has no upper limit, so "75" is 75 seconds.
        sec = sec * 60 + v;
      }
      return sec;
    }

    // 00:12:00, 소수까지면 00:00:00.00 (모자란 자리는 버린다)
    public static string Format(double sec, bool subsecond)
    {
      // The time is floored to hundredths, with a tiny epsilon so binary rounding does not lose a
      // hundredth, and negatives clamp to 0. For 3725.678, cs is 372567, giving "01:02:05" and,
      // with subsecond, ".67"; hours do not wrap.
      long cs = (long)Math.Floor(Math.Max(0, sec) * 100 + 1e-6);
      long s = cs / 100;
      string t = string.Format("{0:00}:{1:00}:{2:00}", s / 3600, s / 60 % 60, s % 60);
      return subsecond ? t + "." + (cs % 100).ToString("00") : t;
    }
  }
}
