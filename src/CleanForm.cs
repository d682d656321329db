/*
 * Builds the PC cleaning window and its workflow: each CleanItem from Cleaner.Items gets a
 * checkbox, a size label and a description, every item is measured when the window first appears,
 * and only the checked items are deleted when the clean button is pressed. ScanAll and DoClean
 * share the cts field, which is non-null while a scan or clean is running. While it is set,
 * ShowTotal keeps the clean button disabled, and the cancel button and form closing cancel the
 * work through it. After a clean ends or is cancelled, DoClean writes totals into the status label
 * and calls ScanAll again, so the sizes show what is left. Each row's Ready and CleanFailed flags
 * decide which sizes count toward the checked total and which rows are marked as failed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WinTweak {
    /// <summary>PC 청소 창. 열면 항목마다 크기를 재고, [청소]를 누르면 체크한 항목만 지웁니다.</summary>
    class CleanForm : SmallForm {
        // 항목 한 줄: 체크, 찾은 크기. Ready = 이번 재기가 끝나 It.Bytes·It.Count를 믿을 수 있음
        class Line {
            /// <summary>
            /// Size shows the measured amount, a progress word, or the reason the row cannot be
            /// checked.
            /// </summary>
            public CleanItem It; public CheckBox Box; public Label Size;
            /// <summary>
            /// CleanFailed is set when Clean threw for this row in the last clean and is cleared at
            /// the start of the next one; ScanAll keeps it so the new size is prefixed with a
            /// failure mark.
            /// </summary>
            public bool Ready, CleanFailed;
        }
        readonly List<Line> lines = new List<Line>();
        readonly Label total, browsers, status;
        readonly Panel bar, fill;
        readonly Button btnClean, btnCancel;
        CancellationTokenSource cts;   // 재기나 청소를 하는 동안만 있음

        public CleanForm() : base("PC 청소", true) {
            Row(new Label {
                Text = "지울 항목을 체크하고 [청소]를 누르세요. 지운 파일은 되돌릴 수 없습니다.",
                AutoSize = true, Font = Ui.Bold, Margin = new Padding(0, 0, 0, 8),
            }, false);

            // 항목마다 두 줄: 체크(이름)와 크기, 그 아래 설명
            var box = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Fill, AutoScroll = true, Margin = new Padding(0, 0, 0, 6) };
            // The first column takes the spare width and the second sizes to its label, so all
            // size texts line up on the right edge.
            box.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            box.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            foreach (var it in Cleaner.Items()) {
                // A row that cannot run starts unchecked and disabled even if the item's Default
                // is true.
                bool can = Cleaner.CanRun(it);
                var l = new Line { It = it };
                l.Box = new CheckBox { Text = it.Name, AutoSize = true, Checked = can && it.Default, Enabled = can, Margin = new Padding(0, 4, 0, 0) };
                // Every check change recomputes the total and whether the clean button may be
                // pressed.
                l.Box.CheckedChanged += (s, e) => ShowTotal();
                // 관리자가 아니면 체크할 수 없고 까닭을 크기 자리에 적는다
                l.Size = new Label { Text = can ? "" : "관리자 권한 필요", AutoSize = true, Anchor = AnchorStyles.Right,
                    ForeColor = AppInfo.Gray, Margin = new Padding(8, 6, 0, 0) };
                // Each item uses two table rows, so item k sits in rows 2k (checkbox and size) and
                // 2k+1 (description); the third item, k=2, uses rows 4 and 5.
                int r = lines.Count * 2;
                box.Controls.Add(l.Box, 0, r);
                box.Controls.Add(l.Size, 1, r);
                box.Controls.Add(new Label { Text = it.Desc, AutoSize = true, ForeColor = AppInfo.Dim, Font = Ui.Small,
                    Margin = new Padding(18, 0, 0, 6) }, 0, r + 1);
                lines.Add(l);
            }
            Row(box, true);

            total = new Label { AutoSize = true, Font = Ui.Bold, Margin = new Padding(0, 0, 0, 4) };
            Row(total, false);
            browsers = new Label { AutoSize = true, ForeColor = AppInfo.AccentDark, Font = Ui.Small,
                MaximumSize = new Size(520, 0), Margin = new Padding(0, 0, 0, 4) };
            Row(browsers, false);

            // 진행 막대 — 결과 창과 같은 모양
            bar = new Panel { Height = 12, Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(225, 225, 225), Margin = new Padding(0, 4, 0, 4) };
            // fill is docked left inside bar, so its Width alone is the progress; ShowProgress
            // sets it as a fraction of bar.Width.
            fill = new Panel { Dock = DockStyle.Left, Width = 0, BackColor = Color.FromArgb(6, 176, 37) };
            bar.Controls.Add(fill);
            Row(bar, false);
            status = new Label { AutoSize = true, ForeColor = AppInfo.Dim, MaximumSize = new Size(520, 0), Margin = new Padding(0, 0, 0, 8) };
            Row(status, false);

            btnClean = Ui.AccentButton("청소");
            btnClean.Margin = new Padding(0, 0, 8, 0);
            btnClean.Click += (s, e) => DoClean();
            btnCancel = new Button { Text = "취소", Size = new Size(84, 30), UseVisualStyleBackColor = true,
                Enabled = false, Margin = new Padding(0, 0, 8, 0) };
            // When no work is running cts is null and the click does nothing.
            btnCancel.Click += (s, e) => cts?.Cancel();
            var close = new Button { Text = "닫기", Size = new Size(84, 30), UseVisualStyleBackColor = true, Margin = new Padding(0) };
            close.Click += (s, e) => Close();
            Row(Buttons(btnClean, btnCancel, close), false);
            // Esc closes the window, and closing goes through OnFormClosing, which cancels any
            // running scan or clean.
            CancelButton = close;
            // Height grows by 46 per item, so five items give a 560 by 430 window.
            Done(new Size(560, 200 + lines.Count * 46));
        }

        /// <summary>
        /// Measuring starts only after the window is visible, so the list appears first and fills
        /// in row by row.
        /// </summary>
        protected override async void OnShown(EventArgs e) {
            base.OnShown(e);
            await ScanAll();
        }

        // 창을 닫으면 하던 작업을 멈춘다
        protected override void OnFormClosing(FormClosingEventArgs e) {
            cts?.Cancel();
            base.OnFormClosing(e);
        }

        // 모든 항목을 차례로 잰다. 한 줄이 끝날 때마다 그 줄과 합계를 채운다.
        async Task ScanAll() {
            // A fresh token source for each scan; while cts is set, ShowTotal keeps the clean
            // button off.
            cts = new CancellationTokenSource();
            var ct = cts.Token;
            btnClean.Enabled = false;
            // Every row is marked not Ready, so the total counts only rows measured in this pass;
            // rows that cannot run keep their admin notice.
            foreach (var l in lines) { l.Ready = false; l.Box.Enabled = false; if (Cleaner.CanRun(l.It)) SetSize(l, "재는 중…", AppInfo.Gray); }
            ShowTotal();
            var br = await Bg.Run(Cleaner.RunningBrowsers);
            // The window may have been closed during the await, and its controls must not be
            // touched after that, so IsDisposed is checked after every await here.
            if (IsDisposed) return;
            // 켜진 브라우저가 쓰는 파일은 잠겨 있어 남는다
            browsers.Text = br.Count == 0 ? "" : "켜져 있는 브라우저: " + string.Join(", ", br)
                + " — 쓰는 중인 파일은 지우지 못하고 남습니다. 브라우저를 닫으면 더 지울 수 있습니다.";
            foreach (var l in lines) {
                if (!Cleaner.CanRun(l.It)) continue;
                // Scan fills It.Bytes and It.Count. Cancellation, raised when the form is closing,
                // ends the whole scan at once. Any other failure marks only this row as unreadable
                // and leaves it not Ready, so it adds nothing to the total.
                try { await Bg.Run(() => Cleaner.Scan(l.It, ct)); }
                catch (OperationCanceledException) { return; }
                catch { if (IsDisposed) return; SetSize(l, "읽지 못함", AppInfo.Bad); continue; }
                if (IsDisposed) return;
                l.Ready = true;
                // A row that failed in the last clean shows the failure prefix before its new size
                // in the bad color; Found shows "없음" when nothing was found.
                SetSize(l, (l.CleanFailed ? "청소 실패 · " : "") + Found(l.It.Bytes, l.It.Count), l.CleanFailed ? AppInfo.Bad : ForeColor);
                ShowTotal();
            }
            // Clearing cts before the final ShowTotal is what lets the clean button turn back on.
            cts = null;
            foreach (var l in lines) l.Box.Enabled = Cleaner.CanRun(l.It);
            ShowTotal();
        }

        async void DoClean() {
            var todo = lines.Where(l => l.Box.Checked).ToList();
            long all = todo.Where(l => l.Ready).Sum(l => l.It.Bytes);
            if (MessageBox.Show(this, string.Format("체크한 {0}개 항목({1})을 지웁니다.\n지운 파일은 되돌릴 수 없습니다. 계속할까요?",
                    todo.Count, Cleaner.Size(all)), "PC 청소", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            cts = new CancellationTokenSource();
            var ct = cts.Token;
            btnClean.Enabled = false; btnCancel.Enabled = true;
            // All boxes are locked so the checked set cannot change mid-clean, and failure marks
            // from the previous run are reset.
            foreach (var l in lines) { l.Box.Enabled = false; l.CleanFailed = false; }
            status.ForeColor = AppInfo.Dim; status.Font = Ui.Font;
            // bytes and files accumulate over finished rows; failed counts files that Clean
            // reported as left behind because they were in use.
            long bytes = 0; int files = 0, failed = 0;
            bool stopped = false;
            foreach (var l in todo) {
                // 이 항목에서 지금까지 지운 것 — 취소되면 Clean이 결과 없이 끝나므로 여기서 센다
                long b = 0; int n = 0, last = 0;
                // Progress shows bytes from finished rows plus x for the current one; with 300 MB
                // already done and 20 MB so far here, it shows 320 MB. Progress posts the callback
                // to the context it was created on, which is the window's thread.
                IProgress<long> prog = new Progress<long>(x => ShowProgress(l, bytes + x, all));
                // Clean calls cb with this item's running byte total; b and n keep the latest
                // amount and file count so a cancel or failure can still add partial results.
                Action<long> cb = x => {
                    b = x; n++;
                    // 파일마다 알리면 창이 밀리므로 0.1초에 한 번만
                    if (Environment.TickCount - last >= 100) { last = Environment.TickCount; prog.Report(x); }
                };
                // Shows the row name and current total before the first callback arrives.
                ShowProgress(l, bytes, all);
                try {
                    var r = await Bg.Run(() => Cleaner.Clean(l.It, ct, cb));
                    // A completed row adds its own totals, replacing the partial b and n counts.
                    bytes += r.Bytes; files += r.Count; failed += r.Failed;
                }
                catch (OperationCanceledException) { bytes += b; files += n; stopped = true; break; }
                catch { bytes += b; files += n; l.CleanFailed = true; }   // 이 항목만 실패, 나머지는 계속
                // Closing the window cancels the token; once it is disposed nothing more may touch
                // its controls.
                if (IsDisposed) return;
            }
            if (IsDisposed) return;
            btnCancel.Enabled = false;
            // The bar is filled to full only on completion; after a cancel it stays where the last
            // report left it.
            if (!stopped) fill.Width = bar.Width;
            // The message gives the status word, total size and file count; in-use leftovers and
            // the names of failed rows are appended after it.
            var msg = string.Format("{0}: {1} 비움 · 파일 {2}개", stopped ? "취소함" : "청소 끝", Cleaner.Size(bytes), files);
            if (failed > 0) msg += string.Format(" · 쓰는 중이라 남은 파일 {0}개", failed);
            var bad = lines.Where(l => l.CleanFailed).Select(l => l.It.Name).ToList();
            if (bad.Count > 0) msg += " · 실패: " + string.Join(", ", bad);
            status.Text = msg; status.Font = Ui.Bold;
            // AccentDark is used when the run was stopped or any row failed; otherwise Ok.
            status.ForeColor = stopped || bad.Count > 0 ? AppInfo.AccentDark : AppInfo.Ok;
            // The rescan refreshes sizes to what remains and re-enables the boxes; failed rows
            // keep their failure prefix.
            await ScanAll();
        }

        void ShowProgress(Line l, long done, long all) {
            if (IsDisposed) return;
            status.Text = string.Format("지우는 중: {0} — {1} / {2}", l.It.Name, Cleaner.Size(done), Cleaner.Size(all));
            // all at zero or below gives an empty bar instead of dividing by zero, and Math.Min
            // caps it when done exceeds the estimate: with bar 500 px, done 150 and all 600, fill
            // is 125 px.
            fill.Width = all <= 0 ? 0 : (int)(bar.Width * Math.Min(1.0, (double)done / all));
        }

        // 체크한 항목 중 다 잰 것의 합계. [청소]는 일이 없고 체크가 있을 때만.
        void ShowTotal() {
            // Only rows that are both checked and Ready count, so sizes still being measured are
            // left out.
            var sel = lines.Where(l => l.Box.Checked && l.Ready).ToList();
            total.Text = string.Format("체크한 항목 합계: {0} · 파일 {1}개", Cleaner.Size(sel.Sum(l => l.It.Bytes)), sel.Sum(l => l.It.Count));
            // Needs no running work and at least one checked row, even if none of them is Ready
            // yet.
            btnClean.Enabled = cts == null && lines.Any(l => l.Box.Checked);
        }

        static void SetSize(Line l, string text, Color c) { l.Size.Text = text; l.Size.ForeColor = c; }

        static string Found(long bytes, int count) {
            // With count 0 the text is "없음" whatever bytes holds.
            return count == 0 ? "없음" : Cleaner.Size(bytes) + " · " + count + "개";
        }
    }
}
