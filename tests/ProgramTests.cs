using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace WinTweak.Tests
{
    public class ProgramTests : Scratch
    {
        // 사용자가 하듯 프로그램을 따로 띄운다: 이 테스트의 데이터 폴더, 오류 상자·탐색기 재시작·새 버전 확인 없이
        int Run(string args, params (string name, string value)[] env)
        {
            string exe = typeof(Program).Assembly.Location;
            bool mono = Type.GetType("Mono.Runtime") != null;
            var psi = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + args) { UseShellExecute = false };
            psi.EnvironmentVariables["IZ_DATA_DIR"] = Dir;
            psi.EnvironmentVariables["IZ_NO_CRASH_BOX"] = "1";
            psi.EnvironmentVariables["IZ_NO_EXPLORER_RESTART"] = "1";
            psi.EnvironmentVariables["IZ_UPDATE_URL"] = "";
            foreach (var (name, value) in env) psi.EnvironmentVariables[name] = value;
            using (var p = Process.Start(psi))
            {
                if (!p.WaitForExit(120000)) { p.Kill(); Assert.Fail(args + ": did not end"); }
                return p.ExitCode;
            }
        }

        string Data(string name) { return Path.Combine(Dir, name); }

        [Fact]
        public void TestListPrintsEveryTweak()
        {
            Assert.Equal(0, Run("--test list \"log=" + Data("list.txt") + "\""));
            string text = File.ReadAllText(Data("list.txt"));
            foreach (string id in new[] { "menu_classic", "exp_thispc", "exp_hidden", "exp_ext", "desk_hide", "desk_hotkey",
                                          "tb_search", "tb_left", "tb_widgets", "tb_seconds", "ad_start", "ad_suggest",
                                          "ad_onedrive", "ad_tips", "ad_lock", "kb_f1", "kb_caps_off", "kb_caps_han",
                                          "kb_ralt_han", "kb_insert_off", "dns_google", "dns_cloudflare" })
                Assert.Contains("TWEAK\t" + id + "\t", text);
        }

        [Fact]
        public void MainWindowStartsAndEndsWithItsPicture()
        {
            Assert.Equal(0, Run("", ("IZ_SHOT", Data("main.png"))));
            Assert.True(File.Exists(Data("main.png")));
            Assert.False(File.Exists(Data("error.txt")));
        }

        [Fact]
        public void ApplyPendingAppliesTheSavedRows()
        {
            var v = Tweaks.All().First(t => t.Id == "exp_hidden").Vals[0];
            Put(v, v.Off);
            File.WriteAllText(Data("pending.txt"), "t:exp_hidden\t1\r\n");
            Assert.Equal(0, Run("--apply-pending", ("IZ_SHOT", Data("main.png"))));
            Assert.Equal(v.On, Reg.Read(v).Data);
            Assert.False(File.Exists(Data("pending.txt")));
            Reg.ReloadOriginals();
            Assert.Equal(v.Off, Reg.OriginalOf(v).Data.Data);
        }

        [Fact]
        public void CrashGoesToTheLog()
        {
            File.WriteAllText(Data("originals.txt"), "broken\tnone\t\r\n");
            int code = Run("--toggle-desktop");
            File.Delete(Data("originals.txt"));
            Assert.Equal(0, code);
            string log = File.ReadAllText(Data("error.txt"));
            Assert.Contains("ArgumentOutOfRangeException", log);
            Assert.Contains("at WinTweak.Reg.ReloadOriginals", log);
        }

        [Theory]
        [InlineData("--result-ui")]
        [InlineData("--restore-ui")]
        [InlineData("--clean-ui")]
        [InlineData("--report-ui")]
        public void SingleWindowShowsAndCloses(string which)
        {
            Directory.CreateDirectory(Data("local"));
            Directory.CreateDirectory(Data("temp"));
            Assert.Equal(0, Run(which, ("IZ_SHOT", Data("win.png")), ("IZ_CLEAN_LOCAL", Data("local")), ("IZ_CLEAN_TEMP", Data("temp"))));
            Assert.True(File.Exists(Data("win.png")));
        }
    }
}
