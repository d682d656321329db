/*
 * The main settings window builds a two-column grid of tweak check boxes and a checkable list of
 * startup programs. It changes the system only for rows whose check differs from the value last
 * read. ReadAll collects a Snapshot on a background thread, stores it in isOn, changed and items,
 * and then syncs every check while the filling flag is set. After that, each user click repaints
 * its row and recomputes the pending summary. DoApply and DoRestoreAll pass a change list to
 * Engine through Work, which sets busy and disables the body until the job ends. Finish then
 * re-reads, shows the results, and can relaunch the program elevated with a pending file that
 * ApplyPendingFile replays after the first read. Window bounds come from Settings in the
 * constructor and are written back in OnFormClosing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace WinTweak
{
    // 메인 창.
    // 위에서부터: 안내 줄 / 바꿀 수 있는 설정 / 시작 할 때 같이 켜지는 프로그램 / 단추 줄.
    //
    // 이 창이 지키는 것 하나: [적용]을 누르기 전에는 아무것도 바뀌지 않는다.
    // 체크 화면을 시작할 때 읽은 값과 맞추고, [적용]을 누르면 다른 줄만 바꾼다.
    internal class MainForm : Form
    {
        // 설계 기준 크기 (작업 영역보다 크면 FitToScreen에서 줄인다)
        static readonly Size Design = new Size(820, 860);
        /// <summary>
        /// Holds the saved window bounds: the constructor reads them and OnFormClosing writes and
        /// saves them.
        /// </summary>
        readonly Settings settings;
        /// <summary>
        /// True when this window was started to replay the pending file; OnShown checks it only
        /// after the first read has finished.
        /// </summary>
        readonly bool applyPending;
        readonly ToolTip tip = new ToolTip();

        /// <summary>
        /// The order of this list sets the row order inside each group and the order of tweak
        /// changes in Pending.
        /// </summary>
        readonly List<Tweak> tweaks = Tweaks.All();
        /// <summary>
        /// Filled by TweakGroup, keyed by the Tweak reference; ReadAll, PaintRow and Pending index
        /// it for every tweak in the loops they run.
        /// </summary>
        readonly Dictionary<Tweak, (CheckBox box, Pill pill)> rows = new Dictionary<Tweak, (CheckBox, Pill)>();
        /// <summary>
        /// Replaced as a whole by ReadAll; each startup row in the list keeps one of these objects
        /// in its Tag, and placeholder rows keep none.
        /// </summary>
        List<StartupItem> items = new List<StartupItem>();
        /// <summary>
        /// Failure lines from the last Finish, each "key: error", handed to the report dialog by
        /// OpenReport.
        /// </summary>
        readonly List<string> lastFails = new List<string>();

        // 체크 화면을 시작할 때 읽은 현재 값과 "바꾸기 전" 저장 여부
        Dictionary<Tweak, bool> isOn = new Dictionary<Tweak, bool>();
        /// <summary>
        /// Per available tweak, whether an original value is stored; UpdatePending counts the true
        /// entries to decide whether [모두 원래대로] is enabled.
        /// </summary>
        Dictionary<Tweak, bool> changed = new Dictionary<Tweak, bool>();

        bool filling;      // 체크 화면을 채우는 동안 CheckedChanged를 무시한다
        bool ready;        // 첫 읽기가 끝나기 전에는 목록 체크 변화를 무시한다
        /// <summary>
        /// Set once the first ReadAll has filled the screen; until then check handlers, PendingText
        /// and UpdatePending do nothing.
        /// </summary>
        bool loaded;
        /// <summary>
        /// Set by ReadAll and Work while they run; it stops both from starting twice, keeps Apply
        /// and Restore disabled, and makes a user close be refused.
        /// </summary>
        bool busy;

        // 설정 묶음 두 열. 작업하는 동안 통째로 막는다.
        Control body;
        /// <summary>
        /// The row checks mirror StartupItem.Enabled after each read; a row whose check differs
        /// from its item becomes a pending change.
        /// </summary>
        ListView list;
        /// <summary>
        /// Shows the pending summary, and also the loading and working messages written by
        /// ShowLoading and Work.
        /// </summary>
        Label pendingHead;
        Label pendingHint;
        Button btnRestore, btnReload, btnHelp;
        Button btnStartUn, btnClean;       // 아래 단추 줄: 시작 메뉴 해제, PC 청소
        RoundButton btnReport;
        /// <summary>
        /// RefreshStartMenu switches its Look to show whether the start menu entry already exists.
        /// </summary>
        RoundButton btnStart;
        RoundButton btnApply;
        /// <summary>
        /// Spring label showing counts of changed items and disabled startup programs, rewritten by
        /// UpdatePending.
        /// </summary>
        ToolStripStatusLabel status;

        /// <summary>
        /// Builds the controls, restores the saved bounds, scales the list for DPI and shows a
        /// loading placeholder; the real read waits until OnShown.
        /// </summary>
        public MainForm(Settings s, bool applyPending)
        {
            settings = s;
            this.applyPending = applyPending;
            // Layout is suspended around Build so the whole control tree is laid out once by
            // PerformLayout instead of after each Add.
            SuspendLayout();
            Ui.AutoScale(this);
            Text = "Win Tweak " + AppInfo.VersionText + (Reg.IsAdmin ? " (관리자)" : "");
            Icon = AppInfo.AppIcon;
            Font = Ui.Font;
            BackColor = Color.FromArgb(243, 243, 243);
            // Design size is the starting point only; saved bounds below can replace it and
            // FitToScreen can shrink it.
            ClientSize = Design;
            MinimumSize = new Size(760, 760);
            StartPosition = FormStartPosition.CenterScreen;

            Build();

            ResumeLayout(false);
            PerformLayout();

            // FormClosing에서 모양을 저장했으니 다시 켤 때 그 자리에 연다
            if (s.WinW > 0 && s.WinH > 0)
            {
                var r = new Rectangle(s.WinX, s.WinY, s.WinW, s.WinH);
                // Saved bounds are used only if some screen's working area overlaps them, for
                // example not when the saved spot is on a monitor that is no longer attached;
                // otherwise the window stays centered at design size.
                if (Screen.AllScreens.Any(sc => sc.WorkingArea.IntersectsWith(r)))
                {
                    StartPosition = FormStartPosition.Manual;
                    Bounds = r;
                }
                // Maximized state is restored even when the saved rectangle was rejected.
                if (s.WinMax) WindowState = FormWindowState.Maximized;
            }
            // 배율만큼 목록 열 너비를 키운다
            float k = Ui.DpiScale(this);
            if (k != 1f)
            {
                foreach (ColumnHeader c in list.Columns) c.Width = (int)(c.Width * k);
            }
            // 줄 높이를 글씨 크기에 맞춘다 — 배율에서 글씨가 잘리지 않게
            list.SmallImageList = new ImageList { ImageSize = new Size(1, (int)(22f * k)) };
            // When Shot.On is set, the window keeps its design size and FitToScreen is skipped.
            if (!Shot.On) FitToScreen();
            Shot.Attach(this, Design);

            // The placeholder goes in before the window is shown; RefreshStartMenu does not need
            // the read, so the start menu buttons are correct from the start.
            ShowLoading();
            RefreshStartMenu();
        }

        /// <summary>
        /// Creates every control and assigns the fields that later code uses (list, pendingHead,
        /// btnApply and the others), so it must run before any of them is touched.
        /// </summary>
        void Build()
        {
            // 바깥 틀: 한 열짜리 TableLayout. 안쪽 가로 폭은 창 폭에 함께 늘어난다(여백 12px).
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(12, 8, 12, 4) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Root is added before the status strip and brought to the front at the end of Build,
            // so the strip docks at the bottom edge first and root fills what is left.
            Controls.Add(root);

            // 창 크기를 바꾸는 꼭짓점(그립)이 있는 상태 표시줄
            var bar = new StatusStrip { SizingGrip = true };
            if (Shot.On) bar.Font = Ui.Small;
            // Spring lets the one label take the whole strip width so long status texts are not
            // cut at a fixed size.
            status = new ToolStripStatusLabel("") { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            bar.Items.Add(status);
            Controls.Add(bar);

            // 안내 줄: 왼쪽은 남는 폭을 쓰고, 오른쪽에 윈도우 이름을 둔다
            var intro = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true, Margin = new Padding(0, 0, 0, 6) };
            intro.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            intro.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            intro.Controls.Add(new Label { Text = "체크하고 [적용]을 누르면 바뀝니다. 체크를 풀고 [적용]을 누르면 바꾸기 전 상태로 돌아갑니다.",
                AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Color.FromArgb(60, 60, 60) }, 0, 0);
            intro.Controls.Add(new Label { Text = Win.ShortName,
                AutoSize = true, Anchor = AnchorStyles.Right, ForeColor = AppInfo.Dim, Font = Ui.Small }, 1, 0);

            // 본문: 설정 묶음을 두 열로 늘어놓는다.
            // 왼쪽이 1·2·3, 오른쪽이 5 → 6 → 알아 두실 것.
            var cols = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true, Margin = new Padding(0) };
            cols.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            cols.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            var left = Stack();
            var right = Stack();
            left.Margin = new Padding(0, 0, 7, 0);
            right.Margin = new Padding(7, 0, 0, 0);
            // Group 4 is not a tweak column: its name titles the startup program box below, so
            // only 1, 2, 3, 5 and 6 get check box groups.
            foreach (int g in new[] { 1, 2, 3 }) left.Controls.Add(TweakGroup(g));
            right.Controls.Add(TweakGroup(5));
            right.Controls.Add(TweakGroup(6));
            right.Controls.Add(NotesGroup());
            cols.Controls.Add(left, 0, 0);
            cols.Controls.Add(right, 1, 0);

            // 시작 프로그램 묶음: 남는 높이를 채운다
            var startGroup = new GroupBox { Text = Tweaks.GroupNames[4] + " (PC를 켤 때 같이 켜짐 · 체크를 풀면 안 켜짐)",
                Dock = DockStyle.Fill, Padding = new Padding(10, 6, 10, 4), Margin = new Padding(0, 2, 0, 6) };
            list = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
                HideSelection = true, CheckBoxes = true, HeaderStyle = ColumnHeaderStyle.Nonclickable,
                BorderStyle = BorderStyle.FixedSingle
            };
            list.Columns.Add("켬", 40);
            list.Columns.Add("프로그램", 240);
            list.Columns.Add("회사", 160);
            list.Columns.Add("등록 위치", 140);
            list.Columns.Add("상태", 160);
            // Ignores check events raised while ReadAll or ApplyPendingFile fill the list and
            // before the first read completes, so only user clicks repaint the row and refresh the
            // summary.
            list.ItemChecked += (s, e) => { if (!filling && ready && e.Item != null) { PaintItem(e.Item); UpdatePending(); } };
            // Each resize gives the status column whatever width the other four leave.
            list.Resize += (s, e) => FitColumns();

            // 목록 아래 안내 한 줄
            var note = new Panel { Dock = DockStyle.Bottom, Height = 20 };
            note.Controls.Add(new Label
            {
                Text = "작업 관리자 [시작 앱]과 같은 방식이라 거기서도 똑같이 보입니다",
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, ForeColor = AppInfo.Gray, Font = Ui.Small
            });
            startGroup.Controls.Add(list);
            startGroup.Controls.Add(note);

            // 아래 단추 줄 — 가운데 칸이 남는 폭을 채워 왼쪽 단추들과 오른쪽 시작 메뉴 단추를 나눈다
            var bottom = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 9, AutoSize = true, Margin = new Padding(0, 0, 0, 6) };
            // Column 5 stays empty and takes all spare width, pushing the start menu label and its
            // two buttons to the right edge.
            for (int i = 0; i < 9; i++) bottom.ColumnStyles.Add(i == 5 ? new ColumnStyle(SizeType.Percent, 100) : new ColumnStyle(SizeType.AutoSize));

            btnRestore = Btn("모두 원래대로", 112); btnRestore.Click += (s, e) => DoRestoreAll();
            tip.SetToolTip(btnRestore, "이 프로그램으로 바꾼 것을 모두 바꾸기 전 상태로 돌립니다");
            // A reload resyncs every check with the system, so any unapplied checks are thrown
            // away.
            btnReload = Btn("다시 읽기", 92); btnReload.Click += async (s, e) => await ReadAll();
            tip.SetToolTip(btnReload, "윈도우 설정에서 직접 바꾼 것도 다시 읽어 체크에 보여 줍니다 (적용 대기는 지워짐)");
            btnClean = Btn("PC 청소", 84);
            btnClean.Click += (s, e) =>
            {
                using (var f = new CleanForm())
                    f.ShowDialog(this);
            };
            tip.SetToolTip(btnClean, "임시 파일·브라우저 캐시·휴지통 등을 지워 공간을 비웁니다 (지운 파일은 되돌릴 수 없음)");
            btnHelp = Btn("사용법", 72); btnHelp.Click += (s, e) => Ui.OpenUrl(AppInfo.HowtoUrl);
            tip.SetToolTip(btnHelp, "홈페이지에서 사용법을 봅니다");
            // The report button is not in Work's disable list, so it stays usable while a job
            // runs.
            btnReport = Ui.OutlineButton("오류 신고", 88); btnReport.Click += (s, e) => OpenReport();
            tip.SetToolTip(btnReport, "문제가 있으면 알려 주세요 (파일 첨부 가능)");
            var startLabel = new Label { Text = "시작 메뉴", AutoSize = true, Anchor = AnchorStyles.Right, Margin = new Padding(3, 0, 6, 0) };
            btnStart = new RoundButton
            {
                Text = "등록", Size = new Size(64, 28), Margin = new Padding(0, 0, 6, 0)
            };
            btnStart.Click += (s, e) => DoStartMenu(true);
            btnStartUn = Btn("해제", 64); btnStartUn.Margin = new Padding(0); btnStartUn.Click += (s, e) => DoStartMenu(false);

            bottom.Controls.Add(btnRestore, 0, 0);
            bottom.Controls.Add(btnReload, 1, 0);
            bottom.Controls.Add(btnClean, 2, 0);
            bottom.Controls.Add(btnHelp, 3, 0);
            bottom.Controls.Add(btnReport, 4, 0);
            bottom.Controls.Add(startLabel, 6, 0);
            bottom.Controls.Add(btnStart, 7, 0);
            bottom.Controls.Add(btnStartUn, 8, 0);

            // 맨 아래 줄 — 로고 / 적용 대기 안내(남는 폭) / [적용]
            var statusRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, AutoSize = true, Margin = new Padding(0, 2, 0, 0) };
            statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            var logo = Ui.LogoBox(tip, 50);
            logo.Margin = new Padding(0, 0, 20, 0);

            var pendingBox = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false,
                Anchor = AnchorStyles.Left, Margin = new Padding(0) };
            pendingHead = new Label { AutoSize = true, Font = Ui.Bold, Margin = new Padding(0, 0, 0, 4) };
            pendingHint = new Label { AutoSize = true, ForeColor = AppInfo.Dim, Font = Ui.Small, Margin = new Padding(1, 0, 0, 0) };
            pendingBox.Controls.Add(pendingHead);
            pendingBox.Controls.Add(pendingHint);

            // Starts disabled by ShowLoading; UpdatePending enables it only when there is a
            // pending change and nothing is busy.
            btnApply = Ui.AccentButton("적용");
            btnApply.Click += (s, e) => DoApply();

            statusRow.Controls.Add(logo, 0, 0);
            statusRow.Controls.Add(pendingBox, 1, 0);
            statusRow.Controls.Add(btnApply, 2, 0);

            // 안내 줄·본문·단추 줄은 내용 높이만큼 쓰고, 시작 프로그램 목록이 남는 높이를 쓴다
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            body = cols;
            root.Controls.Add(intro, 0, 0);
            root.Controls.Add(cols, 0, 1);
            root.Controls.Add(startGroup, 0, 2);
            root.Controls.Add(bottom, 0, 3);
            root.Controls.Add(statusRow, 0, 4);
            root.BringToFront();
        }

        // 두 열 중 한 쪽. 설정 묶음을 위에서 아래로 쌓는다.
        static FlowLayoutPanel Stack() => new FlowLayoutPanel
            { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Fill };

        // 설정 묶음 하나. 번호에 맞는 줄을 체크 상자로 늘어놓는다.
        GroupBox TweakGroup(int group)
        {
            // Group 6 gets an administrator note in its title.
            var g = Group(Tweaks.GroupNames[group] + (group == 6 ? " (관리자 권한 필요)" : ""));
            // Group always puts a single flow panel as the box's first child, which this cast
            // picks up.
            var flow = (FlowLayoutPanel)g.Controls[0];

            foreach (Tweak t in tweaks.Where(x => x.Group == group))
            {
                var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 1, 0, 1) };
                var box = new CheckBox
                {
                    Text = t.Text, AutoSize = true, Margin = new Padding(0, 3, 4, 3),
                    Enabled = t.Available
                };
                row.Controls.Add(box);
                // Unavailable tweaks show their NotAvailable text in gray instead of the normal
                // note; a zero-length text adds no label.
                string note = t.Available ? t.Note : t.NotAvailable;
                if (note.Length > 0)
                    row.Controls.Add(new Label
                    {
                        Text = note, AutoSize = true, ForeColor = t.Available ? AppInfo.Dim : AppInfo.Gray,
                        Font = Ui.Small, Margin = new Padding(0, 6, 4, 0)
                    });
                // The pill stays hidden until PaintRow finds that the check differs from the read
                // value.
                var pill = new Pill { Visible = false };
                row.Controls.Add(pill);

                box.CheckedChanged += (s, e) =>
                {
                    // Returns during programmatic fills and before the first read, so checks set
                    // from read values are not treated as user edits.
                    if (filling || !loaded) return;
                    // 같은 Exclusive 묶음의 줄은 하나만 켤 수 있다 — 다른 줄의 체크를 푼다
                    if (box.Checked && t.Exclusive != null)
                        foreach (Tweak other in tweaks.Where(x => !ReferenceEquals(x, t) && x.Exclusive == t.Exclusive && rows[x].box.Checked))
                        {
                            filling = true;
                            rows[other].box.Checked = false;
                            filling = false;
                            PaintRow(other);
                        }
                    PaintRow(t);
                    UpdatePending();
                };
                // Ids without a case in Tip get a null tooltip text.
                tip.SetToolTip(box, Tip(t));

                rows[t] = (box, pill);
                flow.Controls.Add(row);
            }
            return g;
        }

        // 체크 상자에 올리는 설명
        static string Tip(Tweak t)
        {
            // Looks up the tooltip by Tweak.Id; any id not listed falls to the default and returns
            // null.
            switch (t.Id)
            {
                case "menu_classic": return "윈도우 11의 짧은 우클릭 메뉴 대신 [추가 옵션 표시]를 누르지 않아도 전체 메뉴가 바로 보입니다";
                case "exp_thispc": return "탐색기를 열면 '홈' 대신 '내 PC'(드라이브 목록)가 먼저 보입니다";
                case "tb_search": return "작업 표시줄의 긴 검색 상자를 돋보기 단추 하나로 줄입니다";
                case "ad_start": return "시작 메뉴 아래 '추천'(최근 파일·앱 추천)을 끕니다";
                case "ad_suggest": return "시작 메뉴와 설정 앱에 뜨는 앱 설치 추천을 끕니다";
                case "ad_onedrive": return "탐색기 위쪽에 뜨는 OneDrive·Microsoft 365 안내를 끕니다";
                case "tb_seconds": return "작업 표시줄 오른쪽 아래 시계에 초까지 보입니다(윈도우 11 23H2 이상)";
                case "dns_google": return "사용 중인 네트워크의 DNS를 구글(8.8.8.8, 8.8.4.4)로 바꿉니다. 체크를 풀면 바꾸기 전 DNS(자동이었으면 자동)로 돌아갑니다";
                case "dns_cloudflare": return "사용 중인 네트워크의 DNS를 클라우드플레어(1.1.1.1, 1.0.0.1)로 바꿉니다. 체크를 풀면 바꾸기 전 DNS(자동이었으면 자동)로 돌아갑니다";
                case "kb_f1": return "모든 프로그램에서 F1(도움말) 키가 눌리지 않게 합니다. PC를 다시 시작하면 적용되고, 체크를 풀고 다시 시작하면 돌아옵니다";
                case "kb_caps_off": return "Caps Lock 키를 눌러도 아무 일도 안 일어나게 합니다(잘못 눌러 대문자가 되는 것 방지). PC를 다시 시작하면 적용";
                case "kb_caps_han": return "Caps Lock 키를 한/영 전환 키로 씁니다. PC를 다시 시작하면 적용";
                case "kb_ralt_han": return "한/영 키가 없는 키보드에서 오른쪽 Alt를 한/영 키로 씁니다. PC를 다시 시작하면 적용";
                case "kb_insert_off": return "Insert 키를 꺼서 잘못 눌러 글자를 덮어쓰는 일을 막습니다. PC를 다시 시작하면 적용";
                case "desk_hide": return "바탕화면 아이콘을 모두 숨깁니다(파일은 그대로). 체크를 풀면 다시 보입니다";
                case "desk_hotkey": return "Ctrl+Alt+D를 누를 때마다 바탕화면 아이콘을 숨기거나 보입니다. 이 프로그램을 켜 두지 않아도 됩니다(시작 메뉴 바로 가기 단축키)";
                default: return null;
            }
        }

        // 오른쪽 열 맨 아래의 안내 묶음
        GroupBox NotesGroup()
        {
            // Builds the legend box; its rows are fixed text and do not change with state.
            var g = Group("알아 두실 것");
            var flow = (FlowLayoutPanel)g.Controls[0];

            // head는 머리글(진한 색, 없으면 빈 칸), text는 본문 — 머리글이 없으면 본문을 들여 쓴다
            void Line(string head, string text, Color headColor)
            {
                var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 0, 2) };
                // A row with an empty head has no bold label, and its text is indented 12 px so it
                // lines up under the previous row's text.
                if (head.Length > 0)
                    row.Controls.Add(new Label { Text = head, AutoSize = true, Font = Ui.Bold,
                        ForeColor = headColor, Margin = new Padding(0, 0, 4, 0) });
                row.Controls.Add(new Label { Text = text, AutoSize = true,
                    ForeColor = Color.FromArgb(70, 70, 70), Margin = new Padding(head.Length > 0 ? 0 : 12, 0, 0, 0) });
                flow.Controls.Add(row);
            }

            Line("● 주황 글씨", "= [적용]을 누르면 바뀌는 줄", AppInfo.AccentDark);
            Line("● 처음 바꿀 때", "원래 값을 저장해 둡니다", Color.FromArgb(30, 30, 30));
            // Color.Empty is never used here because an empty head adds no label.
            Line("", "(윈도우 기본값이 아니라 이 PC의 원래 상태)", Color.Empty);
            Line("● 1·3번은", "적용할 때 탐색기를 한 번 다시 켭니다", Color.FromArgb(30, 30, 30));
            Line("● 6번은", "관리자 권한 필요 · 키보드는 다시 시작 후", Color.FromArgb(30, 30, 30));
            return g;
        }

        /// <summary>
        /// Returns an auto-sizing box whose only child is a top-down flow panel; TweakGroup and
        /// NotesGroup add their rows to that panel through Controls[0].
        /// </summary>
        static GroupBox Group(string title)
        {
            var g = new GroupBox { Text = title, Dock = DockStyle.Fill, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10, 4, 10, 4),
                Margin = new Padding(0, 0, 0, 8) };
            // Placed at the box's inner corner rather than docked: Mono sizes an auto-sized box from a
            // filling child, so a docked panel made the boxes grow without end there.
            var flow = new FlowLayoutPanel { Location = g.DisplayRectangle.Location, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            g.Controls.Add(flow);
            return g;
        }

        Button Btn(string text, int w)
        {
            // Plain buttons are 28 px tall, the same height as the round start menu button.
            return new Button { Text = text, Size = new Size(w, 28), UseVisualStyleBackColor = true, Margin = new Padding(0, 0, 8, 0) };
        }

        /// <summary>
        /// Gives the last column the client width minus the first four columns and 2 px. For
        /// example, with 40 + 240 + 160 + 140 = 580 and an 800-px client, it gets 218 px; it never
        /// goes below 140·k, and a narrow list scrolls sideways instead.
        /// </summary>
        void FitColumns()
        {
            // [상태]가 마지막 열 — 남는 폭을 모두 준다
            int w = list.Columns[0].Width + list.Columns[1].Width + list.Columns[2].Width + list.Columns[3].Width;
            list.Columns[4].Width = Math.Max((int)(140f * Ui.DpiScale(this)), list.ClientSize.Width - w - 2);
        }

        // 창이 화면보다 크면 제목 줄·아래 줄이 화면 밖에 놓이니 화면에 들어가게 줄인다
        void FitToScreen()
        {
            // Saved (Manual) bounds are measured against their own screen; otherwise the screen
            // under the mouse pointer is used.
            Rectangle range = StartPosition == FormStartPosition.Manual ? Screen.FromRectangle(Bounds).WorkingArea
                : Screen.FromPoint(Cursor.Position).WorkingArea;
            // The minimum size is lowered first so that the shrunken Bounds below is not raised
            // back to 760×760. For example, a 728-px-high working area gives a minimum of 760×728
            // and an 860-px window becomes 728 px high.
            MinimumSize = new Size(Math.Min(MinimumSize.Width, range.Width), Math.Min(MinimumSize.Height, range.Height));
            Rectangle b = Bounds;
            b.Width = Math.Min(b.Width, range.Width);
            b.Height = Math.Min(b.Height, range.Height);
            if (StartPosition == FormStartPosition.Manual)
            {
                // Only Manual placement is moved into range, keeping the whole window inside the
                // working area after the size clamp.
                b.X = Math.Max(range.Left, Math.Min(b.X, range.Right - b.Width));
                b.Y = Math.Max(range.Top, Math.Min(b.Y, range.Bottom - b.Height));
            }
            Bounds = b;
        }

        // 첫 읽기 동안: 목록에 자리말(회색 글씨)을 보여 빈 화면에서 기다리게 하지 않는다.
        void ShowLoading()
        {
            // The placeholder row has no Tag, so PaintItem and Pending skip it.
            list.Items.Clear();
            var li = new ListViewItem("") { UseItemStyleForSubItems = false };
            li.SubItems.Add("(PC를 켤 때 같이 켜지는 프로그램을 읽는 중…)");
            li.SubItems[1].ForeColor = AppInfo.Gray;
            list.Items.Add(li);
            pendingHead.Text = "설정을 읽는 중…";
            pendingHead.ForeColor = AppInfo.Dim;
            pendingHint.Text = "";
            // Apply and Restore stay disabled until UpdatePending runs after the first read.
            btnApply.Enabled = btnRestore.Enabled = false;
        }

        // === 읽기 — 현재 상태만 모으고 체크 화면은 건드리지 않는다 (바깥 스레드에서 실행됨) ===

        class Snapshot
        {
            /// <summary>
            /// A bundle filled off the UI thread, so the form's fields are only swapped in after
            /// the await in ReadAll.
            /// </summary>
            public Dictionary<Tweak, bool> On = new Dictionary<Tweak, bool>();
            public Dictionary<Tweak, bool> Changed = new Dictionary<Tweak, bool>();
            public List<StartupItem> Items;
        }

        /// <summary>
        /// Runs through Bg.Run and touches no controls. Originals are reloaded first so each
        /// tweak's Changed reflects what is stored now.
        /// </summary>
        Snapshot ReadSnapshot()
        {
            var snap = new Snapshot();
            Reg.ReloadOriginals();
            // Unavailable tweaks get no entries, so IsOnNow reports false for them.
            foreach (Tweak t in tweaks.Where(x => x.Available))
            {
                // A tweak whose read throws is recorded as off and unchanged, so one failing read
                // does not abort the whole snapshot.
                try { snap.On[t] = t.IsOn; } catch { snap.On[t] = false; }
                try { snap.Changed[t] = t.Changed; } catch { snap.Changed[t] = false; }
            }
            // 모든 사용자 항목을 뒤로, 그 안에서는 이름순
            snap.Items = Startup.List()
                .OrderBy(i => i.Where.Contains("모든") ? 1 : 0)
                .ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            return snap;
        }

        /// <summary>
        /// A tweak missing from isOn counts as off.
        /// </summary>
        bool IsOnNow(Tweak t) { return isOn.TryGetValue(t, out bool b) && b; }

        // === 다시 읽기 ===

        async System.Threading.Tasks.Task ReadAll()
        {
            // Returns at once while busy, so a re-read asked for during a job is dropped; Finish
            // calls it only after Work has cleared busy.
            if (busy) return;
            busy = true;
            btnReload.Enabled = false;
            status.Text = "설정을 읽는 중…";
            Snapshot snap;
            // busy is cleared even if the read throws; the exception then goes on to the caller.
            try { snap = await Bg.Run(ReadSnapshot); }
            finally
            {
                busy = false;
                if (!IsDisposed) btnReload.Enabled = true;
            }
            // The window may have closed during the await; nothing is touched then.
            if (IsDisposed) return;

            // The fields are replaced with the snapshot's new collections rather than edited in
            // place.
            isOn = snap.On;
            changed = snap.Changed;
            items = snap.Items;

            // 체크 화면은 여기서만 바꾼다 (읽은 값과 맞추니 [적용]은 비활성이 된다)
            filling = true;
            foreach (Tweak t in tweaks)
            {
                // Rows are painted here with the new isOn, so every pill clears because check and
                // read value now match.
                rows[t].box.Checked = t.Available && IsOnNow(t);
                PaintRow(t);
            }
            list.BeginUpdate();
            list.Items.Clear();
            foreach (StartupItem it in items)
            {
                // Checking each row to its item's Enabled value means a freshly read list has no
                // pending startup change.
                var li = new ListViewItem("") { Tag = it, Checked = it.Enabled, UseItemStyleForSubItems = false };
                li.SubItems.Add(it.Name);
                li.SubItems.Add(it.Company.Length > 0 ? it.Company : "-");
                li.SubItems.Add(it.Where);
                li.SubItems.Add("");
                list.Items.Add(li);
                PaintItem(li);
            }
            // An empty startup list gets a gray placeholder row with no Tag.
            if (items.Count == 0)
            {
                var li = new ListViewItem("") { UseItemStyleForSubItems = false };
                li.SubItems.Add("(PC를 켤 때 같이 켜지는 프로그램이 없습니다)");
                li.SubItems[1].ForeColor = AppInfo.Gray;
                list.Items.Add(li);
            }
            list.EndUpdate();
            filling = false;

            // After the first fill, loaded lets the check handlers and UpdatePending work from now
            // on.
            loaded = true;
            FitColumns();
            UpdatePending();
        }

        // 아직 적용하지 않은 줄을 주황색과 알약으로 표시한다.
        // 켜려는 줄은 "적용 대기", 끄려는 줄은 "원래대로".
        const string PendingLabel = "적용 대기";
        const string BackLabel = "원래대로";
        /// <summary>
        /// Returns null unless loaded and the wanted check differs from the read value; for
        /// example, read on and unchecked gives the back label, read off and checked gives the
        /// pending label.
        /// </summary>
        string PendingText(Tweak t, bool want)
        {
            if (!(loaded && want != IsOnNow(t))) return null;
            return want ? PendingLabel : BackLabel;
        }

        /// <summary>
        /// Colors a tweak's text with the accent color and shows its pill only while PendingText
        /// finds a difference; unavailable rows never get one.
        /// </summary>
        void PaintRow(Tweak t)
        {
            var (box, pill) = rows[t];
            string p = t.Available ? PendingText(t, box.Checked) : null;
            box.ForeColor = p != null ? AppInfo.Accent : SystemColors.ControlText;
            pill.Visible = p != null;
            if (p != null) pill.Text = p;
        }

        /// <summary>
        /// Skips rows without a StartupItem tag. The status label is chosen in this order: a
        /// pending change first, then on, then off.
        /// </summary>
        void PaintItem(ListViewItem li)
        {
            if (!(li.Tag is StartupItem it)) return;
            bool want = li.Checked, have = it.Enabled;
            bool pending = want != have;
            Color gray = Color.FromArgb(130, 130, 130);

            string label;
            Color color;
            if (pending)
            {
                label = want ? "적용하면 켜짐" : "적용하면 꺼짐";
                color = AppInfo.Accent;
            }
            else if (have)
            {
                label = "켜짐";
                color = Color.FromArgb(30, 30, 30);
            }
            else
            {
                // Only when OriginalEnabled is true does the off label add a note that the item
                // was on before.
                label = "꺼짐" + (it.OriginalEnabled == true ? "(바꾸기 전: 켜짐)" : "");
                color = gray;
            }
            // The administrator note is added to any label while the item needs elevation and the
            // process lacks it.
            if (it.NeedsAdmin && !Reg.IsAdmin) label += " · 관리자 권한 필요";

            li.SubItems[1].ForeColor = pending ? AppInfo.Accent : have ? Color.FromArgb(30, 30, 30) : gray;
            li.SubItems[2].ForeColor = li.SubItems[3].ForeColor = gray;
            li.SubItems[4].Text = label;
            li.SubItems[4].ForeColor = color;
        }

        // === [적용] ===

        List<Change> Pending()
        {
            // Builds one Change per differing row, tweaks first in list order, then startup rows
            // in list order.
            var changes = new List<Change>();
            foreach (Tweak t in tweaks)
            {
                if (!t.Available) continue;
                bool want = rows[t].box.Checked;
                if (want != IsOnNow(t)) changes.Add(new Change { Tweak = t, On = want });
            }
            foreach (ListViewItem li in list.Items)
            {
                // The null-safe check skips the placeholder rows, which have no Tag.
                if (!(li?.Tag is StartupItem it)) continue;
                if (li.Checked != it.Enabled) changes.Add(new Change { Item = it, On = li.Checked });
            }
            return changes;
        }

        void UpdatePending()
        {
            if (!loaded) return;
            var pending = Pending();
            // A startup change counts as going back when its new state equals OriginalEnabled; a
            // tweak change counts as going back when it turns the tweak off. For example,
            // re-enabling an item that was originally enabled counts as back.
            int toBack = pending.Count(c => c.Tweak == null
                ? c.Item.OriginalEnabled == c.On : !c.On);
            int toApply = pending.Count - toBack;

            if (pending.Count > 0)
            {
                pendingHead.Text = "바꿀 줄 " + pending.Count + "개"
                    + "(" + PendingLabel + " " + toApply + " · " + BackLabel + " " + toBack + ")";
                pendingHead.ForeColor = AppInfo.AccentDark;
                pendingHint.Text = "[적용]을 누르기 전에는 아무것도 바뀌지 않습니다.";
            }
            else
            {
                pendingHead.Text = "바꿀 줄이 없습니다";
                pendingHead.ForeColor = AppInfo.Dim;
                pendingHint.Text = "체크를 바꾸면 [적용]이 켜집니다.";
            }

            // Apply needs at least one change and no running job.
            btnApply.Enabled = pending.Count > 0 && !busy;

            // Counts stored tweak originals plus changed startup items; Restore is enabled only
            // when this is above zero.
            int marked = tweaks.Count(t => t.Available && changed.TryGetValue(t, out bool b) && b)
                + items.Count(i => i.Changed);
            status.Text = "바뀐 항목 " + marked + "개 · 시작 프로그램 " + items.Count + "개 중 꺼짐 " + items.Count(i => !i.Enabled)
                + (Reg.IsAdmin ? " · 관리자로 실행 중" : "");
            btnRestore.Enabled = marked > 0 && !busy;
        }

        /// <summary>
        /// An async void click handler; confirm is false only on the elevated replay from
        /// ApplyPendingFile.
        /// </summary>
        async void DoApply(bool confirm = true)
        {
            var pending = Pending();
            if (pending.Count == 0) return;

            // 적용하면 무엇이 달라지는지 미리 알려 준다
            var confirms = new List<string>();
            // The explorer restart notice is skipped when Engine.NoRestart is set.
            if (pending.Any(c => c.Restart) && !Engine.NoRestart)
                confirms.Add("탐색기가 한 번 다시 켜집니다(작업 표시줄이 잠깐 사라졌다 돌아옴).\n"
                    + "열려 있던 폴더 창은 닫혔다가 같은 자리에 다시 열립니다.");
            // The DNS warning appears only when a change turns on a tweak whose Exclusive group is
            // "dns".
            if (pending.Any(c => c.On && c.Tweak?.Exclusive == "dns"))
                confirms.Add("회사 PC는 회사 DNS를 써야 회사 안 서버·사이트가 열리는 경우가 있습니다.\n"
                    + "안 열리면 체크를 풀고 [적용]하면 바꾸기 전 DNS로 돌아갑니다.");
            if (pending.Any(c => c.Reboot))
                confirms.Add("키보드 줄(F1 키 막기, Caps Lock 등)은 PC를 다시 시작해야 적용됩니다.");
            // 관리자로 다시 켜져 부를 때(ApplyPendingFile)는 이미 물어봤으니 또 묻지 않는다
            if (confirm && confirms.Count > 0
                && MessageBox.Show(this, string.Join("\n\n", confirms) + "\n\n적용할까요?", "Win Tweak",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;

            // Work returns null when another job is already running, and then nothing further
            // happens.
            var res = await Work("적용하는 중…", () => Engine.ApplyAll(pending, true));
            if (res == null) return;
            Finish("적용 끝", res);
        }

        // === 모두 원래대로 ===

        async void DoRestoreAll()
        {
            // Originals are reloaded before building the list, so restore works from what is
            // stored now, not from the last read.
            if (busy) return;
            Reg.ReloadOriginals();
            var pending = Engine.RestoreList(tweaks, items);
            if (pending.Count == 0)
            {
                MessageBox.Show(this, "이 프로그램으로 바꾼 항목이 없습니다.", "Win Tweak",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                // A re-read still runs so the checks and counts match the current system.
                await ReadAll();
                return;
            }
            // The restore only goes ahead if the RestoreForm dialog returns OK.
            using (var f = new RestoreForm(pending))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
            }
            var res = await Work("원래대로 돌리는 중…", () => Engine.RestoreAll(pending, true));
            if (res == null) return;
            Finish("원래대로 끝", res);
        }

        // === 움직이는 동안은 모두 멈춘다 — 하나도 끝나기 전에 다시 누르지 못하게 ===

        async System.Threading.Tasks.Task<List<ChangeResult>> Work(string text, Func<List<ChangeResult>> f)
        {
            // Sets busy, disables the editing controls, runs f through Bg.Run and re-enables the
            // controls in finally, so busy is already false when Finish starts its re-read.
            if (busy) return null;
            busy = true;
            // Help and report stay enabled; Apply and Restore are left disabled afterwards until
            // UpdatePending decides.
            foreach (Control c in new Control[] { body, list, btnApply, btnRestore, btnReload, btnClean, btnStart, btnStartUn })
                c.Enabled = false;
            pendingHead.Text = text;
            pendingHead.ForeColor = AppInfo.AccentDark;
            pendingHint.Text = "끝날 때까지 잠시 기다려 주세요. 작업 표시줄이 잠깐 사라질 수 있습니다.";
            UseWaitCursor = true;
            try { return await Bg.Run(f); }
            finally
            {
                busy = false;
                UseWaitCursor = false;
                if (!IsDisposed)
                    foreach (Control c in new Control[] { body, list, btnReload, btnClean, btnStart })
                        c.Enabled = true;
                // btnApply·btnRestore는 다시 읽은 뒤 UpdatePending이 정한다
                if (!IsDisposed) RefreshStartMenu();
            }
        }

        async void Finish(string head, List<ChangeResult> res)
        {
            lastFails.Clear();
            // Failures are kept for the report dialog until the next Finish.
            lastFails.AddRange(res.Where(r => !r.Ok).Select(r => r.Change.Key + ": " + r.Error));

            // The re-read runs while the result dialog is open. Work has already cleared busy, so
            // the read is not skipped. It is awaited only before the window closes for the
            // elevated copy, since a close while busy is refused.
            var read = ReadAll();  // 바뀐 상태를 다시 읽어 체크 화면에 보인다

            bool wantAdmin;
            using (var f = new ResultForm(head, res))
            {
                f.ShowDialog(this);
                wantAdmin = f.WantAdmin;
            }
            if (wantAdmin)
            {
                // 관리자 권한이 필요해 실패한 줄만 관리자로 다시 켜서 적용한다
                await read;
                // Only results marked NeedsAdmin are passed on, so changes that already worked are
                // not applied again.
                RunAsAdmin(res.Where(r => r.NeedsAdmin).Select(r => r.Change).ToList());
            }
        }

        // 관리자로 다시 켤 때 바꿀 줄을 넘기는 파일
        static string PendingFile => Path.Combine(AppInfo.DataDir, "pending.txt");

        /// <summary>
        /// Writes the change keys to the pending file, starts an elevated copy with --apply-pending
        /// and closes this window; any failure other than the Win32Exception is shown as a warning
        /// and the window stays open.
        /// </summary>
        void RunAsAdmin(List<Change> changes)
        {
            try
            {
                // 한 줄에 "키<탭>1/0"으로 적어 둔다(UTF-8, BOM 없음)
                File.WriteAllLines(PendingFile, changes.Select(c => c.Key + "\t" + (c.On ? "1" : "0")), new System.Text.UTF8Encoding(false));
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppInfo.ExePath, "--apply-pending")
                {
                    UseShellExecute = true, Verb = "runas"
                });
                Close();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // 관리자 확인을 취소하면 적어 둔 파일만 지운다
                try { File.Delete(PendingFile); } catch { }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "관리자로 다시 실행하지 못했습니다.\n" + ex.Message, "Win Tweak",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // 관리자로 다시 켜진 창: 적어 둔 값을 체크 화면에 놓고 바로 적용한다
        void ApplyPendingFile()
        {
            // The file is read and deleted at once so a later start does not replay it again; if
            // the read fails, the replay stops silently.
            if (!File.Exists(PendingFile)) return;
            string[] v;
            try { v = File.ReadAllLines(PendingFile, System.Text.Encoding.UTF8); File.Delete(PendingFile); }
            catch { return; }
            filling = true;
            foreach (string line in v)
            {
                var p = line.Split('\t');
                // Lines with fewer than two tab fields are skipped, and any value other than "1"
                // means off.
                if (p.Length < 2) continue;
                bool on = p[1] == "1";
                // "t:" keys are matched to tweaks by Id and all other keys to startup rows by "s:"
                // plus the item Id; keys with no match are ignored.
                if (p[0].StartsWith("t:"))
                {
                    Tweak t = tweaks.FirstOrDefault(x => "t:" + x.Id == p[0]);
                    if (t != null) rows[t].box.Checked = on;
                }
                else
                    foreach (ListViewItem li in list.Items)
                        if (li.Tag is StartupItem it && "s:" + it.Id == p[0]) li.Checked = on;
            }
            // Rows are repainted only after filling is cleared, because the sets above skipped the
            // handlers.
            filling = false;
            foreach (Tweak t in tweaks) PaintRow(t);
            foreach (ListViewItem li in list.Items) PaintItem(li);
            UpdatePending();
            // Runs only when the replayed checks still differ from the fresh read.
            if (Pending().Count > 0) DoApply(false);   // 이미 물었으니 다시 묻지 않는다
        }

        // === [오류 신고] ===

        void OpenReport()
        {
            // The report gets the tweaks, the current startup items and the failures from the last
            // Finish.
            using (var f = new ReportForm(Report.Info(tweaks, items, lastFails)))
                f.ShowDialog(this);
        }

        // === [시작 메뉴] ===

        void RefreshStartMenu()
        {
            // Reads registration state each time it is called; the unregister button is enabled
            // only while an entry exists.
            bool on = StartMenu.IsRegistered;
            btnStart.Look = on ? ButtonLook.Selected : ButtonLook.Regular;
            tip.SetToolTip(btnStart, (on ? "등록되어 있습니다. " : "") + "시작 메뉴 [Sample Apps] 폴더에 바로 가기를 만듭니다");
            btnStartUn.Enabled = on;
        }

        void DoStartMenu(bool on)
        {
            // Either path refreshes the buttons and confirms in a dialog; an exception shows a
            // warning instead and leaves the button state untouched.
            try
            {
                if (on) StartMenu.Register();
                else StartMenu.Unregister();
                RefreshStartMenu();
                MessageBox.Show(this,
                    on ? "시작 메뉴에 등록했습니다.\n시작 → [Sample Apps] → [Win Tweak]\n\n이 실행 파일을 다른 곳으로 옮기면 다시 등록하세요." : "시작 메뉴에서 해제했습니다.",
                    "Win Tweak", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "시작 메뉴 " + (on ? "등록" : "해제") + "에 실패했습니다.\n" + ex.Message,
                    "Win Tweak", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // === 첫 읽기 ===

        protected override async void OnShown(EventArgs e)
        {
            // The first read starts only once the window is visible, so the loading placeholder is
            // seen; this is an async void override.
            base.OnShown(e);
            await ReadAll();
            if (IsDisposed) return;
            // ready is set only after the first read, and every startup row is repainted with it.
            ready = true;
            foreach (ListViewItem li in list.Items) PaintItem(li);
            UpdatePending();
            // Focus goes to Apply if the read left something pending, otherwise to reload.
            ActiveControl = btnApply.Enabled ? btnApply : btnReload;

            // The replay runs after the first read, so its checks are compared with fresh values.
            if (applyPending) ApplyPendingFile();

            // 새 버전 알림은 첫 읽기와 적용이 끝난 뒤에 띄운다
            if (Shot.On) return;
            // The update check runs last and is skipped when Shot.On is set.
            string v = await UpdateCheck.NewerVersionAsync();
            if (v != null && !IsDisposed) Ui.ShowNewVersion(this, v);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // 움직이는 동안은 창을 끄지 않는다
            if (busy && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; return; }
            // The unapplied-rows prompt is asked only for user closes after the first read;
            // answering anything but Yes cancels the close.
            if (e.CloseReason == CloseReason.UserClosing && loaded && Pending().Count > 0 && !Shot.On
                && MessageBox.Show(this, "아직 [적용]하지 않은 줄이 있습니다. 적용하지 않고 닫을까요?",
                       "Win Tweak", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { e.Cancel = true; return; }

            // RestoreBounds is used when the window is not in the normal state, so a maximized
            // window saves its normal size and WinMax records the maximized state.
            var rb = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            settings.WinX = rb.X;
            settings.WinY = rb.Y;
            settings.WinW = rb.Width;
            settings.WinH = rb.Height;
            settings.WinMax = WindowState == FormWindowState.Maximized;
            settings.Save();
            base.OnFormClosing(e);
        }
    }
}
