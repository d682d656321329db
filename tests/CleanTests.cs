using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using WinTweak;
using Xunit;

// PC 청소: 만든 폴더(IZ_CLEAN_LOCAL, IZ_CLEAN_TEMP)에서 Cleaner가 규칙대로 재고 지우는지 본다.
public class CleanTests : IDisposable {
    readonly string root = Path.Combine(Path.GetTempPath(), "iz_clean_" + Guid.NewGuid().ToString("N"));
    readonly string oldLocal = Environment.GetEnvironmentVariable("IZ_CLEAN_LOCAL");
    readonly string oldTemp = Environment.GetEnvironmentVariable("IZ_CLEAN_TEMP");
    string Local { get { return Path.Combine(root, "local"); } }
    string Temp { get { return Path.Combine(root, "temp"); } }
    // Cleaner와 같은 조각(@"Google\Chrome\User Data" 등)으로 경로를 만든다
    string Chrome { get { return Path.Combine(Local, @"Google\Chrome\User Data"); } }
    string Explorer { get { return Path.Combine(Local, @"Microsoft\Windows\Explorer"); } }

    public CleanTests() {
        Directory.CreateDirectory(Local); Directory.CreateDirectory(Temp);
        Environment.SetEnvironmentVariable("IZ_CLEAN_LOCAL", Local);
        Environment.SetEnvironmentVariable("IZ_CLEAN_TEMP", Temp);
    }
    public void Dispose() {
        Environment.SetEnvironmentVariable("IZ_CLEAN_LOCAL", oldLocal);
        Environment.SetEnvironmentVariable("IZ_CLEAN_TEMP", oldTemp);
        Directory.Delete(root, true);
    }

    // hours 시간 전에 쓴 size 바이트 파일
    static string Put(string dir, string name, int size, double hours) {
        Directory.CreateDirectory(dir);
        var p = Path.Combine(dir, name);
        File.WriteAllBytes(p, new byte[size]);
        File.SetLastWriteTime(p, DateTime.Now.AddHours(-hours));
        return p;
    }
    static CleanItem Scanned(string id) {
        var it = Cleaner.Items().First(x => x.Id == id);
        Cleaner.Scan(it, CancellationToken.None);
        return it;
    }

    // 창이 하듯: 재고, 기본으로 체크된 항목만 지우고, 다시 잰다
    [Fact]
    public void CleansDefaultItemsByTheRules() {
        var old1 = Put(Temp, "old.tmp", 100, 48);
        var old2 = Put(Path.Combine(Temp, "sub", "deep"), "old2.tmp", 50, 48);
        var fresh = Put(Temp, "new.tmp", 30, 23);              // 하루가 안 된 것은 남는다
        var cache = Put(Path.Combine(Chrome, "Default", "Cache"), "data_1", 200, 1);
        var code = Put(Path.Combine(Chrome, "Default", "Code Cache", "js"), "x", 10, 1);
        var prof1 = Put(Path.Combine(Chrome, "Profile 1", "GPUCache"), "a", 20, 1);
        var notProf = Put(Path.Combine(Chrome, "Profiles", "Cache"), "b", 9, 1);
        Directory.CreateDirectory(Path.Combine(Chrome, "Default", "Network"));
        var cookie = Put(Path.Combine(Chrome, "Default"), @"Network\Cookies", 5, 1);
        var hist = Put(Path.Combine(Chrome, "Default"), "History", 7, 1);
        var thumb = Put(Explorer, "thumbcache_32.db", 40, 1);
        var icon = Put(Explorer, "iconcache_32.db", 3, 1);
        var subThumb = Put(Path.Combine(Explorer, "sub"), "thumbcache_1.db", 4, 1);

        var items = Cleaner.Items();
        foreach (var it in items) Cleaner.Scan(it, CancellationToken.None);
        var scan = items.ToDictionary(x => x.Id, x => (x.Count, x.Bytes));
        Assert.Equal((2, 150L), scan["temp"]);
        Assert.Equal((3, 230L), scan["browser"]);
        Assert.Equal((2, 12L), scan["cookie"]);
        Assert.Equal((1, 40L), scan["thumbs"]);
        Assert.Equal((0, 0L), scan["recycle"]);
        Assert.False(items.First(x => x.Id == "cookie").Default);

        foreach (var it in items.Where(x => x.Default)) {
            var r = Cleaner.Clean(it, CancellationToken.None, null);
            Assert.Equal(scan[it.Id], (r.Count, r.Bytes));
            Assert.Equal(0, r.Failed);
        }
        foreach (var gone in new[] { old1, old2, cache, code, prof1, thumb }) Assert.False(File.Exists(gone), gone);
        foreach (var kept in new[] { fresh, notProf, cookie, hist, icon, subThumb }) Assert.True(File.Exists(kept), kept);
        // 빈 폴더는 정리되고, 정리하는 폴더 자체는 남는다
        Assert.False(Directory.Exists(Path.Combine(Temp, "sub")));
        Assert.False(Directory.Exists(Path.Combine(Chrome, "Default", "Code Cache", "js")));
        Assert.True(Directory.Exists(Path.Combine(Chrome, "Default", "Cache")));

        Assert.Equal(0, Scanned("temp").Count);
        Assert.Equal(0, Scanned("browser").Count);
        Assert.Equal(2, Scanned("cookie").Count);
    }

    [DllImport("libc")] static extern int symlink(string target, string link);

    // 연결(링크)은 따라가지 않는다: 바깥의 파일은 세지도 지우지도 않는다
    [Fact]
    public void LinksAreNotFollowed() {
        var outside = Path.Combine(root, "outside");
        var target = Put(outside, "keep.dat", 10, 48);
        Assert.Equal(0, symlink(outside, Path.Combine(Temp, "dirlink")));
        Assert.Equal(0, symlink(target, Path.Combine(Temp, "filelink")));
        // 탐색기 폴더 이름에는 \가 들어 있으니 그 폴더 안에서 상대 경로로 만든다
        Directory.CreateDirectory(Explorer);
        var cwd = Environment.CurrentDirectory;
        Environment.CurrentDirectory = Explorer;
        try { Assert.Equal(0, symlink(target, "thumbcache_9.db")); } finally { Environment.CurrentDirectory = cwd; }
        var own = Put(Temp, "own.tmp", 5, 48);

        var t = Scanned("temp");
        Assert.Equal((1, 5L), (t.Count, t.Bytes));
        Assert.Equal(0, Scanned("thumbs").Count);
        foreach (var id in new[] { "temp", "thumbs" }) Cleaner.Clean(Scanned(id), CancellationToken.None, null);
        Assert.False(File.Exists(own));
        Assert.True(File.Exists(target));
        Assert.True(File.Exists(Path.Combine(Temp, "dirlink", "keep.dat")));
    }

    // 청소 중 취소: 지운 파일마다 한 번씩 알리고, 취소하면 그 자리에서 멈춘다(창은 알린 횟수를 지운 수로 센다)
    [Fact]
    public void CancelStopsAfterTheFileInHand() {
        for (int i = 0; i < 5; i++) Put(Temp, "f" + i, 10, 48);
        var cts = new CancellationTokenSource();
        int calls = 0; long last = 0;
        Assert.Throws<OperationCanceledException>(() =>
            Cleaner.Clean(Scanned("temp"), cts.Token, b => { calls++; last = b; cts.Cancel(); }));
        Assert.Equal(1, calls);
        Assert.Equal(10, last);
        Assert.Equal(4, Directory.GetFiles(Temp).Length);
    }
}
