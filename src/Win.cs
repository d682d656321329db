using Microsoft.Win32;

namespace WinTweak
{
    /// <summary>이 PC의 윈도우 버전 (HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion).</summary>
    static class Win
    {
        static string Value(string name)
        {
            return Reg.Read(new RegVal { Hive = RegistryHive.LocalMachine, Key = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                Name = name, Kind = RegistryValueKind.String }).Data as string;
        }

        /// <summary>빌드 번호. 못 읽으면 0.</summary>
        public static int Build { get; } = int.TryParse(Value("CurrentBuildNumber"), out int b) ? b : 0;

        public static bool Is11 { get { return Build >= 22000; } }

        /// <summary>오른쪽 위에 보이는 이름. 예: "Windows 11 23H2"</summary>
        public static string ShortName
        {
            get
            {
                if (Build == 0) return "Windows";
                string v = Value("DisplayVersion");
                return "Windows " + (Is11 ? "11" : "10") + (string.IsNullOrEmpty(v) ? "" : " " + v);
            }
        }
    }
}
