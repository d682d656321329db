using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;

namespace WinTweak {
    /// <summary>디자인 확인용 화면 사진. IZ_SHOT에 PNG 파일 이름을 주면 창을 찍어 두고 닫습니다.</summary>
    static class Shot {
        public static bool On {
            get { string f = Environment.GetEnvironmentVariable("IZ_SHOT");
                  return f != null && f.EndsWith(".png", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>사진 모드일 때만: 창을 설계 크기로 두고, 보인 뒤 첫 읽기가 끝나면 찍고 닫습니다.</summary>
        public static void Attach(Form f, Size design) {
            if (!On) return;
            float k = Ui.DpiScale(f);
            f.WindowState = FormWindowState.Normal;
            f.StartPosition = FormStartPosition.CenterScreen;
            f.ClientSize = new Size((int)(design.Width * k), (int)(design.Height * k));
            // 첫 읽기는 async void OnShown 안에서 기다리므로, 그 끝을 SynchronizationContext로 셉니다
            var ctx = new Counter(SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext());
            SynchronizationContext.SetSynchronizationContext(ctx);
            f.Shown += (s, e) => {
                int quiet = 0;
                var t = new System.Windows.Forms.Timer { Interval = 100 };
                t.Tick += (s2, e2) => {
                    // 하던 일이 없는 때가 세 번 이어지면 다 그려진 것으로 봅니다
                    quiet = ctx.Busy > 0 ? 0 : quiet + 1;
                    if (quiet < 3) return;
                    t.Dispose();
                    f.Refresh();
                    Save(f, Environment.GetEnvironmentVariable("IZ_SHOT"));
                    SynchronizationContext.SetSynchronizationContext(ctx.Inner);
                    f.Close();
                };
                t.Start();
            };
        }

        // DrawToBitmap은 Mono에서 안쪽 컨트롤을 빠뜨리니 화면에서 그대로 베낍니다.
        // 창 틀은 안쪽이 시작하는 곳에서 잽니다: 창 관리자 없는 X에는 틀이 없는데 Mono의 Bounds는 틀을 셉니다.
        static void Save(Form f, string file) {
            Point c = f.PointToScreen(Point.Empty);
            int side = c.X - f.Left, top = c.Y - f.Top;
            var r = new Rectangle(f.Left, f.Top, f.ClientSize.Width + 2 * side, f.ClientSize.Height + top + side);
            using (var bmp = new Bitmap(r.Width, r.Height))
            using (var g = Graphics.FromImage(bmp)) {
                g.CopyFromScreen(r.Location, Point.Empty, r.Size);
                bmp.Save(file, ImageFormat.Png);
            }
        }

        // 끝나지 않은 async void 메서드를 셉니다 (그 밖의 일은 원래 context에 맡김)
        class Counter : SynchronizationContext {
            public readonly SynchronizationContext Inner;
            public int Busy;
            public Counter(SynchronizationContext inner) { Inner = inner; }
            public override void Post(SendOrPostCallback d, object state) { Inner.Post(d, state); }
            public override void Send(SendOrPostCallback d, object state) { Inner.Send(d, state); }
            public override SynchronizationContext CreateCopy() { return this; }
            public override void OperationStarted() { Busy++; }
            public override void OperationCompleted() { Busy--; }
        }
    }
}
