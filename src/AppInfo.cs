/*
 * Holds app-wide settings and resources: the version text, update and report endpoints that
 * environment variables can override, the embedded icon and logo, a per-user data folder created
 * on demand, and the UI color palette.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace WinTweak {
    static class AppInfo {
        public const string Name = "SolroVio";
        public const string Version = "0.1.1.0";
        public const bool Store = false;
        public const string HomeUrl = "https://home.example";
        public const string VersionUrl = "https://home.example/wintweak/version.json";
        public const string ReportPostUrl = "https://home.example/wintweak/report";
        public const string PageUrl = "https://home.example/apps/wintweak/";
        public const string HowtoUrl = "https://home.example/apps/wintweak/#howto";
        public const string QnaUrl = "https://home.example/qna/?cat=wintweak";
        public static string VersionText { get { return "V" + Version; } }
        /// <summary>
        /// Any non-null IZ_UPDATE_URL replaces VersionUrl. Otherwise the built-in version URL is
        /// used.
        /// </summary>
        public static string UpdateUrl { get { return Environment.GetEnvironmentVariable("IZ_UPDATE_URL") ?? VersionUrl; } }
        /// <summary>
        /// A non-null IZ_REPORT_URL replaces the built-in report URL, even when it is empty.
        /// </summary>
        public static string ReportUrl { get { return Environment.GetEnvironmentVariable("IZ_REPORT_URL") ?? ReportPostUrl; } }
        public static string ExePath { get { return Assembly.GetExecutingAssembly().Location; } }
        public static Icon AppIcon {
            // Each read opens the embedded resource again and returns a new Icon. The resource
            // stream is closed before the getter returns.
            get { using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream("WinTweak.app.ico")) return new Icon(st); }
        }
        public static Image Logo {
            // Image.FromStream needs its stream to stay open for the image's lifetime. The image
            // is therefore copied into a new Bitmap before both are disposed, and the caller owns
            // that copy.
            get { using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream("WinTweak.logo.png"))
                      using (Image im = Image.FromStream(st)) return new Bitmap(im); }
        }
        // 데이터 폴더 (IZ_DATA_DIR 우선)
        public static string DataDir {
            get {
                // IZ_DATA_DIR, when set, replaces the default folder under LocalApplicationData.
                string d = Environment.GetEnvironmentVariable("IZ_DATA_DIR")
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "TalleTo", "wintweak");
                // CreateDirectory does nothing for an existing folder, so every read guarantees
                // the folder exists. It throws if the folder cannot be created.
                Directory.CreateDirectory(d);
                return d;
            }
        }
        /// <summary>
        /// Shared colors for the UI: an accent and its darker shade, success, failure, dimmed text
        /// and gray.
        /// </summary>
        public static readonly Color Accent = Color.FromArgb(196, 86, 18);
        public static readonly Color AccentDark = Color.FromArgb(156, 68, 14);
        public static readonly Color Ok = Color.FromArgb(29, 122, 51);
        public static readonly Color Bad = Color.FromArgb(179, 38, 30);
        public static readonly Color Dim = Color.FromArgb(120, 120, 120);
        public static readonly Color Gray = Color.FromArgb(160, 160, 160);
    }
}
