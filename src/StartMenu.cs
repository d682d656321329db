using System;
using System.IO;
using System.Linq;

namespace WinTweak {
    /// <summary>
    /// 시작 → [Sample Apps] → [Win Tweak] 바로 가기.
    /// </summary>
    static class StartMenu {
        // Mono는 SpecialFolder.Programs에 ""를 주므로 ApplicationData에서 만든다
        public static string LinkPath {
            get {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Microsoft", "Windows", "Start Menu", "Programs", "Sample Apps", "Win Tweak.lnk");
            }
        }

        public static bool IsRegistered { get { return File.Exists(LinkPath); } }

        /// <summary>바로 가기가 가리키는 실행 파일. 바로 가기가 없으면 null.</summary>
        public static string RegisteredExe() {
            return IsRegistered ? ShellLink.Load(LinkPath).Target : null;
        }

        public static void Register() {
            Directory.CreateDirectory(Path.GetDirectoryName(LinkPath));
            new ShellLink { Target = AppInfo.ExePath, WorkDir = Path.GetDirectoryName(AppInfo.ExePath) }.Save(LinkPath);
        }

        /// <summary>바로 가기를 지우고, 폴더가 비면 폴더도 지운다.</summary>
        public static void Unregister() {
            File.Delete(LinkPath);
            var dir = Path.GetDirectoryName(LinkPath);
            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
        }

        /// <summary>실행 파일을 옮긴 뒤라면 바로 가기를 지금 위치로 다시 쓴다.</summary>
        public static void FixIfMoved() {
            if (IsRegistered && !string.Equals(RegisteredExe(), AppInfo.ExePath, StringComparison.OrdinalIgnoreCase)) Register();
        }
    }
}
