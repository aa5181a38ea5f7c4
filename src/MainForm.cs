/*
 * Main window of a video tool. It keeps a list of video files and reads each file's details in the
 * background, at most two at a time. It then either renders a thumbnail sheet per video or saves
 * individual frames, depending on the selected tab. Option controls are copied into the shared
 * Settings object by UiToSettings, and Snapshot clones that object for estimates, the small
 * preview and batch runs. The constructor must call Build before LoadSettingsToUi and AddFiles,
 * because both write into controls that Build creates. While a batch runs, the `running` flag
 * makes most handlers return early and disables the option panels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VideoCapture
{
    /// <summary>
    /// A single window holds the file list, two option tabs, a bottom bar with the start/stop
    /// button, and the timers that debounce the preview and coalesce refreshes after file details
    /// arrive.
    /// </summary>
    internal class MainForm : Form
    {
        /// <summary>
        /// Shared with the caller. LoadSettingsToUi reads it into the controls, UiToSettings writes
        /// the controls back into it, and it is saved before a preview, before a run and on close.
        /// </summary>
        private readonly Settings settings;

        private ListView list;
        private Label dropHint, startState;
        private Label example, sumLabel, estBig, estSmall, estRef;
        private Label miniTitle, miniInfo, rangeLen, cellsHint, frameNameHint;
        private ProgressBar progBar;
        private Button btnAdd, btnClear, btnHelp, btnStartUn, btnSheetBrowse, btnFrameBrowse;
        private RoundButton btnReport, btnStart, btnGo, btnPreview;
        private TabControl tabs;
        private TableLayoutPanel root, sheetInner, frameInner;
        /// <summary>
        /// Re-entry guard for FitTabs. Replacing the tab row style relays out root, which can raise
        /// SizeChanged and call FitTabs again.
        /// </summary>
        private bool fittingTabs;

        // 썸네일 시트 타브
        private PictureBox mini;
        private RadioButton rbCount, rbInterval;
        private RadioButton rbSheetJpg, rbSheetPng, rbSheetSame, rbSheetFixed;
        private NumericUpDown numCols, numRows, numInterval, numIntervalCols, numTrimStart, numTrimEnd, numSheetQ;
        private ComboBox cmbUnit, cmbWidth;
        private CheckBox chkTime, chkInfo;
        private TextBox txtSheetDir;
        // 프레임 저장 타브
        private RadioButton rbAll, rbPart, rbStepAll, rbEveryN, rbPerSec;
        private RadioButton rbFrameJpg, rbFramePng, rbFrameSame, rbFrameFixed;
        private TextBox txtFrom, txtTo, txtFrameDir;
        private NumericUpDown numEveryN, numPerSec, numFrameQ;
        private CheckBox chkOpen;

        private ToolStripStatusLabel status;
        /// <summary>
        /// cts cancels the current batch, from the go button or when the window closes. miniCts is
        /// replaced on every preview render, so an older render sees its token cancelled and throws
        /// away its result.
        /// </summary>
        private CancellationTokenSource cts, miniCts;
        private System.Windows.Forms.Timer miniTimer;
        /// <summary>
        /// running is true between SetRunning(true) and SetRunning(false). loading is true only
        /// inside LoadSettingsToUi, so change handlers ignore the many programmatic assignments
        /// made there.
        /// </summary>
        private bool running, loading;

        /// <summary>
        /// PumpProbes never starts a new file-detail read while this many are still in flight.
        /// </summary>
        private const int MaxProbing = 2;
        private readonly ToolTip tip = new ToolTip();
        private readonly List<Job> jobs = new List<Job>();
        private readonly Queue<Job> probeQueue = new Queue<Job>();
        /// <summary>
        /// probing counts in-flight reads of the current generation. probeTotal and probeDone feed
        /// the "reading x/y" part of the status bar. probeGen is bumped by ResetProbes so
        /// completions from older reads leave the counters alone. adding counts AddFiles calls
        /// still scanning the disk.
        /// </summary>
        private int probing, probeTotal, probeDone, probeGen, adding;
        /// <summary>
        /// Set by the last AddFiles call and cleared by ClearList. When non-null it is appended to
        /// the status bar text.
        /// </summary>
        private string skippedNote;
        private System.Windows.Forms.Timer refreshTimer;
        /// <summary>
        /// Set when the focused video's details arrive. The refresh timer tick clears it and
        /// schedules a preview render once.
        /// </summary>
        private bool miniStale;

        /// <summary>
        /// Order matters: controls are built, then bounds restored and columns scaled, then saved
        /// options are loaded, and only then are the initial files added and probed.
        /// </summary>
        public MainForm(Settings s, IEnumerable<string> initial)
        {
            settings = s;
            SuspendLayout();
            Ui.AutoScale(this);
            Text = "Iz Video Capture " + AppInfo.VersionText;
            Icon = AppInfo.AppIcon;
            Font = Ui.Font;
            BackColor = Color.FromArgb(243, 243, 243);
            ClientSize = new Size(920, 780);
            MinimumSize = new Size(780, 680);
            AllowDrop = true;
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;

            Build();
            ResumeLayout(false);
            PerformLayout();

            // Saved bounds are used only when both sizes are positive and the rectangle overlaps
            // at least one screen's working area. The maximized flag is applied even when the
            // bounds are not used.
            if (s.WinW > 0 && s.WinH > 0)
            {
                var r = new Rectangle(s.WinX, s.WinY, s.WinW, s.WinH);
                if (Screen.AllScreens.Any(sc => sc.WorkingArea.IntersectsWith(r)))
                {
                    StartPosition = FormStartPosition.Manual;
                    Bounds = r;
                }
                if (s.WinMax) WindowState = FormWindowState.Maximized;
            }

            // Columns are created with base pixel widths, so they are scaled by the form's factor.
            // For example, k = 1.5 turns the 250 px name column into 375 px.
            float k = Ui.K(this);
            if (k != 1f)
                foreach (ColumnHeader c in list.Columns) c.Width = (int)(c.Width * k);
            // When Shot.On is false, the window is shrunk to the current screen first. Shot.Attach
            // then receives the form and its base client size.
            if (!Shot.On) FitToScreen();
            Shot.Attach(this, new Size(920, 780));

            LoadSettingsToUi();

            // An environment variable may pick the tab. Only the exact strings "0" and "1" are
            // accepted, so int.Parse cannot fail, and the choice overrides the saved tab set just
            // before.
            string tab = Environment.GetEnvironmentVariable("IZ_TEST_TAB");
            if (tab == "0" || tab == "1") tabs.SelectedIndex = int.Parse(tab);

            // AddFiles is async void, so the constructor continues as soon as the disk scan is
            // handed to a worker thread.
            AddFiles(initial);
            RefreshMenuState();
            UpdateGoText();
        }

        // ---------------------------------------------------------------- UI 짓기

        private void Build()
        {
            // A single column whose four rows (list, add bar, tabs, bottom bar) get their styles
            // near the end of Build.
            root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(12, 12, 12, 6) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(root);

            // 하단 상태 줄
            var st = new StatusStrip { SizingGrip = true };
            if (Shot.On) st.Font = Ui.Small;
            // Spring lets the label take all free width of the strip, so long status text is not
            // cut early.
            status = new ToolStripStatusLabel("동영상 0개") { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            st.Items.Add(status);
            // The strip is added before root, and root.BringToFront later makes root dock last, so
            // it fills whatever space the bottom strip leaves.
            Controls.Add(st);

            // ---- 맨 위 : 목록 (남는 공간 전부)
            var listBox = new Panel
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                Margin = new Padding(0, 0, 0, 8),
                MinimumSize = new Size(0, 150),
            };

            list = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                MultiSelect = true,
                BorderStyle = BorderStyle.None,
                AllowDrop = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,  // 헤더는 보이지만 누를 필요는 없다
            };
            // Seven columns in a fixed order. UpdateItem writes sub-items 1–6 by index, and
            // List_MouseClick treats index 5 as the status column and 6 as the remove mark.
            list.Columns.Add("파일 이름", 250);
            list.Columns.Add("길이", 76, HorizontalAlignment.Center);
            list.Columns.Add("해상도", 92, HorizontalAlignment.Center);
            list.Columns.Add("fps", 46, HorizontalAlignment.Center);
            list.Columns.Add("용량", 66, HorizontalAlignment.Center);
            list.Columns.Add("상태", 230);
            list.Columns.Add("", 30, HorizontalAlignment.Center);
            list.MouseClick += List_MouseClick;
            list.DoubleClick += (s, e) => OpenPreview();
            list.KeyDown += (s, e) => { if (e.KeyCode == Keys.Delete) RemoveSelected(); };
            list.Resize += (s, e) => FitColumns();
            // The selected row is the focus job, so the estimate box and the small preview follow
            // the selection.
            list.SelectedIndexChanged += (s, e) => { UpdateEstimate(); ScheduleMini(); };

            sumLabel = new Label
            {
                Dock = DockStyle.Bottom, Height = 22,
                ForeColor = Color.FromArgb(85, 85, 85),
                Padding = new Padding(6, 0, 0, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.White,
            };

            // 끌어다 놓기 안내 (누르면 파일 추가)
            dropHint = new Label
            {
                Dock = DockStyle.Bottom, Height = 44, TextAlign = ContentAlignment.MiddleCenter,
                Text = "동영상 파일을 여기에 끌어다 놓으세요 (MP4 · MOV · WMV · AVI, 여러 개 가능)",
                ForeColor = AppInfo.Dim,
                BackColor = Color.FromArgb(252, 252, 252), AllowDrop = true,
            };
            // A dashed line across the top edge separates the drop hint from the list above it.
            dropHint.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(205, 205, 205)) { DashStyle = DashStyle.Dash })
                    e.Graphics.DrawLine(pen, 0, 0, dropHint.Width, 0);
            };
            dropHint.Click += (s, e) => AddByDialog();

            listBox.Controls.Add(list);
            listBox.Controls.Add(sumLabel);
            listBox.Controls.Add(dropHint);
            // Drop events go to the control under the pointer, so the same handlers are attached
            // to the form and to every child that covers the list area.
            foreach (Control w in new Control[] { this, list, dropHint, sumLabel })
            {
                w.DragEnter += OnDragEnter;
                w.DragDrop += OnDragDrop;
            }

            // ---- 파일 추가/시작 메뉴 단추
            var addBar = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 8, RowCount = 1,
                AutoSize = true, Margin = new Padding(0, 0, 0, 8),
            };
            // Column 4 is the only percent column. It absorbs the spare width and pushes the
            // start-menu label and buttons in columns 5–7 to the right edge.
            for (int i = 0; i < 8; i++)
                addBar.ColumnStyles.Add(i == 4 ? new ColumnStyle(SizeType.Percent, 100) : new ColumnStyle(SizeType.AutoSize));
            btnAdd = Btn("파일 추가", 96);
            btnAdd.Click += (s, e) => AddByDialog();
            btnClear = Btn("목록 지우기", 96);
            btnClear.Click += (s, e) => ClearList();
            btnHelp = Btn("사용법", 80);
            btnHelp.Click += (s, e) => Ui.OpenUrl("https://videotools.example/apps/videocapture/#howto");
            tip.SetToolTip(btnHelp, "홈페이지에서 사용법을 봅니다");
            btnReport = Ui.OutlineButton("오류 신고", 88);
            btnReport.Click += (s, e) => OpenReport();
            tip.SetToolTip(btnReport, "문제가 있으면 알려 주세요 (파일 첨부 가능)");
            startState = new Label
            {
                AutoSize = true, Anchor = AnchorStyles.Right,
                Margin = new Padding(3, 0, 6, 0), Text = "시작 메뉴",
            };
            btnStart = RBtn("등록", 64);
            btnStart.Click += (s, e) => DoStartMenu(true);
            btnStartUn = Btn("해제", 64);
            btnStartUn.Click += (s, e) => DoStartMenu(false);

            addBar.Controls.Add(btnAdd, 0, 0);
            addBar.Controls.Add(btnClear, 1, 0);
            addBar.Controls.Add(btnHelp, 2, 0);
            addBar.Controls.Add(btnReport, 3, 0);
            addBar.Controls.Add(startState, 5, 0);
            addBar.Controls.Add(btnStart, 6, 0);
            addBar.Controls.Add(btnStartUn, 7, 0);

            // ---- 갈림 타브
            tabs = new TabControl { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 6), Padding = new Point(18, 5) };
            var tSheet = new TabPage("썸네일 시트") { BackColor = Color.FromArgb(247, 247, 247), Padding = new Padding(8, 6, 8, 6) };
            var tFrame = new TabPage("프레임 저장") { BackColor = Color.FromArgb(247, 247, 247), Padding = new Padding(8, 6, 8, 6) };
            tabs.TabPages.Add(tSheet);
            tabs.TabPages.Add(tFrame);
            // Several displays depend on the selected tab (button text, example path, frame
            // estimates, the expected counts on waiting rows), so all of them are recomputed on a
            // switch.
            tabs.SelectedIndexChanged += (s, e) => { UpdateGoText(); UpdateExample(); UpdateEstimate(); UpdateStatus(); RefreshWaitNotes(); };

            // 타브의 높이는 그 안에 든 내용이 정한다
            BuildSheetTab(tSheet);
            BuildFrameTab(tFrame);
            // The tab row height is recomputed whenever root changes size, because wrapped
            // contents get taller as the window narrows.
            root.SizeChanged += (s, e) => FitTabs();

            // ---- 맨 아래 : 로고 · 설명 · 시작/멈춤
            var go = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, AutoSize = true, Margin = new Padding(0, 4, 0, 0) };
            go.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            go.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            go.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            var box = Ui.LogoBox(tip, 50);
            var mid = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false,
                Anchor = AnchorStyles.Left, Margin = new Padding(0),
            };
            chkOpen = new CheckBox
            {
                Text = "다 만들면 폴더 열기", AutoSize = true,
                Margin = new Padding(0, 0, 0, 2),
            };
            example = new Label { AutoSize = true, ForeColor = Color.FromArgb(85, 85, 85), Font = Ui.Small, Margin = new Padding(2, 0, 0, 0) };
            progBar = new ProgressBar { Width = 340, Height = 16, Visible = false, Margin = new Padding(2, 3, 0, 0) };
            mid.Controls.Add(chkOpen);
            mid.Controls.Add(example);
            mid.Controls.Add(progBar);

            btnGo = Ui.AccentButton("시트 만들기");
            btnGo.Width = 168;
            // The same button starts a batch, or cancels it while one is running.
            btnGo.Click += (s, e) => { if (running) cts?.Cancel(); else StartRun(); };

            go.Controls.Add(box, 0, 0);
            go.Controls.Add(mid, 1, 0);
            go.Controls.Add(btnGo, 2, 0);

            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // 목록
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));       // 파일 추가줄
            // Placeholder height; FitTabs replaces this row style with one sized to the taller
            // tab's contents.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 300));  // 타브 (내용에 맞춤)
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));       // 저장 줄
            root.Controls.Add(listBox, 0, 0);
            root.Controls.Add(addBar, 0, 1);
            root.Controls.Add(tabs, 0, 2);
            root.Controls.Add(go, 0, 3);
            // Brings root to the front of the z-order so it is docked after the status strip and
            // fills the remaining area.
            root.BringToFront();

            // One-shot debounce. ScheduleMini restarts it, so RenderMini runs only after 600 ms
            // without further changes, and the tick stops the timer before rendering.
            miniTimer = new System.Windows.Forms.Timer { Interval = 600 };
            miniTimer.Tick += (s, e) => { miniTimer.Stop(); RenderMini(); };
        }

        // ---- 썸네일 시트 타브

        private void BuildSheetTab(TabPage tp)
        {
            sheetInner = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            };
            sheetInner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            sheetInner.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var left = Stack();

            // 칸 정하기
            var gBy = Group("칸 정하기", out var fBy);
            var r1 = Row();
            rbCount = Radio("장수로");
            // Num takes minimum, maximum and initial value: 1–10 columns starting at 4, and 1–20
            // rows starting at 5.
            numCols = Num(1, 10, 4); numRows = Num(1, 20, 5);
            cellsHint = Hint("");
            r1.Controls.AddRange(new Control[] { rbCount, Lbl("가로"), numCols, Lbl("×  세로"), numRows, cellsHint });

            var r2 = Row();
            rbInterval = Radio("간격으로");
            numInterval = Num(1, 3600, 1);
            cmbUnit = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 54, Margin = new Padding(0, 3, 4, 3) };
            cmbUnit.Items.AddRange(new object[] { "초", "분" });
            numIntervalCols = Num(1, 10, 4);
            r2.Controls.AddRange(new Control[] { rbInterval, numInterval, cmbUnit, Lbl("마다"), Hint("칸 수는 길이에 맞춰 자동 · 가로"), numIntervalCols, Lbl("칸") });
            fBy.Controls.Add(r1); fBy.Controls.Add(r2);
            // Radios here have AutoCheck off, so Link supplies the mutual exclusion within each
            // pair.
            Link(rbCount, rbInterval);
            tip.SetToolTip(rbCount, "영상 길이를 칸 수만큼 똑같이 나눠 각 부분의 가운데 장면을 넣습니다");
            tip.SetToolTip(rbInterval, "정한 간격마다(예: 1분마다 01:00, 02:00 …) 한 장씩 넣습니다");

            // 표시
            var gLook = Group("표시", out var fLook);
            var r3 = Row();
            chkTime = new CheckBox { Text = "각 칸에 시간 (00:12:00)", AutoSize = true, Margin = new Padding(0, 5, 16, 3) };
            chkInfo = new CheckBox { Text = "맨 위 정보 줄 (이름 · 길이 · 해상도 · 용량)", AutoSize = true, Margin = new Padding(0, 5, 16, 3) };
            r3.Controls.Add(chkTime); r3.Controls.Add(chkInfo);

            var r4 = Row();
            numTrimStart = Num(0, 36000, 0); numTrimEnd = Num(0, 36000, 0);
            r4.Controls.AddRange(new Control[] { Lbl("앞뒤 빼기  처음"), numTrimStart, Lbl("초 · 끝"), numTrimEnd, Lbl("초"), Hint("(검은 화면 · 끝 자막 피하기)") });
            fLook.Controls.Add(r3); fLook.Controls.Add(r4);

            // 저장
            var gSave = Group("저장", out var fSv);
            var r5 = Row();
            cmbWidth = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 96, Margin = new Padding(0, 3, 18, 3) };
            // The combo's items follow Settings.Widths index for index; LoadSettingsToUi and
            // UiToSettings translate between them by position.
            foreach (int w in Settings.Widths) cmbWidth.Items.Add(w + " px");
            var imgRow = Row(); imgRow.Margin = new Padding(0);
            rbSheetJpg = Radio("JPG"); numSheetQ = Num(30, 100, 90); rbSheetPng = Radio("PNG");
            imgRow.Controls.AddRange(new Control[] { rbSheetJpg, Lbl("품질"), numSheetQ, rbSheetPng });
            r5.Controls.AddRange(new Control[] { Lbl("시트 폭"), cmbWidth, Lbl("형식"), imgRow });

            var r6 = Row();
            rbSheetSame = Radio("원본과 같은 위치");
            rbSheetFixed = Radio("지정 폴더");
            txtSheetDir = new TextBox { Width = 250, Margin = new Padding(0, 3, 6, 3) };
            btnSheetBrowse = Btn("찾아보기", 84); btnSheetBrowse.Margin = new Padding(0, 1, 0, 0);
            btnSheetBrowse.Click += (s, e) => BrowseDir(txtSheetDir, "시트를 저장할 폴더를 고르세요");
            r6.Controls.AddRange(new Control[] { rbSheetSame, rbSheetFixed, txtSheetDir, btnSheetBrowse });
            fSv.Controls.Add(r5); fSv.Controls.Add(r6);

            left.Controls.Add(gBy);
            left.Controls.Add(gLook);
            left.Controls.Add(gSave);

            // 미리 보기
            var miniPanel = new TableLayoutPanel
            {
                Width = 270, AutoSize = false, ColumnCount = 1,
                BackColor = Color.White, Padding = new Padding(8), Margin = new Padding(12, 10, 0, 6),
                Dock = DockStyle.Fill,
            };
            miniPanel.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(220, 220, 220)))
                    e.Graphics.DrawRectangle(pen, 0, 0, miniPanel.Width - 1, miniPanel.Height - 1);
            };
            miniTitle = new Label { AutoSize = true, ForeColor = Color.FromArgb(85, 85, 85), Font = Ui.Small, Margin = new Padding(0, 0, 0, 4) };
            miniInfo = new Label { AutoSize = true, ForeColor = AppInfo.Dim, Font = Ui.Small, Margin = new Padding(0, 0, 0, 4), MaximumSize = new Size(254, 0) };
            mini = new PictureBox
            {
                Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White, Margin = new Padding(0),
            };
            miniPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            miniPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            miniPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            miniPanel.Controls.Add(miniTitle, 0, 0);
            miniPanel.Controls.Add(miniInfo, 0, 1);
            miniPanel.Controls.Add(mini, 0, 2);
            tip.SetToolTip(mini, "고른 동영상으로 만든 시트를 작게 미리 봅니다");

            sheetInner.Controls.Add(left, 0, 0);
            sheetInner.Controls.Add(miniPanel, 1, 0);
            tp.Controls.Add(sheetInner);

            // Every option that affects the sheet goes through SheetChanged, which also schedules
            // a preview. The folder text only changes the example path, so it calls UpdateExample
            // alone.
            foreach (var rb in new[] { rbCount, rbInterval, rbSheetJpg, rbSheetPng, rbSheetSame, rbSheetFixed })
                rb.CheckedChanged += (s, e) => SheetChanged();
            foreach (var n in new[] { numCols, numRows, numInterval, numIntervalCols, numTrimStart, numTrimEnd, numSheetQ })
                n.ValueChanged += (s, e) => SheetChanged();
            cmbUnit.SelectedIndexChanged += (s, e) => SheetChanged();
            cmbWidth.SelectedIndexChanged += (s, e) => SheetChanged();
            chkTime.CheckedChanged += (s, e) => SheetChanged();
            chkInfo.CheckedChanged += (s, e) => SheetChanged();
            txtSheetDir.TextChanged += (s, e) => UpdateExample();
            Link(rbSheetJpg, rbSheetPng);
            Link(rbSheetSame, rbSheetFixed);
        }

        // ---- 프레임 저장 타브

        private void BuildFrameTab(TabPage tp)
        {
            frameInner = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            };
            frameInner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            frameInner.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var left = Stack();

            var gRange = Group("범위", out var fRange);
            var r1 = Row();
            rbAll = Radio("전체");
            rbPart = Radio("구간");
            txtFrom = new TextBox { Width = 76, TextAlign = HorizontalAlignment.Center, Margin = new Padding(0, 3, 4, 3) };
            txtTo = new TextBox { Width = 76, TextAlign = HorizontalAlignment.Center, Margin = new Padding(0, 3, 4, 3) };
            rangeLen = Hint("");
            r1.Controls.AddRange(new Control[] { rbAll, rbPart, txtFrom, Lbl("~"), txtTo, rangeLen });
            tip.SetToolTip(txtFrom, "예: 00:01:00 또는 1:00");
            tip.SetToolTip(txtTo, "예: 00:02:30 (비우면 끝까지)");
            fRange.Controls.Add(r1);
            Link(rbAll, rbPart);

            var gStep = Group("간격", out var fStep);
            var r2 = Row();
            rbStepAll = Radio("모든 프레임");
            // The radio has empty text so it sits flush against its number box and reads as "every
            // N frames".
            rbEveryN = Radio(""); numEveryN = Num(1, 100000, 5);
            rbPerSec = Radio("초당"); numPerSec = Num(1, 120, 1);
            r2.Controls.AddRange(new Control[] { rbStepAll, rbEveryN, numEveryN, Lbl("프레임마다    "), rbPerSec, numPerSec, Lbl("장") });
            fStep.Controls.Add(r2);
            Link(rbStepAll, rbEveryN, rbPerSec);
            tip.SetToolTip(rbStepAll, "30fps 영상이면 1분에 약 1,800장입니다");

            var gSave = Group("저장", out var fSv);
            var r3 = Row();
            rbFrameJpg = Radio("JPG"); numFrameQ = Num(30, 100, 90); rbFramePng = Radio("PNG");
            r3.Controls.AddRange(new Control[] { Lbl("형식"), rbFrameJpg, Lbl("품질"), numFrameQ, rbFramePng });

            var r4 = Row();
            rbFrameSame = Radio("원본 옆 '영상이름_frames' 폴더");
            rbFrameFixed = Radio("지정 폴더");
            txtFrameDir = new TextBox { Width = 190, Margin = new Padding(0, 3, 6, 3) };
            btnFrameBrowse = Btn("찾아보기", 84); btnFrameBrowse.Margin = new Padding(0, 1, 0, 0);
            btnFrameBrowse.Click += (s, e) => BrowseDir(txtFrameDir, "프레임을 저장할 폴더를 고르세요");
            r4.Controls.AddRange(new Control[] { rbFrameSame, rbFrameFixed, txtFrameDir, btnFrameBrowse });
            frameNameHint = Hint("");
            frameNameHint.Margin = new Padding(2, 2, 0, 2);
            fSv.Controls.Add(r3); fSv.Controls.Add(r4); fSv.Controls.Add(frameNameHint);
            Link(rbFrameJpg, rbFramePng);
            Link(rbFrameSame, rbFrameFixed);

            left.Controls.Add(gRange);
            left.Controls.Add(gStep);
            left.Controls.Add(gSave);

            // 예상
            var est = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoSize = false, Width = 270, Height = 128,
                BackColor = Color.FromArgb(238, 243, 250),
                Padding = new Padding(10, 8, 10, 8), Margin = new Padding(0),
            };
            est.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(200, 214, 234)))
                    e.Graphics.DrawRectangle(pen, 0, 0, est.Width - 1, est.Height - 1);
            };
            var estT = new Label { AutoSize = true, Text = "선택한 동영상 예상", Margin = new Padding(0, 0, 0, 2), BackColor = Color.Transparent };
            estBig = new Label { AutoSize = true, Font = Ui.BigBold, ForeColor = AppInfo.Navy, Margin = new Padding(0, 0, 0, 2), BackColor = Color.Transparent };
            estSmall = new Label { AutoSize = true, ForeColor = AppInfo.Dim, Font = Ui.Small, Margin = new Padding(0, 0, 0, 6), MaximumSize = new Size(250, 0), BackColor = Color.Transparent };
            estRef = new Label { AutoSize = true, ForeColor = AppInfo.AccentDark, Font = Ui.Small, MaximumSize = new Size(250, 0), BackColor = Color.Transparent };
            est.Controls.AddRange(new Control[] { estT, estBig, estSmall, estRef });

            // Opens the same preview dialog as double-clicking a row, for the focus job.
            btnPreview = new RoundButton
            {
                Text = "▶  미리 보기 · 장면 골라 저장",
                Size = new Size(270, 36),
                Margin = new Padding(0, 10, 0, 0),
                Look = ButtonLook.Native,
            };
            btnPreview.Click += (s, e) => OpenPreview();
            tip.SetToolTip(btnPreview, "고른 동영상을 보면서 원하는 장면만 저장합니다 (목록에서 두 번 눌러도 열림)");

            // The 5,000 figure matches the threshold StartRun uses before asking for confirmation.
            var sample = Hint("5,000장이 넘으면 저장 전에 한 번 더 묻습니다.");
            sample.MaximumSize = new Size(270, 0);
            sample.Margin = new Padding(0, 6, 0, 0);

            var right = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoSize = true, Margin = new Padding(12, 10, 0, 6),
            };
            right.Controls.AddRange(new Control[] { est, btnPreview, sample });

            frameInner.Controls.Add(left, 0, 0);
            frameInner.Controls.Add(right, 1, 0);
            tp.Controls.Add(frameInner);

            // Every frame-tab option goes through FrameChanged, which recomputes the range hint,
            // the estimate, the waiting rows' expected counts and the status bar.
            foreach (var rb in new[] { rbAll, rbPart, rbStepAll, rbEveryN, rbPerSec, rbFrameJpg, rbFramePng, rbFrameSame, rbFrameFixed })
                rb.CheckedChanged += (s, e) => FrameChanged();
            foreach (var n in new[] { numEveryN, numPerSec, numFrameQ })
                n.ValueChanged += (s, e) => FrameChanged();
            txtFrom.TextChanged += (s, e) => FrameChanged();
            txtTo.TextChanged += (s, e) => FrameChanged();
            txtFrameDir.TextChanged += (s, e) => UpdateExample();
        }

        private void FitTabs()
        {
            // Returns while called from a SizeChanged that fires before both tab panels exist, or
            // while a previous call is still applying its row style.
            if (tabs == null || root == null || sheetInner == null || frameInner == null || fittingTabs) return;
            fittingTabs = true;
            try
            {
                float k = Ui.K(this);
                Padding pad = tabs.TabPages[0].Padding;
                // Width available to tab contents: root's client width minus root and page padding
                // and a 12 px allowance, never below 300.
                int clientW = Math.Max(300, root.ClientSize.Width - root.Padding.Horizontal - pad.Horizontal - 12);
                // Both tabs are measured at that width and the taller one wins, so switching tabs
                // never changes the row height.
                int contentH = Math.Max(sheetInner.GetPreferredSize(new Size(clientW, 0)).Height,
                                        frameInner.GetPreferredSize(new Size(clientW, 0)).Height);
                // Once the tab control has a handle, the real header bottom is used; before that
                // it is estimated as font height plus 14 scaled pixels.
                int header = tabs.IsHandleCreated && tabs.TabCount > 0 ? tabs.GetTabRect(0).Bottom : tabs.Font.Height + (int)(14 * k);
                // For example, at k = 1 with a 26 px header, 240 px of content and 12 px of
                // vertical page padding: 26 + 240 + 12 + 10 = 288. That is above 220, so adding
                // the 6 px vertical margin gives 294.
                int wanted = Math.Max((int)(220 * k), header + contentH + pad.Vertical + (int)(10 * k)) + tabs.Margin.Vertical;
                RowStyle tabRow = root.RowStyles[2];
                // The row style is replaced only if it is not absolute or differs by more than 2
                // px, so rounding jitter does not cause endless relayouts.
                if (tabRow.SizeType != SizeType.Absolute || Math.Abs(tabRow.Height - wanted) > 2)
                    root.RowStyles[2] = new RowStyle(SizeType.Absolute, wanted);
            }
            finally { fittingTabs = false; }
        }

        /// <summary>창이 화면보다 크면 줄인다 (저해상도·크게 보기에서 단추가 가려진다). 시작 위치도 옮긴다.</summary>
        private void FitToScreen()
        {
            // With restored bounds the screen holding them is used; otherwise the screen under the
            // cursor, where a centred window will appear.
            Rectangle wa = (StartPosition == FormStartPosition.Manual
                ? Screen.FromRectangle(Bounds) : Screen.FromPoint(Cursor.Position)).WorkingArea;
            // MinimumSize is lowered first, otherwise the smaller Bounds below would be pushed
            // back up to the minimum.
            MinimumSize = new Size(Math.Min(MinimumSize.Width, wa.Width), Math.Min(MinimumSize.Height, wa.Height));
            Rectangle b = Bounds;
            b.Width = Math.Min(b.Width, wa.Width);
            b.Height = Math.Min(b.Height, wa.Height);
            if (StartPosition == FormStartPosition.Manual)
            {
                // Only a manually placed window is moved; for a 1000 px wide window in a working
                // area from 0 to 1280 with X = 600, X becomes max(0, min(600, 280)) = 280.
                b.X = Math.Max(wa.Left, Math.Min(b.X, wa.Right - b.Width));
                b.Y = Math.Max(wa.Top, Math.Min(b.Y, wa.Bottom - b.Height));
            }
            Bounds = b;
        }

        private void OpenReport()
        {
            // The report dialog is given the shared settings, so the controls are copied into them
            // first.
            UiToSettings();
            // One line per failed job, as name, codec in parentheses, then the note. The codec
            // part is empty when details were never read.
            var failed = jobs.Where(j => j.State == JobState.Failed)
                             .Select(j => Path.GetFileName(j.Path) + " (" + j.Info?.Codec + "): " + j.Note);
            using (var f = new ReportForm(settings, failed))
                f.ShowDialog(this);
        }

        private Button Btn(string text, int w)
        {
            return new Button { Text = text, Size = new Size(w, 28), UseVisualStyleBackColor = true, Margin = new Padding(0, 0, 6, 0) };
        }

        private RoundButton RBtn(string text, int w)
        {
            return new RoundButton { Text = text, Size = new Size(w, 28), Margin = new Padding(0, 0, 6, 0) };
        }

        private static FlowLayoutPanel Stack()
        {
            return new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill, Margin = new Padding(0),
            };
        }

        private static GroupBox Group(string title, out FlowLayoutPanel inner)
        {
            var g = new GroupBox
            {
                Text = title, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 6), Margin = new Padding(0, 4, 0, 6),
                MinimumSize = new Size(560, 0),
            };
            // Docked to the top, not filled: Mono sizes an auto-size group by its filled child and it
            // grows on every layout.
            inner = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
            };
            g.Controls.Add(inner);
            return g;
        }

        private static FlowLayoutPanel Row()
        {
            return new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false, Margin = new Padding(0, 1, 0, 1),
            };
        }

        private static RadioButton Radio(string text)
        {
            // An empty label gets no right margin so the radio hugs the control after it.
            // AutoCheck is off, so checking is handled by Link.
            return new RadioButton { Text = text, AutoSize = true, Margin = new Padding(0, 5, text.Length == 0 ? 0 : 12, 3), AutoCheck = false };
        }

        /// <summary>라디오들은 직접 짝을 맞춘다 (AutoCheck 는 끔).</summary>
        private static void Link(params RadioButton[] group)
        {
            foreach (RadioButton rb in group)
                rb.Click += (s, e) => { foreach (RadioButton r in group) r.Checked = ReferenceEquals(r, rb); };
        }

        private static NumericUpDown Num(int min, int max, int val)
        {
            return new NumericUpDown { Minimum = min, Maximum = max, Value = val, Width = 58, TextAlign = HorizontalAlignment.Center, Margin = new Padding(0, 3, 6, 3) };
        }

        private static Label Lbl(string text)
        {
            return new Label { Text = text, AutoSize = true, Margin = new Padding(0, 7, 6, 3) };
        }

        private static Label Hint(string text)
        {
            return new Label { Text = text, AutoSize = true, ForeColor = AppInfo.Dim, Margin = new Padding(4, 7, 6, 3) };
        }

        private void FitColumns()
        {
            int w = 0;
            // The name column takes whatever width the other six leave, but never less than 150
            // scaled pixels.
            for (int i = 1; i < list.Columns.Count; i++) w += list.Columns[i].Width;
            list.Columns[0].Width = Math.Max((int)(150 * Ui.K(this)), list.ClientSize.Width - w - 2);
        }

        // ---- 설정 ↔ 화면

        private void LoadSettingsToUi()
        {
            // loading suppresses SheetChanged and FrameChanged during the assignments below. Both
            // are then called once at the end to set enabled states and hints.
            loading = true;
            Settings v = settings;
            tabs.SelectedIndex = v.Tab;

            rbCount.Checked = v.SheetBy == SheetBy.Count;
            // Each pair of radios is written as a value and its complement, since Link does not
            // run for programmatic changes.
            rbInterval.Checked = !rbCount.Checked;
            SetNum(numCols, v.Cols); SetNum(numRows, v.Rows);
            SetNum(numInterval, v.IntervalValue);
            cmbUnit.SelectedIndex = v.IntervalUnit == TimeUnit.Min ? 1 : 0;
            SetNum(numIntervalCols, v.IntervalCols);
            chkTime.Checked = v.ShowTime; chkInfo.Checked = v.ShowInfo;
            SetNum(numTrimStart, v.TrimStart); SetNum(numTrimEnd, v.TrimEnd);
            int wi = Array.IndexOf(Settings.Widths, v.SheetWidth);
            // A saved width not in Settings.Widths falls back to the second entry.
            cmbWidth.SelectedIndex = wi >= 0 ? wi : 1;
            rbSheetJpg.Checked = v.SheetFormat == ImgFormat.Jpg; rbSheetPng.Checked = !rbSheetJpg.Checked;
            SetNum(numSheetQ, v.SheetQuality);
            rbSheetSame.Checked = v.SheetSave == SaveMode.Same; rbSheetFixed.Checked = !rbSheetSame.Checked;
            txtSheetDir.Text = v.SheetDir;

            rbAll.Checked = v.Range == RangeMode.All; rbPart.Checked = !rbAll.Checked;
            txtFrom.Text = v.RangeFrom; txtTo.Text = v.RangeTo;
            rbStepAll.Checked = v.Step == StepMode.All; rbEveryN.Checked = v.Step == StepMode.EveryN; rbPerSec.Checked = v.Step == StepMode.PerSec;
            SetNum(numEveryN, v.EveryN); SetNum(numPerSec, v.PerSec);
            rbFrameJpg.Checked = v.FrameFormat == ImgFormat.Jpg; rbFramePng.Checked = !rbFrameJpg.Checked;
            SetNum(numFrameQ, v.FrameQuality);
            rbFrameSame.Checked = v.FrameSave == SaveMode.Same; rbFrameFixed.Checked = !rbFrameSame.Checked;
            txtFrameDir.Text = v.FrameDir;

            chkOpen.Checked = v.OpenFolder;
            loading = false;
            SheetChanged(); FrameChanged();
        }

        private static void SetNum(NumericUpDown n, int v)
        {
            // NumericUpDown.Value throws if given a value outside Minimum..Maximum, so saved
            // values are clamped first; a saved Cols of 15 becomes 10.
            n.Value = Math.Max(n.Minimum, Math.Min(n.Maximum, v));
        }

        /// <summary>
        /// Copies every control into the shared settings object. Callers that need current values
        /// (report, preview, run, Snapshot, close) call it first.
        /// </summary>
        private void UiToSettings()
        {
            Settings v = settings;
            v.Tab = tabs.SelectedIndex;

            v.SheetBy = rbInterval.Checked ? SheetBy.Interval : SheetBy.Count;
            v.Cols = (int)numCols.Value; v.Rows = (int)numRows.Value;
            v.IntervalValue = (int)numInterval.Value;
            // Combo index 0 maps to seconds and anything else to minutes, the reverse of the
            // mapping in LoadSettingsToUi.
            v.IntervalUnit = cmbUnit.SelectedIndex == 0 ? TimeUnit.Sec : TimeUnit.Min;
            v.IntervalCols = (int)numIntervalCols.Value;
            v.ShowTime = chkTime.Checked; v.ShowInfo = chkInfo.Checked;
            v.TrimStart = (int)numTrimStart.Value; v.TrimEnd = (int)numTrimEnd.Value;
            // A combo with no selection (index -1) is read as the first width.
            v.SheetWidth = Settings.Widths[Math.Max(0, cmbWidth.SelectedIndex)];
            v.SheetFormat = rbSheetPng.Checked ? ImgFormat.Png : ImgFormat.Jpg;
            v.SheetQuality = (int)numSheetQ.Value;
            v.SheetSave = rbSheetFixed.Checked ? SaveMode.Fixed : SaveMode.Same;
            v.SheetDir = txtSheetDir.Text.Trim();

            v.Range = rbPart.Checked ? RangeMode.Part : RangeMode.All;
            v.RangeFrom = txtFrom.Text.Trim(); v.RangeTo = txtTo.Text.Trim();
            v.Step = rbStepAll.Checked ? StepMode.All : rbEveryN.Checked ? StepMode.EveryN : StepMode.PerSec;
            v.EveryN = (int)numEveryN.Value; v.PerSec = (int)numPerSec.Value;
            v.FrameFormat = rbFramePng.Checked ? ImgFormat.Png : ImgFormat.Jpg;
            v.FrameQuality = (int)numFrameQ.Value;
            v.FrameSave = rbFrameFixed.Checked ? SaveMode.Fixed : SaveMode.Same;
            v.FrameDir = txtFrameDir.Text.Trim();

            v.OpenFolder = chkOpen.Checked;
        }

        private void SheetChanged()
        {
            // Ignores calls during loading and before the sheet tab's controls exist.
            if (loading || rbCount == null) return;
            bool by = rbCount.Checked;
            // Each input is enabled only when its option is selected, and every input is forced
            // off while a batch runs.
            numCols.Enabled = numRows.Enabled = by && !running;
            numInterval.Enabled = cmbUnit.Enabled = numIntervalCols.Enabled = !by && !running;
            numSheetQ.Enabled = rbSheetJpg.Checked && !running;
            txtSheetDir.Enabled = btnSheetBrowse.Enabled = rbSheetFixed.Checked && !running;
            // For example, 4 × 5 shows "= 20칸".
            cellsHint.Text = "= " + (int)numCols.Value * (int)numRows.Value + "칸 (영상 길이를 똑같이 나눔)";
            UpdateExample();
            ScheduleMini();
        }

        private void FrameChanged()
        {
            if (loading || rbAll == null) return;
            txtFrom.Enabled = txtTo.Enabled = rbPart.Checked && !running;
            numEveryN.Enabled = rbEveryN.Checked && !running;
            numPerSec.Enabled = rbPerSec.Checked && !running;
            numFrameQ.Enabled = rbFrameJpg.Checked && !running;
            txtFrameDir.Enabled = btnFrameBrowse.Enabled = rbFrameFixed.Checked && !running;
            // An empty "to" box means until the end, so it is parsed only when non-blank; an
            // unparseable "to" stays null and is reported below.
            double? from = TimeText.Parse(txtFrom.Text);
            double? to = txtTo.Text.Trim().Length > 0 ? TimeText.Parse(txtTo.Text) : (double?)null;
            // Checks run in order: bad start, empty end, bad end, end not after start, otherwise
            // the length. "1:00" to "2:30" gives 90 seconds, shown as "1분 30초".
            rangeLen.Text = rbPart.Checked
                ? !from.HasValue ? "(시작 시간 확인)" : txtTo.Text.Trim().Length == 0 ? "(끝까지)"
                : !to.HasValue ? "(끝 시간 확인)" : to <= from ? "(끝이 시작보다 뒤여야 함)" : "(" + LenText(to.Value - from.Value) + ")"
                : "";
            // Messages asking to check a time, or saying the end must come later, are coloured as
            // errors; all others use the dim colour.
            rangeLen.ForeColor = rangeLen.Text.Contains("확인") || rangeLen.Text.Contains("뒤여야") ? AppInfo.Bad : AppInfo.Dim;
            UpdateExample();
            UpdateEstimate();
            RefreshWaitNotes();
            UpdateStatus();
        }

        /// <summary>
        /// Rounds to whole seconds. Under 60 shows seconds, under an hour shows minutes plus
        /// leftover seconds unless zero, and from an hour up drops the seconds: 90 → "1분 30초", 120
        /// → "2분", 3725 → "1시간 2분".
        /// </summary>
        private static string LenText(double sec)
        {
            int s = (int)Math.Round(sec);
            if (s < 60) return s + "초";
            if (s < 3600) return s % 60 == 0 ? s / 60 + "분" : (s / 60) + "분 " + (s % 60) + "초";
            return (s / 3600) + "시간 " + ((s / 60) % 60) + "분";
        }

        /// <summary>단추·안내는 만들던 중이 아닐 때만 — 만드는 중에는 완료 문구가 보존된다.</summary>
        private void UpdateGoText()
        {
            // While a batch runs the button shows its stop look, so the start text is left alone
            // until SetRunning(false) calls this again.
            if (running) return;
            Ui.SetStopLook(btnGo, false, tabs.SelectedIndex == 0 ? "시트 만들기" : "프레임 저장");
            chkOpen.Text = tabs.SelectedIndex == 0 ? "다 만들면 폴더 열기" : "다 저장하면 폴더 열기";
        }

        /// <summary>미리 보기·예상·파일 이름이 보여줄 동영상 — 고른 것, 없으면 열 수 있는 첫 것, 그것도 없으면 첫 것.</summary>
        private Job FocusJob()
        {
            // The selected row wins; otherwise the first openable job, then the first job of any
            // kind, or null for an empty list.
            return (list.SelectedItems.Count > 0 ? list.SelectedItems[0].Tag as Job : null)
                ?? jobs.FirstOrDefault(j => j.Openable) ?? jobs.FirstOrDefault();
        }

        private void UpdateExample()
        {
            if (example == null || rbSheetSame == null || rbFrameSame == null) return;

            // A fresh Settings is filled with only the fields the path helpers need, so the shared
            // settings are not touched. A sample path stands in when the list is empty.
            var s = new Settings();
            Job f = FocusJob();
            string vpath = f?.Path ?? @"C:\영상예제\바다여행_브이로그.mp4";
            string core = Path.GetFileNameWithoutExtension(vpath);

            if (tabs.SelectedIndex == 0)
            {
                s.SheetSave = rbSheetFixed.Checked ? SaveMode.Fixed : SaveMode.Same;
                s.SheetDir = txtSheetDir.Text.Trim();
                s.SheetFormat = rbSheetPng.Checked ? ImgFormat.Png : ImgFormat.Jpg;
                // A fixed-folder choice with no folder yet shows a placeholder instead of calling
                // Sheet.OutputDir with an empty directory.
                string dir = s.SheetSave == SaveMode.Fixed && s.SheetDir.Length == 0 ? "(지정 폴더)" : Sheet.OutputDir(vpath, s);
                string ext = Imaging.Ext(s.SheetFormat);
                example.Text = "예: " + Path.Combine(dir, core + "_sheet" + ext) + " · 같은 이름이 있으면 '_sheet (2)" + ext + "'";
            }
            else
            {
                s.FrameSave = rbFrameFixed.Checked ? SaveMode.Fixed : SaveMode.Same;
                s.FrameDir = txtFrameDir.Text.Trim();
                s.FrameFormat = rbFramePng.Checked ? ImgFormat.Png : ImgFormat.Jpg;
                string dir = s.FrameSave == SaveMode.Fixed && s.FrameDir.Length == 0 ? "(지정 폴더)" : Frames.OutputDir(vpath, s, false);
                // 123 is a sample frame number, so the example shows how numbered frame files are
                // named.
                example.Text = "예: " + Path.Combine(dir, Frames.FileName(vpath, 123, s.FrameFormat));
            }
            // The frame-name hint is kept current from either tab, because it lives on the frame
            // tab.
            if (frameNameHint != null)
                frameNameHint.Text = "파일 이름: " + Frames.FileName(vpath, 123, rbFramePng.Checked ? ImgFormat.Png : ImgFormat.Jpg) + " (프레임 번호)";
        }

        private void BrowseDir(TextBox box, string title)
        {
            using (var f = new FolderBrowserDialog { Description = title, SelectedPath = box.Text })
                if (f.ShowDialog(this) == DialogResult.OK) box.Text = f.SelectedPath;
        }

        /// <summary>화면의 설정을 담은 복사본 (불러오는 중에는 저장된 설정 그대로).</summary>
        private Settings Snapshot()
        {
            // During loading the controls are only half set, so the saved settings are cloned
            // unchanged. Otherwise the controls are written into the shared settings first, so
            // every Snapshot also updates them.
            if (loading || cmbWidth == null || chkOpen == null) return settings.Clone();
            UiToSettings();
            return settings.Clone();
        }

        private void UpdateEstimate()
        {
            if (estBig == null || list == null) return;
            Settings s = Snapshot();

            Job f = FocusJob();
            // With no job the estimate shows a dash. For a job that cannot be opened it shows the
            // read error, or a "reading" note when details have not arrived.
            if (f == null || !f.Openable)
            {
                estBig.Text = f == null ? "–" : "열 수 없음";
                estSmall.Text = f != null ? (f.Info?.Error ?? "정보를 읽는 중…") : "동영상을 넣으면 장수와 용량을 미리 보여 드립니다.";
                estRef.Text = "";
                return;
            }

            // Frames.Range returns a message string when the chosen range does not fit this video;
            // the message replaces the estimate.
            if (Frames.Range(s, f.Info.Seconds, out double from, out double to) is string why)
            {
                estBig.Text = "–";
                estSmall.Text = why;
                estRef.Text = "";
                return;
            }

            // The total size is the frame count times the estimated bytes of one frame at this
            // resolution, format and quality.
            long n = Frames.Estimate(f.Info, s);
            long bytes = Imaging.EstimateBytes(f.Info.Width, f.Info.Height, s.FrameFormat, s.FrameQuality);
            estBig.Text = string.Format("{0:N0}장 · 약 {1}", n, Ui.SizeText(n * bytes));
            estSmall.Text = string.Format("{0}×{1} {2} 기준 · 한 장 약 {3}",
                f.Info.Width, f.Info.Height, s.FrameFormat == ImgFormat.Png ? "PNG" : "JPG " + s.FrameQuality, Ui.SizeText(bytes));
            // When frames are thinned, the same range at every frame is shown for comparison. In
            // every-frame mode a hint appears instead above 5,000 frames.
            if (s.Step != StepMode.All)
            {
                var all = s.Clone(); all.Step = StepMode.All;
                long an = Frames.Estimate(f.Info, all);
                estRef.Text = string.Format("참고: 같은 구간 [모든 프레임]이면 {0:N0}장 · 약 {1}", an, Ui.SizeText(an * bytes));
            }
            else estRef.Text = n > 5000 ? "장수가 많습니다. [초당 N장]으로 줄일 수 있습니다." : "";
        }

        /// <summary>대기 줄의 안내를 다시 적는다.</summary>
        private void RefreshWaitNotes()
        {
            if (list == null) return;
            // Waiting rows on the frame tab include an expected frame count that depends on the
            // options, so they are rewritten on every option change.
            foreach (Job j in jobs.Where(j => j.State == JobState.Wait)) UpdateItem(j);
        }

        // ---- 미리 보기

        private void ScheduleMini()
        {
            if (loading || miniTimer == null) return;
            // Stop then Start restarts the 600 ms countdown from zero.
            miniTimer.Stop();
            miniTimer.Start();
        }

        /// <summary>
        /// Runs from the debounce timer. The render happens on a worker thread with a token, so a
        /// newer render can make this one's result obsolete.
        /// </summary>
        private async void RenderMini()
        {
            if (IsDisposed || mini == null) return;
            Settings s = Snapshot();

            // The title reflects the layout mode: columns × rows, or the interval with its unit.
            miniTitle.Text = s.SheetBy == SheetBy.Count
                ? "미리 보기 · " + s.Cols + " × " + s.Rows + " 칸"
                : "미리 보기 · " + s.IntervalValue + (s.IntervalUnit == TimeUnit.Min ? "분" : "초") + "마다";

            Job f = FocusJob();
            if (f == null || !f.Openable)
            {
                // With no usable job the picture is cleared and disposed, and the text explains
                // why.
                miniInfo.Text = f != null ? (f.Info?.Error ?? "정보를 읽는 중…") : "동영상을 넣으면 여기에 작게 보여 드립니다.";
                mini.Image?.Dispose(); mini.Image = null;
                return;
            }

            string info = Path.GetFileName(f.Path) + " · " + TimeText.Format(f.Info.Seconds, false) + " · " + f.Info.Width + "×" + f.Info.Height
                        + (s.SheetBy == SheetBy.Interval ? " · " + Sheet.CellCount(f.Info.Seconds, s) + "칸" : "");
            miniInfo.Text = info + "\n미리 보기를 만드는 중…";
            // Cancels any render still running and keeps the new source, so only the latest call's
            // token stays uncancelled.
            miniCts?.Cancel();
            var token = (miniCts = new CancellationTokenSource()).Token;

            var small = s.Clone();
            // The clone is changed, not the shared settings, so the saved info-line option is
            // kept.
            small.ShowInfo = false;                          // 미리 보기에는 정보 줄을 넣지 않는다
            // The preview is rendered at the box's width but not narrower than 120 px.
            int w = Math.Max(120, mini.Width);
            string path = f.Path;
            Bitmap bmp = null;
            try
            {
                bmp = await Task.Run(() =>
                {
                    // 칸이 60개가 넘으면 미리 보기를 만들지 않는다
                    if (small.SheetBy == SheetBy.Interval && Sheet.CellCount(f.Info.Seconds, small) > 60) return null;
                    return Sheet.Render(path, small, w, null, token);
                });
            }
            catch (OperationCanceledException) { return; }
            catch (Exception e)
            {
                // A failure is shown only if this render is still the current one; a superseded
                // render stays silent.
                if (!token.IsCancellationRequested) miniInfo.Text = Imaging.ErrorText(e);
                return;
            }
            // A result that arrives after cancellation or after the form closed is disposed, not
            // shown. The old image is disposed before being replaced.
            if (token.IsCancellationRequested || IsDisposed) { bmp?.Dispose(); return; }
            mini.Image?.Dispose();
            mini.Image = bmp;
            miniInfo.Text = info + (bmp == null ? " (칸이 많아 미리 보기 생략)" : "");
        }

        // ---- 끌어다 놓기·파일 추가

        private void OnDragEnter(object sender, DragEventArgs e)
        {
            // Only file drops are accepted, and none while a batch runs.
            e.Effect = !running && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        private void OnDragDrop(object sender, DragEventArgs e)
        {
            if (running) return;
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) AddFiles(paths);
        }

        private void AddByDialog()
        {
            if (running) return;
            using (var f = new OpenFileDialog
            {
                Filter = "동영상 (*.mp4;*.mov;*.m4v;*.wmv;*.avi;*.mkv;*.3gp;*.mts;*.m2ts;*.webm)|*.mp4;*.mov;*.m4v;*.wmv;*.avi;*.mkv;*.3gp;*.3g2;*.mts;*.m2ts;*.ts;*.webm;*.asf|모든 파일 (*.*)|*.*",
                Multiselect = true, Title = "동영상 파일 추가",
            })
                if (f.ShowDialog(this) == DialogResult.OK) AddFiles(f.FileNames);
        }

        /// <summary>
        /// The disk scan runs off the UI thread. Rows are then added on the UI thread, and each new
        /// job is queued for a details read.
        /// </summary>
        private async void AddFiles(IEnumerable<string> paths)
        {
            if (paths == null) return;
            var input = paths.ToList();
            if (input.Count == 0) return;
            // adding stays above zero while the scan runs, so the status bar keeps its "checking
            // files" text and Loading reports true.
            adding++;
            status.Text = "파일을 확인하는 중…";
            List<string> files;
            try
            {
                files = await Task.Run(() =>
                {
                    var found = new List<string>();
                    foreach (string raw in input)
                    {
                        string p;
                        // Surrounding quotes are stripped, as in pasted or command-line paths. A
                        // path GetFullPath rejects is dropped.
                        try { p = Path.GetFullPath(raw.Trim('"')); } catch { continue; }
                        try
                        {
                            // A folder adds only its top-level video files, sorted
                            // case-insensitively. A plain file is added whatever its extension and
                            // filtered below, so non-video files are counted as skipped.
                            if (Directory.Exists(p))
                                found.AddRange(Directory.EnumerateFiles(p).Where(IsVideo).OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
                            else if (File.Exists(p)) found.Add(p);
                        }
                        catch { }    // 권한 없는 폴더 등은 건너뜀
                    }
                    return found;
                });
            }
            finally { adding--; }
            // The window may have closed during the scan.
            if (IsDisposed) return;
            int skipped = 0;
            // Paths are compared case-insensitively against the list and against earlier paths in
            // this batch. Duplicates are dropped silently, not counted as skipped.
            var known = new HashSet<string>(jobs.Select(j => j.Path), StringComparer.OrdinalIgnoreCase);
            var added = new List<Job>();
            list.BeginUpdate();
            try
            {
                foreach (string p in files)
                {
                    if (!IsVideo(p)) { skipped++; continue; }
                    if (!known.Add(p)) continue;
                    var job = new Job { Path = p };
                    // Seven cells match the seven columns. Item styling is off so UpdateItem can
                    // colour the status cell separately.
                    job.Item = new ListViewItem(new[] { Path.GetFileName(p), "…", "", "", "", "", "✕" }) { Tag = job, UseItemStyleForSubItems = false };
                    jobs.Add(job); added.Add(job);
                    UpdateItem(job);
                }
                list.Items.AddRange(added.Select(j => j.Item).ToArray());
            }
            finally { list.EndUpdate(); }
            // probeTotal grows by the batch size so the status shows progress across batches added
            // while earlier reads are still running.
            foreach (Job j in added) probeQueue.Enqueue(j);
            probeTotal += added.Count;
            PumpProbes();

            // The note reflects only this call, replacing any earlier one.
            skippedNote = skipped > 0 ? "동영상이 아닌 파일 " + skipped + "개는 넣지 않았습니다." : null;
            UpdateStatus();
            UpdateExample();
            UpdateEstimate();
            ScheduleMini();
        }

        private void PumpProbes()
        {
            // Starts reads until the limit is reached or the queue is empty. Jobs removed from the
            // list while queued are counted as done without being read.
            while (probing < MaxProbing && probeQueue.Count > 0 && !IsDisposed)
            {
                Job j = probeQueue.Dequeue();
                if (!jobs.Contains(j)) { probeDone++; continue; }   // 정보를 읽는 동안 '목록 지우기'가 눌렸을 수 있다
                probing++;
                ProbeJob(j, probeGen);
            }
            // Once nothing is queued or in flight, the totals go back to zero so the status bar
            // drops the reading counter.
            if (probing == 0 && probeQueue.Count == 0) probeTotal = probeDone = 0;
        }

        /// <summary>연달아 오는 정보 완료를 한 번에 모아 화면을 새로 그린다.</summary>
        private void ScheduleRefresh()
        {
            // The timer is created on first use. While it is running, further completions do not
            // restart it, so a burst of reads causes one refresh 300 ms after the first.
            if (refreshTimer == null)
            {
                refreshTimer = new System.Windows.Forms.Timer { Interval = 300 };
                refreshTimer.Tick += (s, e) =>
                {
                    refreshTimer.Stop();
                    if (IsDisposed) return;
                    UpdateStatus();
                    UpdateEstimate();        // 선택한 동영상이 지금 읽혔을 수도 있다
                    if (miniStale) { miniStale = false; ScheduleMini(); }
                };
            }
            if (!refreshTimer.Enabled) refreshTimer.Start();
        }

        /// <summary>정보를 읽는 중인 항목이 하나라도 있으면 true.</summary>
        private bool Loading => adding > 0 || probing > 0 || probeQueue.Count > 0 || jobs.Any(j => j.Info == null);

        private static bool IsVideo(string p)
        {
            // The extension is lower-cased and looked up in AppInfo.VideoExts; a path without an
            // extension gives an empty string.
            return AppInfo.VideoExts.Contains(Path.GetExtension(p).ToLowerInvariant());
        }

        private async void ProbeJob(Job job, int gen)
        {
            VideoInfo info;
            // Any exception from the read becomes a VideoInfo with an error, so the job still gets
            // details and later counts as unopenable.
            try { info = await Task.Run(() => VideoReader.Probe(job.Path)); }
            catch (Exception e) { info = new VideoInfo { Error = "열 수 없음: " + e.Message, ErrorKind = VideoErrorKind.Read }; }

            // Counters change only for reads started in the current generation; ResetProbes has
            // already zeroed them for older ones.
            if (gen == probeGen) { probing--; probeDone++; }
            if (IsDisposed) return;
            if (jobs.Contains(job))         // 읽는 동안 '목록 지우기'가 눌렸을 수 있다
            {
                job.Info = info;
                // Only waiting jobs are marked failed on a read error; a job already run or
                // running keeps its state.
                if (job.Info.Error != null && job.State == JobState.Wait)
                {
                    job.State = JobState.Failed;
                    job.Note = job.Info.Error;
                }
                UpdateItem(job);
                // 고른 동영상의 정보가 방금 읽혔으면 미리 보기를 다시 그린다
                if (job == FocusJob()) miniStale = true;
            }
            // Only the current generation continues pumping, so reads from before a list clear end
            // their chain here.
            if (gen == probeGen) PumpProbes();
            ScheduleRefresh();
        }

        private void UpdateItem(Job j)
        {
            ListViewItem it = j.Item;
            VideoInfo i = j.Info;
            bool ok = j.Openable;
            // "…" means details are still being read and "–" means the file cannot be opened.
            it.SubItems[1].Text = i == null ? "…" : ok ? TimeText.Format(i.Seconds, false) : "–";
            it.SubItems[2].Text = ok ? i.Width + "×" + i.Height : i == null ? "" : "–";
            // Whole rates are printed without decimals and others with up to two: 30.0 → "30",
            // 29.97 → "29.97", and 59.996 falls in the >0.99 case and rounds to "60".
            it.SubItems[3].Text = ok ? i.Fps.ToString(i.Fps % 1 < 0.01 || i.Fps % 1 > 0.99 ? "0" : "0.##") : i == null ? "" : "–";
            it.SubItems[4].Text = i == null ? "" : Ui.SizeText(i.Bytes);

            string text;
            Color color;
            switch (j.State)
            {
                case JobState.Running: text = j.Note; color = AppInfo.Navy; break;
                case JobState.Done: text = "완료 · " + j.Note; color = AppInfo.Ok; break;
                case JobState.Failed:
                    // Notes that already start with an open, save or read failure text are shown
                    // as they are; any other note gets a failure prefix.
                    text = j.Note.StartsWith("열 수 없음") || j.Note.StartsWith("저장할 수 없음") || j.Note.StartsWith("읽기 실패")
                        ? j.Note : "실패: " + j.Note;
                    // For the three codec kinds a help marker is appended; clicking this cell
                    // opens the codec help in List_MouseClick.
                    if (i != null && (i.ErrorKind == VideoErrorKind.Hevc || i.ErrorKind == VideoErrorKind.Vp9
                                      || i.ErrorKind == VideoErrorKind.Av1)) text += "  · 안내";
                    color = AppInfo.Bad;
                    break;
                case JobState.Stopped: text = "멈춤"; color = AppInfo.Dim; break;
                default:
                    text = "대기";
                    // Waiting rows on the frame tab show their expected count. Snapshot here also
                    // copies the controls into the shared settings.
                    if (tabs != null && tabs.SelectedIndex == 1 && ok)      // 대기 줄에 예상 장수를 함께 보여 준다
                    {
                        long exp = Frames.Estimate(i, Snapshot());
                        if (exp > 0) text += " · 예상 " + exp.ToString("N0") + "장";
                    }
                    color = AppInfo.Dim; break;
            }
            it.SubItems[5].Text = text;
            it.SubItems[5].ForeColor = color;
            it.SubItems[5].Font = j.State == JobState.Running ? Ui.Bold : Ui.Font;
            it.SubItems[6].ForeColor = Color.FromArgb(150, 150, 150);
            // A running row hides its remove mark, matching List_MouseClick, which refuses to
            // remove a running job.
            it.SubItems[6].Text = j.State == JobState.Running ? "" : "✕";
        }

        private void UpdateStatus()
        {
            if (sumLabel == null) return;
            var ok = jobs.Where(j => j.Openable).ToList();
            // Total duration counts only openable videos.
            double sec = ok.Sum(j => j.Info.Seconds);
            string sum = jobs.Count == 0 ? "" : "동영상 " + jobs.Count + "개 · 전체 " + TimeText.Format(sec, false);
            // On the frame tab the summary shows frames and size instead. Bytes are summed per
            // job, because each video has its own resolution.
            if (tabs.SelectedIndex == 1 && ok.Count > 0)
            {
                Settings s = Snapshot();
                long n = ok.Sum(j => Frames.Estimate(j.Info, s));
                long bytes = ok.Sum(j => Frames.Estimate(j.Info, s)
                    * Imaging.EstimateBytes(j.Info.Width, j.Info.Height, s.FrameFormat, s.FrameQuality));
                sum = "동영상 " + jobs.Count + "개 · 예상 " + n.ToString("N0") + "장 · 약 " + Ui.SizeText(bytes);
            }
            sumLabel.Text = sum;
            if (!running)
            {
                int done = jobs.Count(j => j.State == JobState.Done);
                int failed = jobs.Count(j => j.State == JobState.Failed);
                status.Text = "동영상 " + jobs.Count + "개"
                    + (done > 0 ? " · 완료 " + done : "")
                    + (failed > 0 ? " · 열 수 없음 " + failed : "")
                    + (probeTotal > 0 ? " · 정보 읽는 중 " + Math.Min(probeDone, probeTotal).ToString("N0") + "/" + probeTotal.ToString("N0") : "")
                    + (skippedNote != null ? " · " + skippedNote : "");
                // While a scan is still running, the "checking files" text replaces the whole
                // summary.
                if (adding > 0) status.Text = "파일을 확인하는 중…";
            }
        }

        private void List_MouseClick(object sender, MouseEventArgs e)
        {
            ListViewHitTestInfo h = list.HitTest(e.Location);
            if (h.Item == null || h.SubItem == null) return;
            // The clicked column is found from the hit sub-item's position in the row.
            int col = h.Item.SubItems.IndexOf(h.SubItem);
            var job = (Job)h.Item.Tag;
            if (col == 5 && job.State == JobState.Failed && job.Info != null
                && (job.Info.ErrorKind == VideoErrorKind.Hevc || job.Info.ErrorKind == VideoErrorKind.Vp9
                    || job.Info.ErrorKind == VideoErrorKind.Av1))
            {
                CodecHelp.Show(this, job.Info.ErrorKind);   // 상태 줄에 적힌 "안내"를 누르면 설치 도움을 안내
                return;
            }
            // Only the last column removes a row. A running job is never removed, and waiting jobs
            // are kept while a batch runs because the batch still holds them.
            if (col != 6) return;                           // ✕ 줄을 눌렀을 때만 지운다
            if (job.State == JobState.Running) return;
            if (running && job.State == JobState.Wait) return;

            jobs.Remove(job);
            list.Items.Remove(job.Item);
            UpdateStatus();
            UpdateExample();
            UpdateEstimate();
            ScheduleMini();
        }

        private void RemoveSelected()
        {
            if (running) return;
            // The selection is copied first, because removing items changes SelectedItems during
            // the loop.
            foreach (ListViewItem it in list.SelectedItems.Cast<ListViewItem>().ToList())
            {
                jobs.Remove((Job)it.Tag);
                list.Items.Remove(it);
            }
            UpdateStatus();
            UpdateExample();
            UpdateEstimate();
            ScheduleMini();
        }

        /// <summary>정보 읽기를 끊는다 (목록을 지울 때).</summary>
        private void ResetProbes()
        {
            // Reads already in flight keep running. Their generation no longer matches, so they do
            // not touch the counters or pump more, and they skip the cleared jobs.
            probeQueue.Clear();
            probeGen++;
            probing = 0;
            probeTotal = probeDone = 0;
        }

        private void ClearList()
        {
            if (running) return;
            jobs.Clear();
            list.Items.Clear();
            ResetProbes();
            skippedNote = null;
            UpdateStatus();
            UpdateExample();
            UpdateEstimate();
            ScheduleMini();
        }

        // ---- 시작 메뉴

        private void RefreshMenuState()
        {
            bool reg = StartMenu.IsRegistered;
            btnStart.Look = reg ? ButtonLook.Registered : ButtonLook.Accent;
            tip.SetToolTip(btnStart, (reg ? "등록되어 있습니다. " : "")
                + "시작 메뉴 [Welvirel Works] 폴더에 바로 가기를 만듭니다");
            // Unregistering is possible only while registered and no batch is running.
            btnStartUn.Enabled = reg && !running;
        }

        private void DoStartMenu(bool on)
        {
            try
            {
                // Any exception from registering or unregistering is shown as a warning that
                // includes its message, and the button look is left as it was.
                if (on) StartMenu.Register(); else StartMenu.Unregister();
                RefreshMenuState();
                MessageBox.Show(this, on
                    ? "시작 메뉴에 등록했습니다.\n시작 → [Welvirel Works] → [Iz Video Capture]\n\n이 실행 파일을 다른 곳으로 옮기면 다시 등록하세요."
                    : "시작 메뉴에서 해제했습니다.",
                    "Iz Video Capture", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception e)
            {
                MessageBox.Show(this, "시작 메뉴 " + (on ? "등록" : "해제") + "에 실패했습니다.\n" + e.Message,
                    "Iz Video Capture", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // ---- 미리 보기 창 열기

        private void OpenPreview()
        {
            if (running) return;
            Job job = FocusJob();
            if (job == null) { MessageBox.Show(this, "동영상을 먼저 넣어 주세요.", "Iz Video Capture", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (!job.Openable)
            {
                // For the three codec kinds the codec help opens instead of a message.
                if (job.Info != null && (job.Info.ErrorKind == VideoErrorKind.Hevc || job.Info.ErrorKind == VideoErrorKind.Vp9
                                         || job.Info.ErrorKind == VideoErrorKind.Av1))
                { CodecHelp.Show(this, job.Info.ErrorKind); return; }
                // Without details yet the user is asked to try again shortly; otherwise the read
                // error is shown.
                MessageBox.Show(this, job.Info?.Error ?? "동영상 정보를 읽는 중입니다. 잠시 뒤에 다시 눌러 주세요.",
                    "Iz Video Capture", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The preview dialog gets the shared settings, so current controls are copied in and
            // saved first.
            UiToSettings();
            settings.Save();
            using (var f = new PreviewForm(settings, job.Path, job.Info))
                f.ShowDialog(this);
        }

        // ---- 만들기

        private async void StartRun()
        {
            UiToSettings();
            int tab = tabs.SelectedIndex;
            // Validation runs before any waiting: a fixed folder must be chosen, and on the frame
            // tab the range text must parse.
            if (tab == 0 && settings.SheetSave == SaveMode.Fixed && settings.SheetDir.Length == 0)
            { MessageBox.Show(this, "시트를 저장할 지정 폴더를 고르세요.", "Iz Video Capture", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (tab == 1)
            {
                string bad = Frames.CheckRangeText(settings);
                if (bad != null) { MessageBox.Show(this, bad, "Iz Video Capture", MessageBoxButtons.OK, MessageBoxIcon.Warning); txtFrom.Focus(); return; }
                if (settings.FrameSave == SaveMode.Fixed && settings.FrameDir.Length == 0)
                { MessageBox.Show(this, "프레임을 저장할 지정 폴더를 고르세요.", "Iz Video Capture", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            }

            // 정보를 아직 읽는 중이면 잠시 기다린 뒤 만든다 (누르자마자 '못 엽니다'가 나오지 않도록)
            // 기다리는 동안은 단추를 꺼서 두 번째 실행이 시작되지 않게 한다
            if (jobs.Any(j => j.Info == null))
            {
                status.Text = "동영상 정보를 읽는 중입니다…";
                btnGo.Enabled = false;
                for (int i = 0; i < 100 && jobs.Any(j => j.Info == null); i++)
                    await Task.Delay(100);
                btnGo.Enabled = true;
            }
            var todo = jobs.Where(j => j.Openable).ToList();
            if (todo.Count == 0)
            {
                MessageBox.Show(this, jobs.Count == 0 ? "동영상 파일을 넣어 주세요." : "열 수 있는 동영상이 없습니다.",
                    "Iz Video Capture", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Background work uses this clone, so control values read later cannot change a run in
            // progress.
            Settings snap = settings.Clone();
            long total = tab == 1 ? todo.Sum(j => Frames.Estimate(j.Info, snap)) : 0;
            // Above 5,000 frames the user confirms, with No as the default button.
            if (tab == 1 && total > 5000)
            {
                long bytes = todo.Sum(j => Frames.Estimate(j.Info, snap) * Imaging.EstimateBytes(j.Info.Width, j.Info.Height, snap.FrameFormat, snap.FrameQuality));
                if (MessageBox.Show(this, "약 " + total.ToString("N0") + "장 · " + Ui.SizeText(bytes)
                    + "을 저장합니다.\n시간이 오래 걸리고 디스크를 많이 씁니다. 계속할까요?\n\n([초당 N장]으로 장수를 줄일 수 있습니다)",
                    "Iz Video Capture", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            }
            settings.Save();
            SetRunning(true);
            cts = new CancellationTokenSource();
            var outs = new List<string>();
            int done = 0, fail = 0;
            long framesDone = 0;
            // 진행 막대는 모든 동영상을 합친 전체 분량으로 잡는다
            progBar.Maximum = tab == 0 ? Math.Max(1, todo.Count * 100) : (int)Math.Max(1, Math.Min(int.MaxValue, total));
            progBar.Value = 0;
            int jobIndex = 0;

            foreach (Job job in todo)
            {
                // Cancellation is checked between videos; a video in progress stops through its
                // token.
                if (cts.IsCancellationRequested) break;
                job.State = JobState.Running;
                job.Note = tab == 0 ? "만드는 중" : "저장 중";
                UpdateItem(job);
                var token = cts.Token;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // A copy of the index is captured, since jobIndex changes before later progress
                // callbacks run.
                int idx = jobIndex;
                // before is the number of frames saved by earlier videos and offsets this video's
                // progress. expected is passed to Frames.Save as its total.
                long before = framesDone, expected = tab == 1 ? Frames.Estimate(job.Info, snap) : 0;
                try
                {
                    if (tab == 0)
                    {
                        // The progress callback runs on the worker thread and is posted to the UI
                        // thread with BeginInvoke. i is the zero-based cell index and n the cell
                        // count.
                        string dst = await Task.Run(() => Sheet.Make(job.Path, snap, (i, n) =>
                            BeginInvoke((Action)(() =>
                            {
                                job.Note = "만드는 중 " + Math.Min(i + 1, n) + "/" + n + "칸";
                                UpdateItem(job);
                                // For example, the second video (idx 1) at cell i = 5 of n = 20
                                // gives 100 + 25 = 125.
                                progBar.Value = Math.Min(progBar.Maximum, idx * 100 + (n == 0 ? 0 : i * 100 / n));
                                status.Text = Path.GetFileName(job.Path) + " · " + Math.Min(i + 1, n) + "/" + n + "칸";
                            }))
                        , token));
                        outs.Add(dst);
                        job.Note = "시트 1장 · " + sw.Elapsed.TotalSeconds.ToString("0.0") + "초";
                    }
                    else
                    {
                        FramesResult r = await Task.Run(() => Frames.Save(job.Path, snap, expected, (n, exp) =>
                        {
                            // Progress is posted only on every third frame and on the last, to
                            // avoid flooding the UI thread.
                            if (n % 3 != 0 && n != exp) return;
                            BeginInvoke((Action)(() =>
                            {
                                job.Note = "저장 중 " + n.ToString("N0") + "/" + exp.ToString("N0") + "장";
                                UpdateItem(job);
                                progBar.Value = (int)Math.Min(progBar.Maximum, before + n);
                                status.Text = Path.GetFileName(job.Path) + " · 저장 중 " + n.ToString("N0") + "/" + exp.ToString("N0") + "장" + Remain(sw, n, exp);
                            }));
                        }, token));
                        // The actual saved count, not the estimate, becomes the next video's
                        // offset.
                        framesDone = before + r.Saved;
                        // A trailing separator marks the entry as a folder, which OpenResult uses
                        // to tell folders from sheet files.
                        if (r.Dir != null) outs.Add(r.Dir + Path.DirectorySeparatorChar);
                        job.Note = r.Saved.ToString("N0") + "장 저장 · " + sw.Elapsed.TotalSeconds.ToString("0.0") + "초";
                    }
                    job.State = JobState.Done;
                    done++;
                }
                catch (OperationCanceledException) { job.State = JobState.Stopped; }
                catch (Exception e) { job.State = JobState.Failed; job.Note = Imaging.ErrorText(e); fail++; }
                jobIndex++;
                // After each sheet the bar jumps to the end of that video's 100-unit share.
                if (tab == 0) progBar.Value = Math.Min(progBar.Maximum, jobIndex * 100);
                UpdateItem(job);
            }

            // Any job still marked running is set to stopped.
            foreach (Job job in jobs.Where(j => j.State == JobState.Running)) { job.State = JobState.Stopped; UpdateItem(job); }
            bool stopped = cts.IsCancellationRequested;
            SetRunning(false);
            UpdateStatus();
            // The final status replaces the summary from UpdateStatus. When exactly one output
            // exists, its path is appended without a trailing separator.
            status.Text = "동영상 " + todo.Count + "개 중 " + done + "개 완료"
                + (fail > 0 ? " · 실패 " + fail : "")
                + (stopped ? " · 멈춤" : "")
                + (outs.Count == 1 ? " · " + outs[0].TrimEnd(Path.DirectorySeparatorChar) : "");

            if (settings.OpenFolder && outs.Count > 0) OpenResult(outs);
        }

        private static string Remain(System.Diagnostics.Stopwatch sw, long n, long exp)
        {
            // No estimate before 5 frames or once the expected count is reached. Otherwise it
            // extrapolates linearly: 10 s for 50 of 200 frames → 0.2 s × 150 = 30 s.
            if (n < 5 || exp <= n) return "";
            double left = sw.Elapsed.TotalSeconds / n * (exp - n);
            return left < 1 ? "" : " · 남은 시간 약 " + LenText(left);
        }

        private static void OpenResult(IList<string> outs)
        {
            var dirs = outs.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // One existing file, a single sheet, opens Explorer with that file selected. Any
            // failure to start Explorer is ignored.
            if (dirs.Count == 1 && File.Exists(dirs[0]))
            {
                // 시트는 만든 파일을 고른 채 연다
                try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + dirs[0] + "\""); } catch { }
                return;
            }
            // Folder entries lose their trailing separator and file entries become their folder.
            // Duplicates are removed again after the mapping.
            Ui.OpenFolders(dirs
                .Select(p => p.EndsWith(Path.DirectorySeparatorChar.ToString()) ? p.TrimEnd(Path.DirectorySeparatorChar) : Path.GetDirectoryName(p))
                .Distinct(StringComparer.OrdinalIgnoreCase));
        }

        private void SetRunning(bool on)
        {
            running = on;
            Ui.SetStopLook(btnGo, on, tabs.SelectedIndex == 0 ? "시트 만들기" : "프레임 저장");
            progBar.Visible = on;
            example.Visible = !on;
            // Every control inside both tab pages is disabled during a run. The tab strip stays
            // enabled so the page stays visible, and OnSelectingTab blocks switching.
            foreach (TabPage tp in tabs.TabPages)
                foreach (Control c in tp.Controls) c.Enabled = !on;
            tabs.Enabled = true;
            btnAdd.Enabled = btnClear.Enabled = btnStart.Enabled = !on;
            btnStartUn.Enabled = !on && StartMenu.IsRegistered;
            chkOpen.Enabled = !on;
            if (!on)
            {
                // Re-enabling everything would ignore option choices, so the per-option enabled
                // states and the button text are recomputed after a run.
                SheetChanged(); FrameChanged();
                UpdateGoText();
            }
        }

        private void OnSelectingTab(object sender, TabControlCancelEventArgs e)
        {
            if (running) e.Cancel = true;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Attached here rather than in Build, and it cancels tab switches while a batch runs.
            tabs.Selecting += OnSelectingTab;
            FitTabs();
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            FitColumns();
            // Columns and the tab row are fitted again now that handles and final sizes exist.
            FitTabs();
            // 실행 파일이 옮겨졌으면 바로 가기를 고친다 — 창이 뜬 뒤에 한다
            BeginInvoke((Action)(() => { StartMenu.FixIfMoved(); if (!IsDisposed) RefreshMenuState(); }));
            if (Environment.GetEnvironmentVariable("IZ_TEST_AUTORUN") == "1")
            {
                // Test path: waits up to 300 × 100 ms = 30 s while anything is still loading, but
                // at most 3 s if the list is still empty.
                for (int i = 0; i < 300 && (Loading || (jobs.Count == 0 && i < 30)); i++) await Task.Delay(100);
                StartRun();
                return;
            }
            if (Environment.GetEnvironmentVariable("IZ_TEST_PREVIEW") == "1")
            {
                for (int i = 0; i < 300 && (Loading || (jobs.Count == 0 && i < 30)); i++) await Task.Delay(100);
                OpenPreview();
                return;
            }
            // The daily update check runs only when neither test path was taken; its result is
            // shown only if the window is still open.
            string news = await UpdateCheck.DailyAsync();
            if (news != null && !IsDisposed) Ui.ShowNewVersion(this, news);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (running)
            {
                // Closing during a batch asks first. No cancels the close; Yes cancels the batch
                // and continues.
                if (MessageBox.Show(this, (tabs.SelectedIndex == 0 ? "시트를 만드는" : "프레임을 저장하는") + " 중입니다. 멈추고 닫을까요?",
                    "Iz Video Capture", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                { e.Cancel = true; return; }
                cts?.Cancel();
            }
            // Any preview render still running is told to stop, so its result is disposed.
            miniCts?.Cancel();
            UiToSettings();
            // When maximized or minimized, RestoreBounds holds the normal-state rectangle, so that
            // is what gets saved.
            Rectangle b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            settings.WinX = b.X; settings.WinY = b.Y; settings.WinW = b.Width; settings.WinH = b.Height;
            settings.WinMax = WindowState == FormWindowState.Maximized;
            settings.Save();
            base.OnFormClosing(e);
        }
    }
}
