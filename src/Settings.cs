/*
 * Loads and saves the main window's position, size and maximized flag as key=value lines in
 * settings.txt, with a missing file giving all zeros.
 */
using System.IO;

namespace WinTweak {
    /// <summary>메인 창의 자리와 크기. AppInfo.DataDir의 settings.txt에 "키=값" 줄로 적습니다.</summary>
    class Settings {
        public int WinX, WinY, WinW, WinH;   // 크기가 0이면 기억한 자리가 없음
        public bool WinMax;

        static string FilePath { get { return Path.Combine(AppInfo.DataDir, "settings.txt"); } }

        /// <summary>파일이 없으면 기본값. 모르는 키는 건너뛰고, 숫자가 아니면 0.</summary>
        public static Settings Load() {
            var s = new Settings();
            if (!File.Exists(FilePath)) return s;
            foreach (string line in File.ReadAllLines(FilePath)) {
                // Splits at the first '=', so everything after it is the value.
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string v = line.Substring(eq + 1);
                int n;
                // A failed parse leaves n at 0, so "WinW=abc" reads as no remembered size.
                int.TryParse(v, out n);
                switch (line.Substring(0, eq)) {
                    case "WinX": s.WinX = n; break;
                    case "WinY": s.WinY = n; break;
                    case "WinW": s.WinW = n; break;
                    case "WinH": s.WinH = n; break;
                    // Only the exact text "1" counts as maximized.
                    case "WinMax": s.WinMax = v == "1"; break;
                }
            }
            return s;
        }

        public void Save() {
            // The whole file is rewritten on every save, dropping any keys Load skipped.
            File.WriteAllLines(FilePath, new[] {
                "WinX=" + WinX, "WinY=" + WinY, "WinW=" + WinW, "WinH=" + WinH, "WinMax=" + (WinMax ? "1" : "0") });
        }
    }
}
