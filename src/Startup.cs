/*
 * Lists programs registered to start at sign-in from three Run keys, and reads or sets each one's
 * state through the matching StartupApproved binary value. Each StartupItem pairs a Run value name
 * with an Approved RegVal. Writes go through Reg.SetOn, so the first change records the prior
 * value, which OriginalEnabled and Changed compare against.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace WinTweak
{
    /// <summary>
    /// PC를 켤 때 같이 켜지는 프로그램 하나(Run 키의 값 하나).
    /// 켬/끔은 작업 관리자 [시작 앱]처럼 StartupApproved 값에 적는다.
    /// </summary>
    class StartupItem
    {
        /// <summary>
        /// Id is the place tag, a colon and the value name, such as "HKLM32:name"; Company comes
        /// from the program file's version info.
        /// </summary>
        public string Id, Name, Company = "", Where;
        public bool NeedsAdmin;
        public RegVal Approved;

        // 값이 없거나 첫 바이트가 2면 켬, 3이면 끔
        static bool On(RegData d) { return !d.Exists || !(d.Data is byte[] b) || b.Length == 0 || b[0] != 3; }

        public bool Enabled { get { return On(Reg.Read(Approved)); } }

        /// <summary>바꾸기 전 상태. 이 프로그램이 아직 건드리지 않았으면 null.</summary>
        public bool? OriginalEnabled
        {
            get { Original o = Reg.OriginalOf(Approved); return o == null ? (bool?)null : On(o.Data); }
        }

        /// <summary>
        /// True only when an original is on record and the current state differs from it.
        /// </summary>
        public bool Changed { get { bool? o = OriginalEnabled; return o.HasValue && o.Value != Enabled; } }

        // 12바이트: 켬 = 02 00 00 00 + 0 여덟 개, 끔 = 03 00 00 00 + 끈 시각(FILETIME)
        public void Set(bool on)
        {
            var b = new byte[12];
            b[0] = (byte)(on ? 2 : 3);
            // On off, bytes 4 to 11 take the current time as a FILETIME; on on, they stay zero.
            if (!on) BitConverter.GetBytes(DateTime.Now.ToFileTime()).CopyTo(b, 4);
            Reg.SetOn(Approved, b);
        }
    }

    static class Startup
    {
        const string Run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Ends with a backslash so "Run" or "Run32" can be appended directly.
        /// </summary>
        const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

        // 32비트 Run은 WOW6432Node로 읽는다 — 어느 등록부에서나 따로 있는 키가 된다
        static readonly (string tag, RegistryHive hive, string run, string approved, string where)[] Places =
        {
            ("HKCU", RegistryHive.CurrentUser, Run, Approved + "Run", "현재 사용자"),
            ("HKLM", RegistryHive.LocalMachine, Run, Approved + "Run", "모든 사용자"),
            ("HKLM32", RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", Approved + "Run32", "모든 사용자"),
        };

        public static List<StartupItem> List()
        {
            var l = new List<StartupItem>();
            foreach (var p in Places)
                using (var b = RegistryKey.OpenBaseKey(p.hive, RegistryView.Registry64))
                using (var k = b.OpenSubKey(p.run))
                {
                    if (k == null) continue;
                    foreach (string name in k.GetValueNames())
                    {
                        // The unnamed default value of a Run key is skipped.
                        if (name.Length == 0) continue;
                        string exe = ExeOf(k.GetValue(name) as string ?? "");
                        l.Add(new StartupItem
                        {
                            Id = p.tag + ":" + name, Name = name, Where = p.where, NeedsAdmin = p.hive == RegistryHive.LocalMachine,
                            Company = File.Exists(exe) ? FileVersionInfo.GetVersionInfo(exe).CompanyName ?? "" : "",
                            Approved = new RegVal { Hive = p.hive, Key = p.approved, Name = name, Kind = RegistryValueKind.Binary }
                        });
                    }
                }
            return l;
        }

        /// <summary>실행 줄에서 프로그램 파일: 따옴표 안, 아니면 ".exe"까지, 그것도 없으면 첫 빈칸까지.</summary>
        public static string ExeOf(string command)
        {
            // "\"C:\App\a.exe\" /min" gives C:\App\a.exe, "C:\Tools\b.exe -x" gives C:\Tools\b.exe
            // and "foo bar" gives foo; a quote with no closing quote returns everything after it.
            string s = Environment.ExpandEnvironmentVariables(command).Trim();
            if (s.StartsWith("\""))
            {
                int q = s.IndexOf('"', 1);
                return q > 0 ? s.Substring(1, q - 1) : s.Substring(1);
            }
            int x = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (x >= 0) return s.Substring(0, x + 4);
            int sp = s.IndexOf(' ');
            return sp < 0 ? s : s.Substring(0, sp);
        }
    }
}
