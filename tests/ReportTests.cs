/*
 * Tests Report.SendAsync, UpdateCheck.NewerVersionAsync and Report.Info against a loopback HTTP
 * listener that answers a single request. FreePort picks a port. Serve starts listening before the
 * call under test and hands back the request it received. Part pulls one multipart field out of
 * that request text. Process-wide state is saved first and restored in finally blocks: the
 * IZ_UPDATE_URL and IZ_DATA_DIR variables and Program.LastCrash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using WinTweak;
using Xunit;

public class ReportTests {
    /// <summary>
    /// Binding to port 0 makes the OS choose a free port. It is read from LocalEndpoint, then
    /// released so the HttpListener can bind to it.
    /// </summary>
    static int FreePort() {
        var t = new TcpListener(IPAddress.Loopback, 0);
        t.Start();
        int port = ((IPEndPoint)t.LocalEndpoint).Port;
        t.Stop();
        return port;
    }

    // 한 번만 답하는 서버. 받은 요청(Content-Type과 본문)을 돌려준다.
    static Task<string> Serve(int port, int status, string answer) {
        // Start runs before returning, so the listener is already accepting when the caller sends
        // its request.
        var l = new HttpListener();
        l.Prefixes.Add("http://127.0.0.1:" + port + "/");
        l.Start();
        return Task.Run(async () => {
            try {
                var ctx = await l.GetContextAsync();
                // The captured text is the Content-Type, a CRLF, then the raw body. StartsWith and
                // Part depend on this layout.
                string req;
                using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    req = ctx.Request.ContentType + "\r\n" + r.ReadToEnd();
                ctx.Response.StatusCode = status;
                var b = Encoding.UTF8.GetBytes(answer);
                ctx.Response.OutputStream.Write(b, 0, b.Length);
                // After this one answer the finally block closes the listener, so later requests
                // to the same port find no server.
                ctx.Response.Close();
                return req;
            } finally { l.Close(); }
        });
    }

    // multipart 본문에서 name인 부분의 내용
    static string Part(string req, string name) {
        // The pattern matches name= (quoted or not), the rest of that header line, any further
        // header lines, and the blank line. It then takes the content lazily up to the first CRLF
        // followed by "--". For the body field, the inner CRLF in "창이 멈춤\r\n둘째 줄" is not followed
        // by "--", so the match goes on to the end of the field. Singleline lets . cross line
        // breaks.
        var m = Regex.Match(req, "name=\"?" + name + "\"?[^\r\n]*\r\n(?:[^\r\n]+\r\n)*\r\n(.*?)\r\n--", RegexOptions.Singleline);
        return m.Success ? m.Groups[1].Value : null;
    }

    [Fact]
    public async Task SendAsync_PostsFieldsAndFiles() {
        string file = Path.Combine(Path.GetTempPath(), "report-attach.txt");
        // The attachment contains a CRLF, so the file's bytes must arrive unchanged.
        File.WriteAllText(file, "첨부 내용 1\r\n2");
        try {
            int port = FreePort();
            var got = Serve(port, 200, "ok");
            // A null message means the send succeeded.
            string msg = await Report.SendAsync("http://127.0.0.1:" + port + "/wintweak/report", "창이 멈춤\r\n둘째 줄",
                "me@mail.example", "INFO\tx", new[] { file }, CancellationToken.None);
            Assert.Null(msg);
            string req = await got;
            Assert.StartsWith("multipart/form-data", req);
            Assert.Equal("창이 멈춤\r\n둘째 줄", Part(req, "body"));
            Assert.Equal("me@mail.example", Part(req, "mail"));
            Assert.Equal("INFO\tx", Part(req, "info"));
            Assert.Equal(AppInfo.Version, Part(req, "version"));
            Assert.Equal("첨부 내용 1\r\n2", Part(req, "file"));
            // The attachment's file name must appear somewhere in the request.
            Assert.Contains("report-attach.txt", req);
        } finally { File.Delete(file); }
    }

    [Fact]
    public async Task SendAsync_SaysWhyItFailed() {
        int port = FreePort();
        var got = Serve(port, 500, "boom");
        string url = "http://127.0.0.1:" + port + "/report";
        string msg = await Report.SendAsync(url, "b", "", "i", new string[0], CancellationToken.None);
        // Awaiting the server makes sure its listener is closed before the next call, which then
        // has no server to reach.
        await got;
        Assert.Contains("500", msg);
        // 서버가 없음: 이제 그 포트에는 아무도 없다
        Assert.NotNull(await Report.SendAsync(url, "b", "", "i", new string[0], CancellationToken.None));
        // 없는 파일: 보내지 않고 그 파일 이름을 말한다
        msg = await Report.SendAsync(url, "b", "", "i", new[] { "/nowhere/없는파일.png" }, CancellationToken.None);
        Assert.Contains("없는파일.png", msg);
    }

    [Fact]
    public async Task NewerVersionAsync_HigherSameAndEmpty() {
        string old = Environment.GetEnvironmentVariable("IZ_UPDATE_URL");
        try {
            // A served version higher than AppInfo.Version comes back as-is. Serving the same
            // version gives null.
            foreach (var (served, want) in new[] { ("9.1.0.0", "9.1.0.0"), (AppInfo.Version, null) }) {
                int port = FreePort();
                var got = Serve(port, 200, "{\"version\": \"" + served + "\"}");
                // The address is set just before each call, so NewerVersionAsync must read the
                // variable at call time.
                Environment.SetEnvironmentVariable("IZ_UPDATE_URL", "http://127.0.0.1:" + port + "/wintweak/version.json");
                Assert.Equal(want, await UpdateCheck.NewerVersionAsync());
                await got;
            }
            // 빈 주소 = 확인하지 않음
            Environment.SetEnvironmentVariable("IZ_UPDATE_URL", "");
            Assert.Null(await UpdateCheck.NewerVersionAsync());
        } finally { Environment.SetEnvironmentVariable("IZ_UPDATE_URL", old); }
    }

    [Fact]
    public void Info_CarriesFailsCrashAndLogEnd() {
        string oldDir = Environment.GetEnvironmentVariable("IZ_DATA_DIR"), oldCrash = Program.LastCrash;
        string dir = Path.Combine(Path.GetTempPath(), "report-info-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try {
            Environment.SetEnvironmentVariable("IZ_DATA_DIR", dir);
            // The log has 5000 characters of filler before its last error. The assertions below
            // require the info to include that tail and still stay under 4000 characters, so only
            // the end of the log can be carried.
            File.WriteAllText(Path.Combine(dir, "error.txt"), new string('x', 5000) + "마지막 오류");
            Program.LastCrash = "IOException: 막힘";
            // Empty tweak and startup lists, plus one failure line that must appear in the result.
            string info = Report.Info(new List<Tweak>(), new List<StartupItem>(), new List<string> { "exp_ext: 거부" });
            Assert.Contains(AppInfo.VersionText, info);
            Assert.Contains("exp_ext: 거부", info);
            Assert.Contains("IOException: 막힘", info);
            Assert.Contains("마지막 오류", info);
            Assert.True(info.Length < 4000);
        } finally {
            Environment.SetEnvironmentVariable("IZ_DATA_DIR", oldDir);
            Program.LastCrash = oldCrash;
            Directory.Delete(dir, true);
        }
    }
}
