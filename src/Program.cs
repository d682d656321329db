/*
 * Chooses how the program runs from its command-line arguments: a self-test, a preview of one
 * form, a one-shot desktop toggle, or the normal main window. The crash handlers are hooked up
 * before any mode starts, so an unhandled exception in any of them reaches Crash. Crash appends
 * the full exception to an error file in the data folder and then either shows a message box or
 * stays silent. TestMode runs each argument in order and writes one tab-separated line per result
 * into a buffer. It saves that buffer to a file only if a log path was given, and it returns the
 * number of failures as the exit code.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WinTweak
{
    static class Program
    {
        /// <summary>
        /// WinForms needs a single-threaded apartment on the UI thread for its windows and common
        /// dialogs.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // CatchException sends UI-thread exceptions to ThreadException, where the app can
            // carry on, rather than to the AppDomain handler.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Crash(e.Exception, true);
            // ExceptionObject need not be an Exception; in that case the cast gives null and Crash
            // returns without doing anything.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Crash(e.ExceptionObject as Exception, false);

            // These modes are chosen only by the first argument, with an exact, case-sensitive
            // match; the --test exit code is TestMode's failure count.
            if (args.Length >= 1 && args[0] == "--test")
                return TestMode(args.Skip(1).ToArray());
            if (args.Length >= 1 && args[0] == "--report-ui")
            {
                Application.Run(new ReportForm(Report.Info(Tweaks.All(), Startup.List(), null)));
                return 0;
            }
            if (args.Length >= 1 && args[0] == "--result-ui")
            {
                Application.Run(ResultForm.Sample());
                return 0;
            }
            if (args.Length >= 1 && args[0] == "--restore-ui")
            {
                Application.Run(RestoreForm.Sample());
                return 0;
            }
            if (args.Length >= 1 && args[0] == "--clean-ui")
            {
                Application.Run(new CleanForm());
                return 0;
            }
            // Unlike the modes above, --toggle-desktop and --apply-pending are found at any
            // position in the arguments.
            if (args.Contains("--toggle-desktop"))
            {
                // A failed toggle is written to the crash file with canGoOn false, and the exit
                // code is still 0.
                try { Desktop.Toggle(); } catch (Exception ex) { Crash(ex, false); }
                return 0;
            }

            // Both link repairs run before the main window opens, on every normal start.
            StartMenu.FixIfMoved();
            Desktop.FixIfMoved();
            Application.Run(new MainForm(Settings.Load(), args.Contains("--apply-pending")));
            return 0;
        }

        /// <summary>명령줄 자가 시험.</summary>
        /// <param name="args">명령 또는 명령=값 나열.</param>
        /// <returns>실패한 명령의 건수, 모두 맞으면 0.</returns>
        // 알 수 없는 명령은 실패로 센다.
        static int TestMode(string[] args)
        {
            var sb = new System.Text.StringBuilder();
            string outFile = null;
            string reportUrl = null, reportBody = "", reportMail = "";
            var attach = new System.Collections.Generic.List<string>();
            sb.AppendLine(string.Format("{0} {1} test build={2} win11={3} admin={4}",
                "Iz Win Tweak", AppInfo.VersionText, Win.Build, Win.Is11, Reg.IsAdmin));
            var fail = 0;
            foreach (var a in args)
            {
                // Only an '=' after the first character splits key from value, so "=x" is taken
                // whole as a key. For example, "SET=Foo:1" gives key "set" and value "Foo:1"; the
                // key is lowercased but the value keeps its case.
                var eq = a.IndexOf('=');
                var key = eq > 0 ? a.Substring(0, eq).ToLowerInvariant() : a.ToLowerInvariant();
                var val = eq > 0 ? a.Substring(eq + 1) : "";
                // An exception in one command becomes an ERROR line and one failure, and the loop
                // goes on with the next argument.
                try
                {
                    switch (key)
                    {
                        // The path is only used after the loop, so if log appears more than once,
                        // the last one wins.
                        case "log": outFile = val; break;
                        case "list":
                            foreach (var t in Tweaks.All())
                                sb.AppendLine(string.Format("TWEAK\t{0}\ton={1}\tchanged={2}\tavailable={3}\tgroup={4}",
                                    t.Id, t.IsOn ? 1 : 0, t.Changed ? 1 : 0, t.Available ? 1 : 0, t.Group));
                            foreach (var s in Startup.List())
                                sb.AppendLine(string.Format("STARTUP\t{0}\t{1}\t{2}\t{3}\tenabled={4}\tchanged={5}\tadmin={6}",
                                    s.Id, s.Name, s.Company, s.Where, s.Enabled ? 1 : 0, s.Changed ? 1 : 0, s.NeedsAdmin ? 1 : 0));
                            break;
                        case "set":
                        {
                            // The value must be "id:state", and only "1" turns the tweak on. An
                            // unknown id makes First throw, and a missing state makes p[1] throw;
                            // both show up as an ERROR line.
                            var p = val.Split(':');
                            var t = Tweaks.All().First(x => x.Id == p[0]);
                            var r = Engine.Apply(new Change { Tweak = t, On = p[1] == "1" });
                            sb.AppendLine("SET\t" + t.Id + "\t" + (r.Ok ? "ok" : "fail") + "\t" + r.Error);
                            break;
                        }
                        case "start":
                        {
                            // Splitting at the last colon lets the id itself contain colons:
                            // "a:b:1" gives id "a:b" and state "1". A value with no colon makes
                            // Substring throw.
                            var id = val.Substring(0, val.LastIndexOf(':'));
                            var item = Startup.List().First(x => x.Id == id);
                            var r = Engine.Apply(new Change { Item = item, On = val.Substring(val.LastIndexOf(':') + 1) == "1" });
                            sb.AppendLine(string.Format("START\t{0}\t{1}\tadmin={2}\t{3}",
                                item.Id, r.Ok ? "ok" : "fail", r.NeedsAdmin ? 1 : 0, r.Error));
                            break;
                        }
                        case "restoreall":
                        {
                            // Restores every change that RestoreList yields. A failed restore is
                            // reported but not added to the failure count.
                            var rs = Engine.RestoreAll(Engine.RestoreList(Tweaks.All(), Startup.List()), false);
                            sb.AppendLine(string.Format("RESTORE\tcount={0}\tok={1}", rs.Count, rs.Count(r => r.Ok)));
                            foreach (var r in rs)
                                sb.AppendLine("RESTORED\t" + r.Change.Key + "\t" + (r.Ok ? "ok" : "fail") + "\t" + r.Error);
                            break;
                        }
                        case "originals":
                            // Reloading first makes the list show what is stored now, not what was
                            // loaded earlier.
                            Reg.ReloadOriginals();
                            foreach (var o in Reg.AllOriginals)
                                sb.AppendLine("ORIG\t" + o.Id + "\t" + o.Data.Encode() + "\t" + o.CreatedTop);
                            break;
                        case "startmenu":
                            // Any other value, including an empty one, only prints the current
                            // registration.
                            if (val == "register") StartMenu.Register();
                            else if (val == "unregister") StartMenu.Unregister();
                            else if (val == "fix") StartMenu.FixIfMoved();
                            sb.AppendLine("startmenu=" + (StartMenu.RegisteredExe() ?? "(none)")
                                + "\tlink=" + StartMenu.LinkPath);
                            break;
                        case "restart":
                            sb.AppendLine("RESTART\t" + (Engine.RestartExplorer() ? "ok" : "fail")
                                + "\treopen=" + Engine.LastReopen);
                            break;
                        case "exeof":
                            sb.AppendLine("EXEOF\t" + Startup.ExeOf(val));
                            break;
                        case "dns":
                            foreach (var adapter in DnsSwitch.Active())
                                sb.AppendLine("DNS\t" + adapter.Guid + "\t" + adapter.Name + "\t" + string.Join(",", adapter.Static));
                            break;
                        case "desktop":
                        {
                            var o = Reg.Read(Desktop.HideVal);
                            sb.AppendLine(string.Format("DESKTOP\thide={0}\tvisible={1}\thotkey={2}",
                                o.Exists ? o.Data : "-", Desktop.Visible()?.ToString() ?? "-",
                                Desktop.HotkeyOn ? Desktop.HotkeyLink : "-"));
                            break;
                        }
                        case "clean":
                            // "scan" scans every item. Otherwise the value is a comma-separated
                            // list of item ids to clean, and ids that match no item are silently
                            // ignored. Failed deletions appear in the Failed column but do not add
                            // to the failure count.
                            foreach (var it in Cleaner.Items())
                            {
                                if (val == "scan")
                                {
                                    Cleaner.Scan(it, CancellationToken.None);
                                    sb.AppendLine(string.Format("CLEAN\t{0}\t{1}\t{2}\tcan={3}\tdefault={4}",
                                        it.Id, it.Count, it.Bytes, Cleaner.CanRun(it) ? 1 : 0, it.Default ? 1 : 0));
                                }
                                else if (val.Split(',').Contains(it.Id))
                                {
                                    var r = Cleaner.Clean(it, CancellationToken.None, null);
                                    sb.AppendLine(string.Format("CLEANED\t{0}\t{1}\t{2}\t{3}", it.Id, r.Count, r.Bytes, r.Failed));
                                }
                            }
                            break;
                        case "toggle-desktop":
                            Desktop.Toggle();
                            sb.AppendLine("toggle-desktop\tOK");
                            break;
                        case "keymap":
                            // If the stored data is not a byte array, the cast passes null to
                            // Parse.
                            sb.AppendLine("KEYMAP\t" + string.Join(",", KeyMap.Parse(Reg.Read(KeyMap.Val).Data as byte[])
                                .Select(x => string.Format("{0:X4}>{1:X4}", x.key, x.to))));
                            break;
                        // The report settings are only collected here and are sent once after the
                        // loop, so their order among the other commands does not matter. Each
                        // attach adds one more file.
                        case "report": reportUrl = val; break;
                        case "body": reportBody = val; break;
                        case "mail": reportMail = val; break;
                        case "attach": attach.Add(val); break;
                        default:
                            sb.AppendLine("UNKNOWN\t" + a);
                            fail++;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    sb.AppendLine("ERROR\t" + a + "\t" + ex.GetType().Name + ": " + ex.Message);
                    fail++;
                }
            }
            if (reportUrl != null)
            {
                var info = Report.Info(Tweaks.All(), Startup.List(), null);
                // Blocks until the send finishes; a null message means success, and any other text
                // is the error and counts as one failure.
                var msg = Task.Run(() => Report.SendAsync(reportUrl, reportBody, reportMail, info, attach, CancellationToken.None)).GetAwaiter().GetResult();
                sb.AppendLine(msg == null ? "REPORT OK" : "REPORT FAIL\t" + msg);
                if (msg != null) fail++;
            }
            // Without a log argument the output is thrown away; UTF8Encoding(false) writes the
            // file without a byte-order mark.
            if (outFile != null)
                File.WriteAllText(outFile, sb.ToString(), new System.Text.UTF8Encoding(false));
            return fail;
        }

        /// <summary>
        /// Holds a one-line summary of the most recent crash: the type, the message and the first
        /// stack line.
        /// </summary>
        public static string LastCrash;

        static string CrashFile
        {
            get { return Path.Combine(AppInfo.DataDir, "error.txt"); }
        }

        /// <summary>
        /// 예외의 전체 스택을 파일로 남긴다.
        /// </summary>
        static void Crash(Exception ex, bool canGoOn)
        {
            if (ex == null) return;
            // With no stack trace the summary ends in " @ ", for example "IOException: msg @ ".
            LastCrash = ex.GetType().Name + ": " + ex.Message + " @ "
                + ((ex.StackTrace ?? "").Split('\n').FirstOrDefault() ?? "").Trim();
            // Errors while writing the log are swallowed, so crash handling never throws an
            // exception of its own.
            try
            {
                File.AppendAllText(CrashFile, string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}\r\n{2}\r\n\r\n",
                    DateTime.Now, AppInfo.VersionText, ex), new System.Text.UTF8Encoding(false));
            }
            catch { }
            // 창을 띄우지 않는 경우: 파일에만 남기고, 계속할 수 있는 오류면 코드 3으로 끝낸다.
            if (Shot.On || Environment.GetEnvironmentVariable("IZ_NO_CRASH_BOX") == "1")
            {
                if (canGoOn) Environment.Exit(3);
                return;
            }
            // When the box is closed after a UI-thread exception, the message loop keeps running.
            MessageBox.Show("예상하지 못한 오류가 났습니다. [오류 신고]로 알려 주시면 고치겠습니다.\n\n" + ex.Message,
                "Iz Win Tweak", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
