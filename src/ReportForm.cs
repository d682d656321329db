/*
 * Collects a description of the problem, an optional reply address and attachment paths, shows the
 * report info read-only, and sends everything through Report.SendAsync. Send rejects a blank
 * description and disables the send button while the request runs. The outcome is written into the
 * note label, and since the window stays open the user can correct things and send again. The file
 * list holds full paths, and a path already in the list is not added twice.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace WinTweak {
    /// <summary>오류 신고 창. 글·메일·첨부 파일을 이 PC의 정보와 함께 보낸다.
    /// 보낸 뒤에도 창은 열려 있어 적은 글이 사라지지 않습니다.</summary>
    class ReportForm : SmallForm {
        readonly string info;
        readonly TextBox body, mail;
        readonly ListBox files;
        readonly Label note;
        readonly RoundButton send;

        public ReportForm(string info) : base("오류 신고 - Iz Win Tweak", true) {
            // The info text is sent exactly as given; only the on-screen copy has its line breaks
            // changed.
            this.info = info;
            Row(Head("무슨 일이 있었나요? (어떤 것을 눌렀을 때 어떻게 되었는지)"), false);
            body = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true,
                Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 8) };
            Row(body, true);

            Row(Head("답을 받을 메일 (적지 않아도 됩니다)"), false);
            mail = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 8) };
            Row(mail, false);

            // 첨부 파일: 왼쪽은 목록, 오른쪽에 [추가]/[빼기]
            Row(Head("첨부 파일 (화면 사진, 기록 파일 등)"), false);
            var fileRow = new TableLayoutPanel { ColumnCount = 2, Height = 74, Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 8) };
            fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            files = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true, Margin = new Padding(0, 0, 6, 0) };
            fileRow.Controls.Add(files, 0, 0);
            var add = new Button { Text = "파일 추가…", Size = new Size(96, 30), UseVisualStyleBackColor = true,
                Margin = new Padding(0, 0, 0, 6) };
            add.Click += (s, e) => AddFiles();
            var remove = new Button { Text = "빼기", Size = new Size(96, 30), UseVisualStyleBackColor = true,
                Margin = new Padding(0) };
            // Removes only the selected entry; with nothing selected the click does nothing.
            remove.Click += (s, e) => { if (files.SelectedIndex >= 0) files.Items.RemoveAt(files.SelectedIndex); };
            var side = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Margin = new Padding(0) };
            side.Controls.Add(add);
            side.Controls.Add(remove);
            fileRow.Controls.Add(side, 1, 0);
            Row(fileRow, false);

            Row(Head("같이 보내는 정보 (버전, 윈도우, 설정 상태, 최근 오류)"), false);
            // A multiline TextBox breaks lines only on CRLF. Collapsing CRLF to LF first keeps
            // existing CRLF from doubling: "a\r\nb\nc" becomes "a\nb\nc" and then "a\r\nb\r\nc".
            Row(new TextBox { Text = info.Replace("\r\n", "\n").Replace("\n", "\r\n"), ReadOnly = true,
                Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = Ui.Small,
                Height = 90, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 6) }, false);

            note = new Label { AutoSize = true, Font = Ui.Small, MaximumSize = new Size(480, 0),
                Margin = new Padding(0, 0, 0, 6) };
            Row(note, false);

            send = Ui.AccentButton("보내기");
            send.Margin = new Padding(0, 0, 8, 0);
            send.Click += (s, e) => Send();
            var close = new Button { Text = "닫기", Size = new Size(84, 30), UseVisualStyleBackColor = true,
                DialogResult = DialogResult.Cancel, Margin = new Padding(0) };
            close.Click += (s, e) => Close();
            Row(Buttons(send, close), false);
            CancelButton = close;
            // The description box has focus when the window opens.
            ActiveControl = body;
            Done(new Size(520, 600));
        }

        static Label Head(string text) {
            return new Label { Text = text, AutoSize = true, Font = Ui.Bold, Margin = new Padding(0, 0, 0, 4) };
        }

        void AddFiles() {
            using (var d = new OpenFileDialog { Title = "첨부할 파일", Multiselect = true }) {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                foreach (string f in d.FileNames)
                    if (!files.Items.Contains(f)) files.Items.Add(f);
            }
        }

        void Note(string text, Color color) {
            note.Text = text;
            note.ForeColor = color;
        }

        async void Send() {
            // Text made only of spaces or line breaks counts as empty.
            if (body.Text.Trim() == "") {
                Note("무슨 일이 있었는지 적어 주세요. 빈 신고는 보내지 않습니다.", AppInfo.Bad);
                body.Focus();
                return;
            }
            send.Enabled = false;
            Note("보내는 중…", AppInfo.Dim);
            // The mail address is trimmed but the description is sent as typed. No token is
            // passed, so closing the window does not stop the request; the IsDisposed check below
            // covers that case.
            string msg = await Report.SendAsync(AppInfo.ReportUrl, body.Text, mail.Text.Trim(), info,
                files.Items.Cast<string>().ToList(), CancellationToken.None);
            // 보내는 동안 창을 닫았으면 할 일이 없다
            if (IsDisposed) return;
            // The button comes back on after success too, so the same report can be sent again.
            send.Enabled = true;
            if (msg == null) Note("보냈습니다. 고맙습니다.", AppInfo.Ok);
            else Note("보내지 못했습니다. " + msg, AppInfo.Bad);
        }
    }
}
