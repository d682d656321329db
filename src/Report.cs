/*
 * Builds a plain-text snapshot of this PC and the app's state for an error report, and posts it as
 * one multipart form together with the user's text, mail address and attached files. Info writes
 * key=value header lines, then one tab-separated line for each tweak, startup item and failure,
 * then the last crash if there is one and the tail of error.txt. SendAsync reads every attachment
 * before making any network call. It turns each failure into a short message instead of throwing
 * and returns null only for a 2xx answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WinTweak {
    /// <summary>오류 신고: 이 PC의 정보를 모으고, 글·파일과 함께 홈페이지로 보낸다.</summary>
    static class Report {
        /// <summary>신고에 같이 보내는 이 PC의 정보. fails는 마지막 적용에서 실패한 것(null이면 없음).</summary>
        public static string Info(List<Tweak> tweaks, List<StartupItem> items, List<string> fails) {
            var sb = new StringBuilder();
            sb.AppendLine("version=" + AppInfo.VersionText);
            sb.AppendLine("windows=" + Win.ShortName + " build=" + Win.Build);
            sb.AppendLine("admin=" + (Reg.IsAdmin ? 1 : 0));
            // Each flag is written as 1 or 0 after the Id, so lines are easy to split on tabs.
            foreach (var t in tweaks)
                sb.AppendLine(string.Format("TWEAK\t{0}\ton={1}\tchanged={2}\tavailable={3}",
                    t.Id, t.IsOn ? 1 : 0, t.Changed ? 1 : 0, t.Available ? 1 : 0));
            foreach (var s in items)
                sb.AppendLine(string.Format("STARTUP\t{0}\tenabled={1}\tchanged={2}",
                    s.Id, s.Enabled ? 1 : 0, s.Changed ? 1 : 0));
            if (fails != null)
                foreach (var f in fails) sb.AppendLine("FAIL\t" + f);
            // LastCrash is written as a single CRASH line when set.
            if (Program.LastCrash != null) sb.AppendLine("CRASH\t" + Program.LastCrash);
            // 오류 기록은 끝부분만 (길면 마지막 3000자)
            string log = Path.Combine(AppInfo.DataDir, "error.txt");
            if (File.Exists(log)) {
                string text = File.ReadAllText(log);
                sb.AppendLine("--- error.txt");
                // A 5000-character log keeps only the characters from index 2000 on, the last
                // 3000.
                sb.AppendLine(text.Length > 3000 ? text.Substring(text.Length - 3000) : text);
            }
            return sb.ToString();
        }

        /// <summary>
        /// multipart/form-data POST 한 번. 서버가 2xx로 답하면 null,
        /// 아니면 짧은 까닭(응답 코드, 못 읽은 파일, 연결 실패).
        /// </summary>
        public static async Task<string> SendAsync(string url, string body, string mail, string info,
                                                   IEnumerable<string> attachments, CancellationToken ct) {
            using (var form = new MultipartFormDataContent()) {
                // Null inputs are sent as empty fields so all four text parts are always present.
                form.Add(new StringContent(body ?? ""), "body");
                form.Add(new StringContent(mail ?? ""), "mail");
                form.Add(new StringContent(info ?? ""), "info");
                form.Add(new StringContent(AppInfo.Version), "version");
                foreach (var path in attachments) {
                    byte[] data;
                    // One unreadable file stops the send before any request is made, and the
                    // message names only the file, not its folder.
                    try { data = File.ReadAllBytes(path); }
                    catch (Exception ex) { return "파일을 읽을 수 없습니다: " + Path.GetFileName(path) + " (" + ex.Message + ")"; }
                    // Every attachment uses the same field name "file" and keeps its own file
                    // name.
                    form.Add(new ByteArrayContent(data), "file", Path.GetFileName(path));
                }
                try {
                    // After the await only strings are built, so the continuation need not return
                    // to the caller's thread. A cancelled token also ends up in the catch below
                    // and is reported as a connection failure.
                    using (var http = new HttpClient())
                    using (var res = await http.PostAsync(url, form, ct).ConfigureAwait(false))
                        return res.IsSuccessStatusCode ? null
                            : string.Format("서버 응답 {0} {1}", (int)res.StatusCode, res.ReasonPhrase);
                } catch (Exception ex) {
                    // 가장 안쪽 예외가 까닭을 말한다 (예: Connection refused)
                    return "서버에 연결할 수 없습니다: " + ex.GetBaseException().Message;
                }
            }
        }
    }
}
