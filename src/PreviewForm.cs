/*
 * Shows a video one frame at a time and saves chosen frames as images. A Player created in OnShown
 * decodes on its own thread and hands each picture to Deliver, which moves it to the UI thread
 * through BeginInvoke and there swaps it into current/currentTime and updates the labels and the
 * time bar. Every control (buttons, keys, bar, thumbnails) acts on the Player by seeking, stepping
 * or toggling play, and SaveScene writes whatever frame is on screen at that moment. The player is
 * stopped and the window bounds are written back to Settings when the form closes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VideoCapture
{
    // 미리 보기 + 원하는 장면 골라 저장
    internal class PreviewForm : Form
    {
        /// <summary>
        /// Shared with the rest of the program: the constructor reads the saved window bounds from
        /// it, OnFormClosing writes them back, and it is passed to Frames when saving.
        /// </summary>
        readonly Settings settings;
        readonly string video;
        /// <summary>
        /// Duration is in the same units as Player.SeekTo and currentTime (TimeSpan ticks), Seconds
        /// is the length in seconds, and Fps may be zero or less, in which case 30 is used.
        /// </summary>
        readonly VideoInfo info;

        PictureBox view;
        TimeBar bar;
        Label timeLabel, frameLabel, savedLabel, hint;
        Button btnFirst, btnPrev, btnNext, btnLast, btnFolder;
        RoundButton btnPlay, btnSave;
        FlowLayoutPanel savedStrip;
        readonly ToolTip tip = new ToolTip();

        /// <summary>
        /// Null until OnShown, so every handler that can fire earlier checks it first.
        /// </summary>
        Player player;

        /// <summary>
        /// The bitmap currently in view. The form owns it: Deliver disposes the previous one on
        /// each swap and OnFormClosed disposes the last one.
        /// </summary>
        Bitmap current;
        /// <summary>
        /// Timestamp of current in ticks, and the base for stepping, saving and the Shift+arrow
        /// jumps, rather than the player's own position.
        /// </summary>
        long currentTime;
        int savedCount;
        string lastSaved;
        /// <summary>
        /// Incremented on the player thread and decremented on the UI thread, so it is touched only
        /// through Interlocked.
        /// </summary>
        int inFlight;           // 화면에 보냈지만 아직 그리지 않은 그림 수(재생 중 밀린 그림을 버리도록)

        public PreviewForm(Settings s, string path, VideoInfo vi)
        {
            settings = s; video = path; info = vi;

            // Layout is suspended while the form is sized and filled so the table is laid out
            // once, at ResumeLayout/PerformLayout.
            SuspendLayout();
            Ui.AutoScale(this);
            Text = "미리 보기 - " + System.IO.Path.GetFileName(path);
            Icon = AppInfo.AppIcon;
            Font = Ui.Font;
            BackColor = Color.FromArgb(243, 243, 243);
            ClientSize = new Size(900, 720);
            MinimumSize = new Size(640, 520);
            StartPosition = FormStartPosition.CenterParent;
            KeyPreview = true;
            ShowInTaskbar = false;

            Build();
            ResumeLayout(false);
            PerformLayout();

            // 이전에 쓰던 크기·위치
            if (s.PrevW > 0 && s.PrevH > 0)
            {
                // The saved rectangle is restored only if it overlaps the working area of some
                // screen. Otherwise the form keeps CenterParent, so it never opens entirely
                // off-screen.
                var want = new Rectangle(s.PrevX, s.PrevY, s.PrevW, s.PrevH);
                if (Screen.AllScreens.Any(sc => sc.WorkingArea.IntersectsWith(want)))
                { StartPosition = FormStartPosition.Manual; Bounds = want; }
            }
            Shot.Attach(this, new Size(900, 720));
        }

        /// <summary>
        /// Builds a one-column table with five rows: picture, time bar, button row, shortcut hint
        /// and the saved-scene strip.
        /// </summary>
        void Build()
        {
            // 세로 다섯 줄: 그림, 바, 버튼, 단축키, 저장한 장면
            var main = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1,
                Padding = new Padding(12, 10, 12, 10),
            };
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(main);

            // 그림 영역 — 클릭하면 재생/멈춤
            view = new PictureBox
            {
                Dock = DockStyle.Fill, BackColor = Color.Black,
                SizeMode = PictureBoxSizeMode.Zoom,
                Margin = new Padding(0, 0, 0, 6),
            };
            // A click on the picture toggles playback, the same as Space and the play button.
            view.Click += (s, e) => TogglePlay();

            bar = new TimeBar
            {
                Dock = DockStyle.Fill,
                Height = 30, Margin = new Padding(0, 0, 0, 4),
            };
            // The bar reports a fraction of the length. For example, 0.5 on a 60 s video
            // (600,000,000 ticks) seeks to 300,000,000.
            bar.Scrub += delegate(double frac)
            {
                if (player != null)
                    player.SeekTo((long)(frac * info.Duration));
            };

            // 버튼 줄: 처음 · 이전 · 재생 · 다음 · 끝, 시간, 저장
            var controls = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 9, AutoSize = true,
                Margin = new Padding(0),
            };
            // Column 7 is left empty and takes all spare width, which pushes the save button in
            // column 8 to the right edge. The other columns size to their content.
            for (int i = 0; i < 9; i++)
                controls.ColumnStyles.Add(i == 7
                    ? new ColumnStyle(SizeType.Percent, 100)
                    : new ColumnStyle(SizeType.AutoSize));

            btnFirst = Btn("⏮", 44, "처음으로 (Home)");
            btnFirst.Click += delegate { if (player != null) player.SeekTo(0); };

            btnPrev = Btn("◀ 1", 58, "한 프레임 앞 (←)");
            btnPrev.Click += delegate { Step(-1); };

            btnPlay = new RoundButton { Text = "▶", Size = new Size(58, 30), Margin = new Padding(0, 0, 6, 0), Look = ButtonLook.Native };
            tip.SetToolTip(btnPlay, "재생 / 멈춤 (Space)");
            btnPlay.Click += delegate { TogglePlay(); };

            btnNext = Btn("1 ▶", 58, "한 프레임 뒤 (→)");
            btnNext.Click += delegate { Step(1); };

            // 맨 끝으로: 길이보다 한 틱 앞으로 찾아감
            btnLast = Btn("⏭", 44, "끝으로 (End)");
            // One tick before the end, clamped so a zero-length video seeks to 0 instead of -1.
            btnLast.Click += delegate { if (player != null) player.SeekTo(Math.Max(0L, info.Duration - 1)); };

            timeLabel = new Label
            {
                AutoSize = true, Font = new Font(Ui.Font.FontFamily, Ui.Font.Size * 1.25f, FontStyle.Bold),
                Anchor = AnchorStyles.Left, Margin = new Padding(10, 0, 4, 0),
                Text = "00:00:00.00",
            };

            frameLabel = new Label
            {
                AutoSize = true, ForeColor = AppInfo.Dim,
                Anchor = AnchorStyles.Left, Margin = new Padding(0, 2, 0, 0),
            };

            btnSave = Ui.AccentButton("이 장면 저장");
            btnSave.Size = new Size(170, 38);
            btnSave.Click += delegate { SaveScene(); };
            tip.SetToolTip(btnSave, "지금 보이는 장면을 그림으로 저장합니다 (S)");

            controls.Controls.Add(btnFirst, 0, 0);
            controls.Controls.Add(btnPrev, 1, 0);
            controls.Controls.Add(btnPlay, 2, 0);
            controls.Controls.Add(btnNext, 3, 0);
            controls.Controls.Add(btnLast, 4, 0);
            controls.Controls.Add(timeLabel, 5, 0);
            controls.Controls.Add(frameLabel, 6, 0);
            controls.Controls.Add(btnSave, 8, 0);

            hint = new Label
            {
                AutoSize = true, ForeColor = AppInfo.Dim, Margin = new Padding(0, 6, 0, 6),
                Text = "← → 한 프레임 · Shift + ← → 1초 · Space 재생/멈춤 · S 이 장면 저장   |   파란 줄 = 저장한 장면",
            };

            // 아래: 저장한 장면 수 · 작은 그림 줄 · 폴더 열기
            var bottom = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 3, AutoSize = true,
                Margin = new Padding(0, 4, 0, 0),
            };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            savedLabel = new Label
            {
                AutoSize = true, Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 0, 12, 0), Text = "저장한 장면 0장",
            };

            savedStrip = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, Height = 76, WrapContents = false,
                AutoScroll = true, Margin = new Padding(0),
            };

            btnFolder = Btn("폴더 열기", 96, "저장한 폴더를 엽니다");
            btnFolder.Anchor = AnchorStyles.Right;
            // Stays disabled until the first successful save.
            btnFolder.Enabled = false;
            btnFolder.Click += delegate
            {
                // If the last saved file still exists, Explorer opens with it selected. Otherwise
                // the output folder is opened. Errors from starting Explorer are ignored.
                if (lastSaved != null && System.IO.File.Exists(lastSaved))
                {
                    try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + lastSaved + "\""); }
                    catch { }
                }
                else Ui.OpenFolder(Frames.OutputDir(video, settings, false));
            };

            bottom.Controls.Add(savedLabel, 0, 0);
            bottom.Controls.Add(savedStrip, 1, 0);
            bottom.Controls.Add(btnFolder, 2, 0);

            // Draws a one-pixel grey separator along the top edge of the bottom panel.
            bottom.Paint += (s2, e2) =>
            {
                using (var p = new Pen(Color.FromArgb(221, 221, 221)))
                    e2.Graphics.DrawLine(p, 0, 0, bottom.Width, 0);
            };

            main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // 그림 (남는 곳 다)
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));   // 바
            main.RowStyles.Add(new RowStyle(SizeType.AutoSize));       // 버튼
            main.RowStyles.Add(new RowStyle(SizeType.AutoSize));       // 단축키
            // A fixed 90 px leaves room for the 76 px thumbnail strip plus the panel margin.
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));   // 저장한 장면

            main.Controls.Add(view, 0, 0);
            main.Controls.Add(bar, 0, 1);
            main.Controls.Add(controls, 0, 2);
            main.Controls.Add(hint, 0, 3);
            main.Controls.Add(bottom, 0, 4);
        }

        /// <summary>
        /// Makes a 30 px high button of the given width with a tooltip and right spacing for the
        /// button row.
        /// </summary>
        Button Btn(string text, int w, string tipText)
        {
            var b = new Button { Text = text, Size = new Size(w, 30), UseVisualStyleBackColor = true, Margin = new Padding(0, 0, 6, 0) };
            tip.SetToolTip(b, tipText);
            return b;
        }

        /// <summary>
        /// The player starts only once the form is shown, because Deliver drops frames until the
        /// window handle exists and BeginInvoke needs it.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            player = new Player(video, this);
            player.Start();

            // '구간' 모드에서는 시작점부터
            double start = 0;
            // In Part mode playback starts at RangeFrom if it parses and lies before the end. For
            // example, 90 s on a 60 s video leaves start at 0.
            if (settings.Range == RangeMode.Part)
            {
                double f = TimeText.Parse(settings.RangeFrom) ?? 0;
                if (f < info.Seconds) start = f;
            }
            // Seconds are converted to ticks, so 90 s becomes 900,000,000.
            player.SeekTo((long)(start * TimeSpan.TicksPerSecond));

            // 시험용: 환경 변수가 켜져 있으면 장면 몇 개를 저절로 저장
            if (Environment.GetEnvironmentVariable("IZ_TEST_PREVIEW_SAVE") == "1")
            {
                TestSaves();
            }
        }

        /// <summary>
        /// Seeks to four fractions of the length. Each time it waits up to 80 × 100 ms (8 s) for
        /// the shown frame to come within 1,000,000 ticks (0.1 s) of the target, then waits 400 ms
        /// more. Because it starts on the UI thread, each await resumes there, so reading current
        /// is race-free.
        /// </summary>
        async void TestSaves()
        {
            foreach (double frac in new[] { 0.12, 0.22, 0.61, 0.37 })
            {
                long want = (long)(info.Duration * frac);
                player.SeekTo(want);
                // 고른 곳이 '보이는 그림'이 될 때까지 기다림
                for (int i = 0; i < 80 && (current == null || Math.Abs(currentTime - want) > 1000000); i++)
                    await Task.Delay(100);
                await Task.Delay(400);
                // The form may have been closed during the waits.
                if (IsDisposed) return;
                if (frac != 0.37) SaveScene();   // 0.37은 옮기기만 함
            }
        }

        void TogglePlay()
        {
            if (player == null) return;
            player.SetPlaying(!player.Playing);
        }

        /// <summary>
        /// Pauses first, then steps dir frames (-1 or +1) from the frame actually on screen.
        /// </summary>
        void Step(int dir)
        {
            if (player == null) return;
            player.SetPlaying(false);
            player.StepFrom(currentTime, dir);
        }

        void SaveScene()
        {
            if (current == null) return;
            // Frame number = round(seconds × fps). For example, 25,000,000 ticks (2.5 s) at 29.97
            // fps gives 74.925, which rounds to 75.
            long frame = (long)Math.Round(currentTime / (double)TimeSpan.TicksPerSecond * (info.Fps > 0 ? info.Fps : 30));
            try
            {
                // The count, label and folder button change only after SaveOne returns. A failure
                // jumps to the message box and leaves them as they were.
                string path = Frames.SaveOne(video, current, frame, settings);
                lastSaved = path;
                savedCount++;
                savedLabel.Text = "저장한 장면 " + savedCount + "장";
                btnFolder.Enabled = true;

                // 바에 표시 + 표에 추가
                bar.Markers.Add(info.Duration > 0 ? currentTime / (double)info.Duration : 0);
                // The marker added just above is stored as a fraction of the length (0 when the
                // length is 0). Invalidate makes the bar repaint it.
                bar.Invalidate();
                // The thumbnail is drawn into a new bitmap, so disposing current later in Deliver
                // does not affect it.
                AddThumb(current, currentTime, path);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Imaging.ErrorText(ex), "Iz Video Capture",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Thumbnails are 66 px high and keep the source aspect ratio, but are at least 40 px wide.
        /// A 1920×1080 frame gives 66×1920/1080 = 117 px in integer math. Math.Max(1, …) guards
        /// against a zero height.
        /// </summary>
        void AddThumb(Bitmap src, long time, string path)
        {
            int th = 66;
            int tw = Math.Max(40, th * src.Width / Math.Max(1, src.Height));
            var bmp = new Bitmap(tw, th);
            using (var g = Graphics.FromImage(bmp))
            using (var font = new Font("맑은 고딕", 7.5f))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(src, 0, 0, tw, th);
                // 이 장면이 몇 초인지 오른쪽 아래 구석에
                string stamp = TimeText.Format(time / (double)TimeSpan.TicksPerSecond, false);
                var size = g.MeasureString(stamp, font);
                // A semi-transparent black box, sized from the measured text, keeps the white time
                // readable on bright frames.
                using (var bg = new SolidBrush(Color.FromArgb(130, 0, 0, 0)))
                    g.FillRectangle(bg, tw - size.Width - 3, th - size.Height - 1, size.Width + 2, size.Height);
                g.DrawString(stamp, font, Brushes.White, tw - size.Width - 2, th - size.Height - 1);
            }

            // The PictureBox holds the only reference to bmp. OnFormClosed disposes it.
            var pb = new PictureBox
            {
                Image = bmp, Size = new Size(tw, th), Margin = new Padding(0, 2, 6, 2),
                Cursor = Cursors.Hand,
            };
            tip.SetToolTip(pb, System.IO.Path.GetFileName(path) + " (누르면 그 장면으로)");
            // Captures this scene's time, so a click jumps back to exactly where it was saved.
            pb.Click += delegate { if (player != null) player.SeekTo(time); };
            savedStrip.Controls.Add(pb);
            // Scrolls the strip so the newest thumbnail is visible.
            savedStrip.ScrollControlIntoView(pb);
        }

        /// <summary>
        /// Handles keys before the focused control sees them, so the shortcuts work even when a
        /// button has focus. keyData must match exactly, so with Ctrl added the keys fall through
        /// to the base.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Left: Step(-1); return true;
                case Keys.Right: Step(1); return true;
                // Pauses and jumps back one second, never below 0: from 0.4 s it lands on 0.
                case Keys.Left | Keys.Shift:
                    if (player != null) { player.SetPlaying(false); player.SeekTo(Math.Max(0L, currentTime - TimeSpan.TicksPerSecond)); }
                    return true;
                case Keys.Right | Keys.Shift:
                    // Pauses and jumps one second forward, clamped between 0 and one tick before
                    // the end.
                    if (player != null) { player.SetPlaying(false); player.SeekTo(Math.Max(0L, Math.Min(info.Duration - 1, currentTime + TimeSpan.TicksPerSecond))); }
                    return true;
                case Keys.Space: TogglePlay(); return true;
                case Keys.S: SaveScene(); return true;
                case Keys.Home: if (player != null) player.SeekTo(0); return true;
                case Keys.End: if (player != null) player.SeekTo(Math.Max(0L, info.Duration - 1)); return true;
                case Keys.Escape: Close(); return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // 재생 쪽 스레드에서 그림이 옴
        internal void Deliver(Bitmap bmp, long time, bool playing)
        {
            // Runs on the player's thread. If the form is gone or has no handle yet, the bitmap is
            // disposed here, because nothing else will ever receive it.
            if (IsDisposed || !IsHandleCreated) { bmp?.Dispose(); return; }
            // 재생 중에는 밀린 그림이 있으면 이번 그림은 버림
            if (playing && Interlocked.CompareExchange(ref inFlight, 0, 0) > 1)
            {
                bmp?.Dispose();
                return;
            }
            // Counted before posting. The callback undoes it first, and if BeginInvoke throws, the
            // catch undoes it and disposes the bitmap.
            Interlocked.Increment(ref inFlight);
            try
            {
                BeginInvoke(new Action(() =>
                {
                    Interlocked.Decrement(ref inFlight);
                    // The form can be disposed between posting and running. The bitmap is then
                    // disposed here.
                    if (IsDisposed) { bmp?.Dispose(); return; }
                    if (bmp == null) return;
                    // The PictureBox is pointed at the new image before the old one is disposed,
                    // so it never paints a disposed bitmap.
                    var old = current;
                    current = bmp;
                    currentTime = time;
                    view.Image = bmp;
                    old?.Dispose();

                    timeLabel.Text = TimeText.Format(time / (double)TimeSpan.TicksPerSecond, subsecond: true);
                    // Same frame formula as SaveScene, so the displayed number matches the number
                    // saved.
                    long frame = (long)Math.Round(time / (double)TimeSpan.TicksPerSecond * (info.Fps > 0 ? info.Fps : 30));
                    frameLabel.Text = "/ " + TimeText.Format(info.Seconds, false) + " · 프레임 " + frame.ToString("N0");
                    // Clamped to at most 1, and 0 when the length is 0.
                    bar.Value = info.Duration > 0 ? Math.Min(1, time / (double)info.Duration) : 0;
                }));
            }
            catch { Interlocked.Decrement(ref inFlight); bmp?.Dispose(); }
        }

        /// <summary>
        /// Called from the player side and marshalled to the UI thread. The button shows the pause
        /// glyph while playing.
        /// </summary>
        internal void PlayStateChanged(bool playing)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(new Action(() => { if (!IsDisposed) btnPlay.Text = playing ? "⏸" : "▶"; })); }
            catch { }
        }

        /// <summary>
        /// Shows the player's error text in frameLabel in the error colour. The next delivered
        /// frame replaces the text.
        /// </summary>
        internal void Failed(string message)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(new Action(() => { if (!IsDisposed) { frameLabel.Text = message; frameLabel.ForeColor = AppInfo.Bad; } })); }
            catch { }
        }

        /// <summary>
        /// The player is stopped before closing continues. RestoreBounds is used when maximized or
        /// minimized, so the normal window size is what gets saved.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (player != null) player.Stop();
            var b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            settings.PrevX = b.X; settings.PrevY = b.Y; settings.PrevW = b.Width; settings.PrevH = b.Height;
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // The image is detached from the view before current is disposed. Thumbnail bitmaps
            // are owned by their PictureBoxes and disposed here.
            view.Image = null; current?.Dispose();
            foreach (Control c in savedStrip.Controls)
                if (c is PictureBox pb) pb.Image?.Dispose();
        }
    }
}
