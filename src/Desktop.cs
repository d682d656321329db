using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace WinTweak {
    /// <summary>
    /// 바탕 화면 아이콘 숨기기/보이기와 그 단축키(Ctrl+Alt+D).
    /// </summary>
    static class Desktop {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindow(string c, string n);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string c, string n);

        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr h);

        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr h, uint msg, IntPtr w, IntPtr l);

        public static readonly RegVal HideVal = new RegVal {
            Key = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
            Name = "HideIcons", On = 1, Off = 0 };

        /// <summary>지금 아이콘이 보이는가. 바탕 화면 창을 못 찾으면(Mono 포함) null.</summary>
        public static bool? Visible() {
            var v = DefView();
            var list = v == IntPtr.Zero ? IntPtr.Zero : FindWindowEx(v, IntPtr.Zero, "SysListView32", null);
            return list == IntPtr.Zero ? (bool?)null : IsWindowVisible(list);
        }

        /// <summary>보이면 숨기고 숨어 있으면 보인다.</summary>
        public static void Toggle() {
            var v = DefView();
            // 바탕 화면의 [아이콘 표시] 명령: HideIcons도 탐색기가 적는다
            if (v != IntPtr.Zero) { SendMessage(v, 0x0111 /*WM_COMMAND*/, (IntPtr)0x7402, IntPtr.Zero); return; }
            Reg.SetOn(HideVal, Reg.Read(HideVal).SameAs(HideVal.On, HideVal.Kind) ? HideVal.Off : HideVal.On);
            Engine.Notify();
        }

        // 아이콘 창의 부모. 배경 슬라이드 쇼 때는 Progman이 아니라 WorkerW 아래에 있다
        static IntPtr DefView() {
            try {
                var v = FindWindowEx(FindWindow("Progman", null), IntPtr.Zero, "SHELLDLL_DefView", null);
                for (var w = IntPtr.Zero; v == IntPtr.Zero && (w = FindWindowEx(IntPtr.Zero, w, "WorkerW", null)) != IntPtr.Zero; )
                    v = FindWindowEx(w, IntPtr.Zero, "SHELLDLL_DefView", null);
                return v;
            } catch (TypeLoadException) {
                // user32가 없거나(DllNotFound) Mono처럼 함수가 없을 때(EntryPointNotFound)
                return IntPtr.Zero;
            }
        }

        // 단축키는 시작 메뉴 안의 바로 가기에서만 듣는다
        public static string HotkeyLink {
            get { return Path.Combine(Path.GetDirectoryName(StartMenu.LinkPath), "바탕 화면 아이콘 켜고 끄기.lnk"); }
        }

        public static bool HotkeyOn { get { return File.Exists(HotkeyLink); } }

        /// <summary>Ctrl+Alt+D 바로 가기를 만들거나 지운다. 프로그램이 꺼져 있어도 듣는다.</summary>
        public static void SetHotkey(bool on) {
            var dir = Path.GetDirectoryName(HotkeyLink);
            if (on) {
                Directory.CreateDirectory(dir);
                new ShellLink { Target = AppInfo.ExePath, Args = "--toggle-desktop",
                    WorkDir = Path.GetDirectoryName(AppInfo.ExePath), HotKey = 0x0644 /*Ctrl+Alt+D*/ }.Save(HotkeyLink);
            } else {
                File.Delete(HotkeyLink);
                if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
            }
        }

        public static void FixIfMoved() {
            if (HotkeyOn && !string.Equals(ShellLink.Load(HotkeyLink).Target, AppInfo.ExePath, StringComparison.OrdinalIgnoreCase)) SetHotkey(true);
        }
    }
}
