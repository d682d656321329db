/*
 * Tests settings persistence and two window behaviours: where ResultForm places its overflow line,
 * and what Shot captures from a window that changes after it is shown. The screenshot test sets
 * IZ_SHOT and a WinForms synchronization context, runs SlowForm in a message loop until Shot
 * closes it, then checks the saved picture. Both the variable and the context are restored in
 * finally.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace WinTweak.Tests
{
    public class UiTests : Scratch
    {
        [Fact]
        public void SettingsAreSavedAndLoadedBack()
        {
            // 파일이 없으면 기억한 자리가 없다
            var s = Settings.Load();
            // With no settings file, a width of 0 stands for no remembered window position.
            Assert.Equal(0, s.WinW);
            Assert.False(s.WinMax);

            // A negative X is part of the round trip, so the saved position must keep its sign.
            s.WinX = -1270; s.WinY = 40; s.WinW = 900; s.WinH = 700; s.WinMax = true;
            s.Save();
            var back = Settings.Load();
            Assert.Equal(new[] { -1270, 40, 900, 700 }, new[] { back.WinX, back.WinY, back.WinW, back.WinH });
            Assert.True(back.WinMax);
        }

        [Fact]
        public void ResultOverflowLineFollowsTheLastRow()
        {
            var t = Tweaks.All().First(x => x.Id == "exp_hidden");
            // Fifteen results is one more than the visible rows, which forces a single overflow
            // label.
            var res = Enumerable.Range(0, 15).Select(i => new ChangeResult { Change = new Change { Tweak = t, On = true }, Ok = true }).ToList();
            using (var f = new ResultForm("적용 끝", res))
            {
                f.Show();
                // Depth-first search through the control tree by label text; it returns null if
                // nothing matches.
                Label Find(Control c) { return c.Text == "… 외 1개" ? (Label)c : c.Controls.Cast<Control>().Select(Find).FirstOrDefault(l => l != null); }
                var more = Find(f);
                // 보이는 14줄 아래, 이름 칸에 놓인다
                Assert.All(more.Parent.Controls.Cast<Control>().Where(c => c != more), c => Assert.True(c.Top < more.Top));
                // The label must sit in column 1 of its TableLayoutPanel.
                Assert.Equal(1, ((TableLayoutPanel)more.Parent).GetPositionFromControl(more).Column);
            }
        }

        // 첫 읽기를 흉내 내는 창: 보인 뒤 잠시 기다렸다가 안쪽 판을 초록으로 칠한다
        class SlowForm : Form
        {
            public readonly Panel Inner = new Panel { Dock = DockStyle.Fill, BackColor = Color.Red };
            public SlowForm() { Controls.Add(Inner); }
            /// <summary>
            /// Because of the await, the colour change runs about 700 ms after the window is shown,
            /// on the UI thread through the current context.
            /// </summary>
            protected override async void OnShown(EventArgs e)
            {
                base.OnShown(e);
                await Task.Run(() => Thread.Sleep(700));
                Inner.BackColor = Color.Lime;
            }
        }

        [Fact]
        public void ShotWritesThePictureOfTheFilledWindowAndClosesIt()
        {
            string png = Path.Combine(Dir, "shot.png");
            string oldShot = Environment.GetEnvironmentVariable("IZ_SHOT");
            var oldCtx = SynchronizationContext.Current;
            Environment.SetEnvironmentVariable("IZ_SHOT", png);
            try
            {
                // 프로그램처럼 WinForms의 context에서 돌린다
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                var f = new SlowForm();
                Shot.Attach(f, new Size(240, 160));
                // Blocks until the form closes, and the test expects Shot to close and dispose it.
                Application.Run(f);

                Assert.True(f.IsDisposed);
                using (var bmp = new Bitmap(png))
                {
                    // 창 틀을 뺀 안쪽이 설계 크기이고, 안쪽 판은 첫 읽기 뒤의 색으로 찍혔다
                    Assert.True(bmp.Width >= 240 && bmp.Height >= 160);
                    // A lime centre pixel proves the picture was taken after the delayed repaint,
                    // not at the moment the window first appeared.
                    Assert.Equal(Color.Lime.ToArgb(), bmp.GetPixel(bmp.Width / 2, bmp.Height / 2).ToArgb());
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("IZ_SHOT", oldShot);
                SynchronizationContext.SetSynchronizationContext(oldCtx);
            }
        }
    }
}
