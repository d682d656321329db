using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace WinTweak.Tests
{
    public class ProgramTests : Scratch
    {
        [Fact]
        public void TestListPrintsEveryTweak()
        {
            string exe = typeof(Program).Assembly.Location, log = Path.Combine(Dir, "list.txt");
            bool mono = Type.GetType("Mono.Runtime") != null;
            var psi = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + "--test list \"log=" + log + "\"")
                { UseShellExecute = false };
            psi.EnvironmentVariables["IZ_DATA_DIR"] = Dir;
            using (var p = Process.Start(psi))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
            string text = File.ReadAllText(log);
            foreach (string id in new[] { "menu_classic", "exp_thispc", "exp_hidden", "exp_ext", "desk_hide", "desk_hotkey",
                                          "tb_search", "tb_left", "tb_widgets", "tb_seconds", "ad_start", "ad_suggest",
                                          "ad_onedrive", "ad_tips", "ad_lock", "kb_f1", "kb_caps_off", "kb_caps_han",
                                          "kb_ralt_han", "kb_insert_off", "dns_google", "dns_cloudflare" })
                Assert.Contains("TWEAK\t" + id + "\t", text);
        }
    }
}
