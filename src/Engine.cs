using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace WinTweak {
    /// <summary>
    /// 고른 항목을 실제로 바꾼다.
    /// 탐색기를 쓸 때는 그 창들을 닫았다가 같은 자리에 다시 연다.
    /// </summary>
    internal static class Engine {
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT {
            public int x;
            public int y;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT {
            public int l;
            public int t;
            public int r;
            public int b;
        }

        // 창의 크기와 모양(SW_MAXIMIZE 같은 상태)을 담는다. 창마다 자기 자리를 적는다.
        [StructLayout(LayoutKind.Sequential)]
        private struct WINDOWPLACEMENT {
            public int length;
            public int flags;
            public int showCmd;
            public POINT min;
            public POINT max;
            public RECT normal;
        }

        [DllImport("user32.dll")]
        private static extern bool GetWindowPlacement(IntPtr h, ref WINDOWPLACEMENT p);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPlacement(IntPtr h, ref WINDOWPLACEMENT p);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string c, string n);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, string lParam, uint flags, uint timeout, out IntPtr result);

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

        /// <summary>
        /// 고른 항목을 실제로 바꾼다(결과는 항목마다 따로 돌려준다). 탐색기 종료는 여기서는 하지 않는다.
        /// </summary>
        public static ChangeResult Apply(Change c) {
            var result = new ChangeResult { Change = c };
            try {
                if (c.Tweak != null) {
                    // The admin check comes before Set, so nothing is written for an admin-only
                    // change while unelevated.
                    if (c.Tweak.NeedsAdmin && !Reg.IsAdmin) throw new UnauthorizedAccessException("admin");
                    // 쓰기 뒤에 다시 읽어 봐야 제대로 들어갔는지 안다.
                    // 정책 레지스트리나 SmartScreen 처럼 이 PC가 못 바꾸게 막아 둔 곳은 값을 그대로 둔다.
                    c.Tweak.Set(c.On);
                    // This exception is caught below and turned into the blocked message unless
                    // the item needs admin.
                    if (c.Tweak.IsOn != c.On) throw new UnauthorizedAccessException("blocked");
                } else {
                    if (c.Item.NeedsAdmin && !Reg.IsAdmin) throw new UnauthorizedAccessException("admin");
                    c.Item.Set(c.On);
                    if (c.Item.Enabled != c.On) throw new UnauthorizedAccessException("blocked");
                }
                result.Ok = true;
            } catch (Exception ex) {
                result.Ok = false;
                // Any failure on an item that needs admin is reported as needing admin while the
                // process is unelevated, whatever was actually thrown. This check uses the
                // change's own NeedsAdmin flag.
                result.NeedsAdmin = c.NeedsAdmin && !Reg.IsAdmin;
                if (result.NeedsAdmin) result.Error = "관리자 권한이 필요합니다";
                else if (c.Tweak?.Id == "tb_widgets") result.Error = "이 PC에서는 막혀 있습니다. 설정 → 개인 설정 → 작업 표시줄에서 직접 꺼 주세요";
                else if (ex is UnauthorizedAccessException || ex is System.Security.SecurityException) result.Error = "이 PC에서는 바꿀 수 없게 막혀 있습니다";
                else result.Error = ex.Message;
            }
            return result;
        }

        /// <summary>변경 묶음을 실행한다. 관리자 없이는 안 되는 항목은 그 항목만 실패한다.</summary>
        public static List<ChangeResult> ApplyAll(IList<Change> changes, bool restartExplorer) {
            // Apply catches every exception, so one failing change becomes its own result and the
            // rest still run.
            var results = changes.Select(Apply).ToList();
            Notify();
            // Explorer restarts at most once per batch, and only if at least one change that asks
            // for a restart succeeded.
            if (restartExplorer && results.Any(r => r.Ok && r.Change.Restart)) RestartExplorer();
            return results;
        }

        /// <summary>되돌릴 변경 목록을 만든다.</summary>
        public static List<Change> RestoreList(IEnumerable<Tweak> tweaks, IEnumerable<StartupItem> items) {
            var changes = new List<Change>();
            // Tweaks are restored by switching them off. Startup items return to their recorded
            // state, or to enabled when none was recorded.
            changes.AddRange(tweaks.Where(t => t.Available && t.Changed).Select(t => new Change { Tweak = t, On = false }));
            changes.AddRange(items.Where(i => i.Changed).Select(i => new Change { Item = i, On = i.OriginalEnabled ?? true }));
            return changes;
        }

        public static List<ChangeResult> RestoreAll(IList<Change> changes, bool restartExplorer) {
            var results = new List<ChangeResult>();
            foreach (var c in changes) {
                var r = new ChangeResult { Change = c };
                try {
                    if (c.Tweak != null) {
                        if (c.Tweak.NeedsAdmin && !Reg.IsAdmin) throw new UnauthorizedAccessException("admin");
                        c.Tweak.Restore();
                    } else {
                        if (c.Item.NeedsAdmin && !Reg.IsAdmin) throw new UnauthorizedAccessException("admin");
                        // When no original is recorded, nothing is written and the reread below
                        // decides the result.
                        var orig = Reg.OriginalOf(c.Item.Approved);
                        if (orig != null) Reg.Restore(orig);
                    }
                    // 다시 읽어 봐야 지금 실제로 기본 상태인지 안다.
                    // 정책으로 막힌 곳을 "되돌렸다"고 적으면 안 되므로 실제 값으로 판단한다.
                    r.Ok = c.Tweak != null ? !c.Tweak.Changed : !c.Item.Changed;
                    if (!r.Ok) r.Error = "이 PC에서는 바꿀 수 없게 막혀 있습니다";
                } catch (Exception) {
                    r.Ok = false;
                    r.NeedsAdmin = c.NeedsAdmin && !Reg.IsAdmin;
                    r.Error = r.NeedsAdmin ? "관리자 권한이 필요합니다" : "이 PC에서는 바꿀 수 없게 막혀 있습니다";
                }
                results.Add(r);
            }
            Notify();
            if (restartExplorer && results.Any(r => r.Ok && r.Change.Restart)) RestartExplorer();
            return results;
        }

        public static void Notify() {
            try {
                // Broadcasts WM_SETTINGCHANGE (0x001A) to all top-level windows (0xFFFF) with
                // SMTO_ABORTIFHUNG, so a hung window costs at most 1000 ms per message.
                SendMessageTimeout((IntPtr)0xFFFF, 0x001A, IntPtr.Zero, "TraySettings", 0x0002, 1000, out _);
                SendMessageTimeout((IntPtr)0xFFFF, 0x001A, IntPtr.Zero, "ImmersiveColorSet", 0x0002, 1000, out _);
                SHChangeNotify(0x08000000 /*SHCNE_ASSOCCHANGED*/, 0, IntPtr.Zero, IntPtr.Zero);
            } catch { }
        }

        // 끄고 켜 보는 테스트에서는 탐색기를 건드리지 않는다.
        public static bool NoRestart => Environment.GetEnvironmentVariable("IZ_NO_EXPLORER_RESTART") == "1";

        /// <summary>
        /// 탐색기(explorer.exe)를 끄고 다시 켠다. 작업 표시줄과 트레이가 새로 그려진다.
        /// 열려 있던 파일 창은 끄기 전에 적어 두었다가 다시 연다.
        /// </summary>
        public static bool RestartExplorer() {
            // With the test variable set, this reports success without touching explorer.
            if (NoRestart) return true;
            try {
                // The folder windows have to be recorded before the kill, because killing explorer
                // closes them.
                var wins = OpenFolders();
                var procs = Process.GetProcessesByName("explorer");
                // The old process ids let this loop tell a freshly started explorer apart from one
                // that is still shutting down.
                var oldIds = procs.Select(p => p.Id).ToArray();
                foreach (var p in procs) {
                    try { p.Kill(); } catch { }
                }
                // 윈도우가 탐색기를 스스로 다시 띄우는지 잠시 기다린다.
                bool started = false;
                // Waits up to 25 × 200 ms = 5 s for Windows to relaunch explorer by itself, and
                // starts it here only after that. True is returned in both cases.
                for (int i = 0; i < 25 && !started; i++) {
                    Thread.Sleep(200);
                    started = Process.GetProcessesByName("explorer").Any(p => !oldIds.Contains(p.Id));
                }
                if (!started) {
                    Process.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"));
                    started = true;
                }
                // For example "2/3" means two of three saved windows were reopened.
                LastReopen = Reopen(wins) + "/" + wins.Count;
                return started;
            } catch {
                return false;
            }
        }

        /// <summary>마지막으로 다시 연 창 수와 전체 창 수. 진단용.</summary>
        public static string LastReopen = "0/0";

        /// <summary>파일 창을 다시 여는 데 필요한 것만 남긴다.</summary>
        private class FolderWin {
            public string Path;
            public WINDOWPLACEMENT Place;
            public bool HasPlace;
        }

        private static dynamic Shell() => Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));

        /// <summary>창이 보여 주는 실제 경로.</summary>
        private static string FolderPath(dynamic w) {
            string full = (string)w.FullName;
            // Shell.Windows() can list windows hosted by other programs, and only those hosted by
            // explorer.exe are kept.
            if (full == null || !full.EndsWith("explorer.exe", StringComparison.OrdinalIgnoreCase)) return null;
            string fp = null;
            string loc = (string)w.LocationURL;
            if (!string.IsNullOrEmpty(loc) && loc.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) fp = new Uri(loc).LocalPath;
            else {
                // LocationURL 이 비어 있는 가상 폴더는 Document.Folder.Self.Path 로만 나온다. "::" 로 시작하는 것만 쓴다.
                try { string p = (string)w.Document.Folder.Self.Path; if (p != null && p.StartsWith("::")) fp = p; } catch { }
            }
            // Any path containing ".zip" is dropped and will not be reopened.
            return (fp == null || fp.IndexOf(".zip", StringComparison.OrdinalIgnoreCase) >= 0) ? null : fp;
        }

        private static List<FolderWin> OpenFolders() {
            var wins = new List<FolderWin>();
            // 같은 폴더를 두 번 열어 두는 수가 있다(탭 창과 열린 폴더가 함께). 한 번만 다시 연다.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try {
                dynamic shell = Shell();
                foreach (var w in shell.Windows()) {
                    try {
                        string fp = FolderPath(w);
                        // seen.Add returns false for a path already taken, so duplicates are
                        // compared case-insensitively.
                        if (fp == null || !seen.Add(fp)) continue;
                        var fw = new FolderWin { Path = fp };
                        // GetWindowPlacement requires length to be set first. If the call fails,
                        // HasPlace stays false and the window reopens wherever the shell puts it.
                        fw.Place.length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));
                        fw.HasPlace = GetWindowPlacement(new IntPtr((long)w.HWND), ref fw.Place);
                        wins.Add(fw);
                    } catch { }
                }
            } catch { }
            return wins;
        }

        private static HashSet<long> Hwnds() {
            var set = new HashSet<long>();
            try { dynamic shell = Shell(); foreach (var w in shell.Windows()) { try { set.Add((long)w.HWND); } catch { } } } catch { }
            return set;
        }

        /// <summary>저장해 둔 파일 창을 다시 열고 같은 자리에 놓는다. 다시 연 창 수를 돌려준다.</summary>
        private static int Reopen(List<FolderWin> wins) {
            if (wins.Count == 0) return 0;
            // 작업 표시줄이 뜰 때까지 기다린다.
            for (int i = 0; i < 50 && FindWindow("Shell_TrayWnd", null) == IntPtr.Zero; i++) Thread.Sleep(200);
            Thread.Sleep(1500);  // 탐색기가 창을 받을 준비가 되기까지의 시간
            // Shell.Application 으로 열고, 안 되면 탐색기에 직접 시킨다.
            int reopened = 0;
            foreach (var fw in wins) {
                try {
                    // Shell namespace paths starting with "::" cannot be checked on disk and are
                    // always tried. Folder paths that no longer exist are skipped.
                    if (!fw.Path.StartsWith("::") && !Directory.Exists(fw.Path)) continue;
                    // Handles are snapshotted before opening, and the first handle missing from
                    // the snapshot is taken as the new window.
                    var before = Hwnds();
                    try { Shell().Open(fw.Path); } catch { Process.Start("explorer.exe", "\"" + fw.Path + "\""); }
                    // Each folder gets up to 30 × 200 ms = 6 s. A folder whose window never
                    // appears is not counted.
                    for (int a = 0; a < 30; a++) {  // 새 창이 뜰 때까지 살핀다
                        Thread.Sleep(200);
                        var fresh = Hwnds().FirstOrDefault(x => !before.Contains(x));
                        // Zero is FirstOrDefault's result when no new handle has appeared yet.
                        if (fresh != 0) {
                            // 최소화돼 있던 창은 포커스를 뺏지 않고 최소화해 둔다.
                            if (fw.HasPlace) { var wp = fw.Place; if (wp.showCmd == 2) wp.showCmd = 7; SetWindowPlacement(new IntPtr(fresh), ref wp); }
                            reopened++; break;
                        }
                    }
                } catch { }
            }
            return reopened;
        }
    }
}
