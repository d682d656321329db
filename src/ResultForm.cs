/*
 * Shows the outcome of an apply run, confirms a full restore, and switches the DNS servers of the
 * networks in use. ResultForm counts the successful ChangeResult entries for a header and a
 * proportional green bar, lists up to 14 of them, adds notes when Explorer was restarted or a
 * reboot is needed, and offers a retry as admin. RestoreForm condenses a list of Change objects
 * into summary lines before anything is undone. DnsSwitch finds adapters with an IPv4 gateway,
 * reads their DNS from the registry and records each adapter's original value in a tab-separated
 * file. It then sets new values through WMI. Both forms estimate wrapped line counts to size
 * themselves through Done.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace WinTweak {
    /// <summary>한 줄로 요약한 결과 창. 실패한 것은 눈에 띄게 표시.</summary>
    class ResultForm : SmallForm {
        /// <summary>
        /// Only the admin button sets this, together with DialogResult.Retry, so the caller can
        /// tell that a rerun was requested rather than a plain close.
        /// </summary>
        public bool WantAdmin { get; private set; }

        public ResultForm(string head, IList<ChangeResult> res)
            : base("Iz Win Tweak", true) {
            // The same success count feeds the header text and the bar width.
            int ok = res.Count(r => r.Ok);
            Row(new Label {
                Text = string.Format("{0}: {1}개 중 {2}개 바뀜", head, res.Count, ok),
                AutoSize = true, Font = Ui.BigBold,
                Margin = new Padding(0, 0, 0, 10),
            }, false);

            // 진행률 바 — 바뀐 비율을 막대로 보여 줍니다.
            var bar = new Panel { Height = 12, Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(225, 225, 225), Margin = new Padding(0, 0, 0, 10) };
            var fillBar = new Panel { Dock = DockStyle.Left, BackColor = Color.FromArgb(6, 176, 37) };
            bar.Controls.Add(fillBar);
            // The fill panel is docked left, so its width is recomputed on every resize. Integer
            // math applies: 7 of 10 ok on a 400-pixel bar gives 280. With no results the bar is
            // drawn full.
            bar.Resize += (s, e) =>
                fillBar.Width = res.Count == 0 ? bar.Width : bar.Width * ok / res.Count;
            Row(bar, false);

            // 처음 14개만 2단으로 보여 주고, 나머지는 개수만 적습니다.
            var box = new TableLayoutPanel {
                ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 4),
            };
            box.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            box.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Both labels of a row go into consecutive cells of the two-column table, so each
            // result takes exactly one row.
            for (int i = 0; i < Math.Min(res.Count, 14); i++) {
                var r = res[i];
                box.Controls.Add(new Label {
                    Text = r.Ok ? "●" : "✖", AutoSize = true,
                    ForeColor = r.Ok ? Color.FromArgb(6, 140, 37) : AppInfo.Bad, Font = Ui.Bold,
                    Margin = new Padding(0, 3, 6, 3),
                });
                // A failed row appends the error after a colon. MaximumSize wraps long text at 380
                // pixels, which the height estimate below counts as two lines.
                box.Controls.Add(new Label {
                    Text = r.Change.Text + (r.Ok ? "" : ": " + r.Error), AutoSize = true,
                    ForeColor = Color.FromArgb(60, 60, 60), MaximumSize = new Size(380, 0),
                    Margin = new Padding(0, 3, 0, 3),
                });
            }
            // With 20 results this reads "… 외 6개". It goes in the text column of the row after the
            // 14th so it lines up with the names.
            if (res.Count > 14)
                box.Controls.Add(new Label {
                    Text = string.Format("… 외 {0}개", res.Count - 14), AutoSize = true,
                    ForeColor = AppInfo.Dim,
                }, 1, 14);
            Row(box, false);

            // The Explorer note needs at least one successful change that restarts Explorer, and
            // Engine.NoRestart must be false. The height calculation repeats this test.
            if (res.Any(r => r.Ok && r.Change.Restart) && !Engine.NoRestart)
                Row(new Label {
                    Text = "탐색기를 다시 켰습니다. 시작 메뉴 '추천'은 다시 로그인하면 완전히 바뀝니다.",
                    AutoSize = true, ForeColor = AppInfo.Dim, Font = Ui.Small,
                    MaximumSize = new Size(420, 0),
                }, false);
            // 키보드 줄은 PC를 다시 시작해야 적용되므로 따로 알립니다.
            bool reboot = res.Any(r => r.Ok && r.Change.Reboot);
            if (reboot) Row(new Label {
                Text = "키보드 줄(F1 키 막기, Caps Lock 등)은 PC를 다시 시작하면 적용됩니다.",
                AutoSize = true, ForeColor = AppInfo.AccentDark, Font = Ui.Small,
                MaximumSize = new Size(420, 0), Margin = new Padding(3, 4, 3, 0),
            }, false);

            var close = new Button {
                Text = "닫기", Size = new Size(100, 30), UseVisualStyleBackColor = true,
                DialogResult = DialogResult.OK, Margin = new Padding(8, 0, 0, 0) };
            var redo = new Button {
                Text = "관리자로 다시 실행", Size = new Size(150, 30),
                UseVisualStyleBackColor = true, Margin = new Padding(0) };
            // Assigning DialogResult on a form shown with ShowDialog closes it, so this click ends
            // the dialog with Retry.
            redo.Click += (s, e) => { WantAdmin = true; DialogResult = DialogResult.Retry; };
            // The button appears when any result is flagged NeedsAdmin, whether or not that result
            // also failed.
            redo.Visible = res.Any(r => r.NeedsAdmin);
            Row(Buttons(redo, close), false);
            // Enter and Escape both go to the close button, so neither one triggers the admin
            // rerun.
            AcceptButton = close; CancelButton = close;
            // Each shown row counts as one line if its text, plus the error and two characters for
            // ": " when it failed, fits in 40 characters, and as two otherwise. The overflow label
            // adds one. For example, three short successes and one long failure give 5 lines.
            int setLines = res.Take(14).Sum(r => r.Change.Text.Length + (r.Ok ? 0 : r.Error.Length + 2) <= 40 ? 1 : 2)
                + (res.Count > 14 ? 1 : 0);
            bool restartShown = res.Any(r => r.Ok && r.Change.Restart) && !Engine.NoRestart;
            // Continuing the example with the Explorer note shown and no reboot note: 150 + 5×23 +
            // 34 = 299 pixels tall.
            Done(new Size(460, 150 + setLines * 23 + (restartShown ? 34 : 0) + (reboot ? 26 : 0)));
        }

        /// <summary>디자인 시험용 샘플.</summary>
        public static ResultForm Sample() {
            // The sample builds three successful tweak results and one failed startup item flagged
            // NeedsAdmin, so the admin button appears.
            var all = Tweaks.All();
            Change C(string id, bool on) { return new Change { Tweak = all.First(x => x.Id == id), On = on }; }
            var item = new StartupItem { Name = "Adobe 업데이트", Where = "모든 사용자" };
            var res = new List<ChangeResult> {
                new ChangeResult { Change = C("exp_hidden", true), Ok = true },
                new ChangeResult { Change = C("tb_widgets", false), Ok = true },
                new ChangeResult { Change = C("ad_tips", true), Ok = true },
                new ChangeResult { Change = new Change { Item = item, On = false },
                    Ok = false, NeedsAdmin = true, Error = "관리자 권한이 필요합니다" },
            };
            return new ResultForm("적용 끝", res);
        }
    }

    /// <summary>지금 것을 모두 되돌리기 전에 보여 주는 확인 창.</summary>
    class RestoreForm : SmallForm {
        public RestoreForm(IList<Change> list) : base("모두 원래대로", false) {
            Row(new Label {
                Text = string.Format("바꾼 항목 {0}개를 모두 바꾸기 전 상태로 돌립니다", list.Count),
                AutoSize = true, Font = Ui.BigBold, Margin = new Padding(0, 0, 0, 12),
            }, false);
            var lines = new List<string>();
            // Only tweaks are grouped here. Groups are ordered by key, and each label is the group
            // name with its first three characters dropped and " 끄기" removed, followed by that
            // group's count.
            var groups = list.Where(c => c.Tweak != null)
                .GroupBy(c => c.Tweak.Group).OrderBy(g => g.Key)
                .Select(g => string.Format("{0} {1}",
                    Tweaks.GroupNames[g.Key].Substring(3).Replace(" 끄기", ""), g.Count()))
                .ToList();
            // All groups share one bullet line, joined by " · ".
            if (groups.Count > 0) lines.Add("· " + string.Join(" · ", groups));
            // 시작 프로그램은 '꺼 둔 것'과 '켠 것'을 풀어서 적어 줍니다.
            var items = list.Where(c => c.Item != null).ToList();
            // Startup items whose change turns them on are reported as "turned back on", and the
            // rest as "turned back off".
            var on = items.Where(c => c.On).Select(c => c.Item.Name).ToList();
            var off = items.Where(c => !c.On).Select(c => c.Item.Name).ToList();
            // Shows at most three names and then a count of the rest. Five names A to E give "A,
            // B, C 외 2".
            string Names(List<string> n) {
                return string.Join(", ", n.Take(3)) + (n.Count > 3 ? " 외 " + (n.Count - 3) : "");
            }
            if (on.Count > 0) lines.Add(string.Format("· 시작 프로그램: 꺼 둔 {0}개({1})를 다시 켬", on.Count, Names(on)));
            if (off.Count > 0) lines.Add(string.Format("· 시작 프로그램: 켠 {0}개({1})를 다시 끔", off.Count, Names(off)));
            if (list.Any(c => c.Restart))
                lines.Add("· 탐색기가 한 번 다시 켜집니다(열려 있던 폴더 창은 다시 열림)");
            if (list.Any(c => c.Reboot))
                lines.Add("· 키보드 줄은 PC를 다시 시작하면 원래대로 돌아옵니다");
            // This closing line is always added, so the list never ends up empty.
            lines.Add("· 저장해 둔 원래 값은 지우지 않습니다");
            foreach (string l in lines)
                Row(new Label {
                    Text = l, AutoSize = true, ForeColor = Color.FromArgb(60, 60, 60),
                    MaximumSize = new Size(420, 0), Margin = new Padding(0, 0, 0, 6),
                }, false);
            var ok = new RoundButton {
                Text = "원래대로", Size = new Size(96, 30), Look = ButtonLook.Soft,
                DialogResult = DialogResult.OK, Margin = new Padding(0, 0, 8, 0) };
            var no = new Button {
                Text = "취소", Size = new Size(84, 30), UseVisualStyleBackColor = true,
                DialogResult = DialogResult.Cancel, Margin = new Padding(0) };
            Row(Buttons(ok, no), false);
            AcceptButton = ok; CancelButton = no;
            // Each line longer than 44 characters counts as two at 26 pixels each. Four lines with
            // one long line give 110 + 5×26 = 240.
            Done(new Size(460, 110 + lines.Sum(l => l.Length > 44 ? 2 : 1) * 26));
        }

        /// <summary>디자인 시험용 샘플.</summary>
        public static RestoreForm Sample() {
            // The sample mixes eight tweaks from several groups with one startup item so that most
            // of the summary line kinds appear.
            var all = Tweaks.All();
            var list = new List<Change>();
            foreach (string id in new[] { "menu_classic", "exp_ext", "tb_left", "tb_search",
                                          "tb_widgets", "ad_start", "ad_lock", "ad_suggest" })
                list.Add(new Change { Tweak = all.First(x => x.Id == id), On = false });
            list.Add(new Change { Item = new StartupItem { Name = "Microsoft Teams" }, On = true });
            return new RestoreForm(list);
        }
    }

    /// <summary>DNS 바꾸기. DNS = 인터넷 이름을 숫자로 바꿔 주는 곳.
    /// 지금 쓰이는 네트워크의 DNS를 바꾸고, 바꾸기 전 값을 파일에 적어 두었다가 되돌립니다.</summary>
    static class DnsSwitch {
        /// <summary>
        /// The adapter GUID is appended to this path under HKLM to reach its per-interface TCP/IP
        /// values.
        /// </summary>
        const string Ifs = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\";

        public static readonly string[] Google = new[] { "8.8.8.8", "8.8.4.4" };
        public static readonly string[] Cloudflare = new[] { "1.1.1.1", "1.0.0.1" };

        /// <summary>원래 값을 적어 둔 파일. 여러 네트워크를 쓰므로 네트워크마다 한 줄씩.
        /// '사용하기'는 아직 적지 않은 네트워크만 보탭니다.</summary>
        public static string OriginalFile { get { return System.IO.Path.Combine(AppInfo.DataDir, "dns_original.txt"); } }

        /// <summary>지금 쓰이는 네트워크 = 인터넷 게이트웨이가 붙어 있는 것(가상 어댑터 제외). 목록은 5초간 기억해 둡니다.</summary>
        static List<Adapter> cache;
        static DateTime cacheAt;
        /// <summary>
        /// The adapter list is rebuilt only when there is none yet or it is more than 5 seconds
        /// old. Set clears it so the next call enumerates again.
        /// </summary>
        public static List<Adapter> Active() {
            if (cache == null || (DateTime.UtcNow - cacheAt).TotalSeconds > 5) {
                var res = new List<Adapter>();
                foreach (var n in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()) {
                    if (n.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    if (n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                     || n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel) continue;
                    System.Net.NetworkInformation.IPInterfaceProperties pr;
                    // Adapters whose IP properties throw are skipped instead of failing the whole
                    // scan.
                    try { pr = n.GetIPProperties(); } catch { continue; }
                    // An adapter counts only if it has an IPv4 gateway other than 0.0.0.0.
                    if (!pr.GatewayAddresses.Any(g => g.Address.AddressFamily ==
                            System.Net.Sockets.AddressFamily.InterNetwork
                            && !g.Address.Equals(System.Net.IPAddress.Any))) continue;
                    // The Id is used as a registry subkey and as the WMI SettingID, so only braced
                    // GUID-style ids are kept.
                    if (string.IsNullOrEmpty(n.Id) || !n.Id.StartsWith("{")) continue;
                    res.Add(new Adapter { Guid = n.Id, Name = n.Description ?? "" });
                }
                cache = res; cacheAt = DateTime.UtcNow;
            }
            // DNS values are re-read on every call, even from the cache, so callers always see
            // current settings. The returned list is new but shares the same Adapter objects.
            foreach (var a in cache) a.Static = ReadStatic(a.Guid);
            return cache.ToList();
        }

        /// <summary>지금 적혀 있는 DNS(비어 있으면 자동). 못 읽으면 빈 배열.</summary>
        public static string[] ReadStatic(string guid) {
            try {
                // The 64-bit registry view is opened so that the same key is read whatever the
                // process bitness. A missing key yields null, which Split turns into an empty
                // array.
                using (var hk = Microsoft.Win32.RegistryKey.OpenBaseKey(
                           Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                using (var k = hk.OpenSubKey(Ifs + guid))
                    return Split(k?.GetValue("NameServer") as string);
            } catch { return new string[0]; }
        }
        static string[] Split(string s) {
            return (s ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
        /// <summary>
        /// The comparison is order-sensitive, so the Google pair reversed does not count as the
        /// same.
        /// </summary>
        public static bool Same(string[] a, string[] b) { return a.SequenceEqual(b); }

        /// <summary>지금 쓰이는 모든 네트워크가 이 DNS를 쓰는 중이면 참.</summary>
        public static bool IsUsing(string[] dns) {
            try {
                var act = Active();
                // With no active adapters this returns false, so an offline machine never reports
                // a provider as in use.
                return act.Count > 0 && act.All(a => Same(a.Static, dns));
            } catch { return false; }
        }

        public static Dictionary<string, string[]> Originals() {
            // Keys are GUIDs compared case-insensitively. A later line for the same GUID
            // overwrites an earlier one.
            var d = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            try {
                if (System.IO.File.Exists(OriginalFile))
                    foreach (string ln in System.IO.File.ReadAllLines(OriginalFile, System.Text.Encoding.UTF8)) {
                        string[] f = ln.Split('\t');
                        // Lines without a tab or a braced key are ignored. An empty second field
                        // becomes an empty array, meaning automatic.
                        if (f.Length >= 2 && f[0].StartsWith("{")) d[f[0]] = Split(f[1]);
                    }
            } catch { }
            return d;
        }
        /// <summary>
        /// No exceptions are caught here, so a write failure propagates out of Use before any DNS
        /// is changed.
        /// </summary>
        static void SaveOriginals(Dictionary<string, string[]> d) {
            // The whole file is rewritten as UTF-8 without a BOM.
            System.IO.File.WriteAllLines(OriginalFile, d.Select(x => x.Key + "\t" + string.Join(",", x.Value)),
                new System.Text.UTF8Encoding(false));
        }

        /// <summary>DNS를 바꾼 뒤로 다른 곳에서 바꾼 흔적이 있나.</summary>
        public static bool Changed() {
            // Returns true when any active adapter that has a recorded original now holds
            // something else. Adapters with no record never count.
            var orig = Originals();
            if (orig.Count == 0) return false;
            try {
                return Active().Any(a => { string[] o;
                    return orig.TryGetValue(a.Guid, out o) && !Same(o, a.Static); });
            } catch { return false; }
        }

        /// <summary>'사용하기'. 원래 값을 처음에 한 번만 적어 둡니다.</summary>
        public static void Use(string[] dns) {
            var act = Active();
            if (act.Count == 0) throw new InvalidOperationException("사용 중인 네트워크가 없습니다");
            var orig = Originals();
            // Only adapters without a record are added, so the first original survives later
            // calls. Use(Google) followed by Use(Cloudflare) still keeps the values from before
            // Google.
            bool add = false; foreach (var a in act) if (!orig.ContainsKey(a.Guid)) { orig[a.Guid] = a.Static; add = true; }
            if (add) SaveOriginals(orig);
            // A failure on one adapter throws and leaves the later adapters unchanged.
            foreach (var a in act) Set(a.Guid, dns);
        }
        /// <summary>'사용 중이지 않게'. 적어 둔 원래 값으로 되돌리는 것이지, 비워 버리는 것이 아닙니다
        /// (이 DNS를 쓰는 네트워크만 되돌림).</summary>
        public static void StopUsing(string[] dns) {
            var orig = Originals();
            foreach (var a in Active()) {
                // Adapters not currently set to exactly this list are left alone.
                if (!Same(a.Static, dns)) continue;
                // The fallback is an empty list, meaning automatic. It is used when there is no
                // record or when the record itself equals dns, so restoring never reapplies the
                // same servers.
                string[] back; var v = orig.TryGetValue(a.Guid, out back) && !Same(back, dns) ? back : new string[0]; Set(a.Guid, v);
            }
        }
        /// <summary>적어 둔 원래 값과 다른 네트워크를 모두 원래 값으로 돌림.</summary>
        public static void RestoreAll() {
            var orig = Originals();
            // Only adapters that have a record and differ from it are written, which avoids
            // needless WMI calls.
            foreach (var a in Active()) { string[] v; if (orig.TryGetValue(a.Guid, out v) && !Same(v, a.Static)) Set(a.Guid, v); }
        }

        static void Set(string guid, string[] dns) {
            // The GUID is concatenated into the WQL query, so a quote character is rejected before
            // the query is built.
            if (guid.IndexOf('\'') >= 0) throw new ArgumentException("guid");
            using (var q = new System.Management.ManagementObjectSearcher(
                       "SELECT * FROM Win32_NetworkAdapterConfiguration WHERE SettingID = '" + guid + "'")) {
                bool any = false;
                foreach (System.Management.ManagementObject o in q.Get()) using (o) {
                    any = true;
                    var prm = o.GetMethodParameters("SetDNSServerSearchOrder");
                    // An empty list is passed as null rather than as an empty array.
                    prm["DNSServerSearchOrder"] = dns.Length > 0 ? dns : null;
                    uint r = Convert.ToUInt32(o.InvokeMethod("SetDNSServerSearchOrder", prm, null)["ReturnValue"]);
                    // Return code 91 is raised as UnauthorizedAccessException. 0 and 1 are
                    // accepted, and any other code throws with its number in the message.
                    if (r == 91) throw new UnauthorizedAccessException("admin");
                    if (r != 0 && r != 1) throw new InvalidOperationException("DNS를 바꾸지 못했습니다(" + r + ")");
                }
                if (!any) throw new InvalidOperationException("네트워크 어댑터를 찾지 못했습니다");
            }
            // This is reached only after a successful write. Dropping the cache makes the next
            // Active call enumerate adapters again.
            cache = null;
        }

        /// <summary>
        /// Static is filled in by Active on each call and is not kept up to date by this class in
        /// between.
        /// </summary>
        public class Adapter { public string Guid; public string Name; public string[] Static; }
    }
}
