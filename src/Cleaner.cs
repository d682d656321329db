/*
 * Defines cleanup categories (temporary files, browser caches, browser cookies and history, error
 * reports, system logs, thumbnail caches and the recycle bin), measures them and deletes their
 * files. Items builds the categories. Scan and Clean both draw their file set from FilesOf, which
 * combines recursive folders, single files and masked top-level listings, filtered by age. Clean
 * deletes each file, reports running progress and then prunes empty subfolders. The recycle bin
 * goes through shell32 instead. Setting IZ_CLEAN_LOCAL turns on a test mode that redirects paths
 * and skips system folders and the real recycle bin. Reparse points are never followed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace WinTweak {
    /// <summary>
    /// One cleanup category. Its path lists say what to delete, and Bytes, Count and Scanned are
    /// filled in by Scan.
    /// </summary>
    class CleanItem {
        public string Id, Name, Desc;
        public bool NeedsAdmin, Recycle, Default = true;
        /// <summary>
        /// A value of 0 disables the age filter, so every file qualifies.
        /// </summary>
        public int MinAgeHours;          // 이 시간보다 오래된 파일만
        public List<string> Dirs = new List<string>();          // 폴더 전체(하위 포함)
        public List<string> Files = new List<string>();         // 파일 목록(쿠키·DB 등, 일부만 지우기)
        public List<(string dir, string mask)> Masks = new List<(string, string)>(); // 폴더 안 패턴(하위 제외)
        public long Bytes; public int Count; public bool Scanned;
    }
    /// <summary>
    /// Totals from one Clean call. Failed counts files that could not be deleted, or the whole item
    /// count when emptying the recycle bin fails.
    /// </summary>
    class CleanResult { public CleanItem Item; public long Bytes; public int Count; public int Failed; }

    static class Cleaner {
        // ---- 테스트 뒷문 ------------------------------------------------
        static string TestLocal { get { return Environment.GetEnvironmentVariable("IZ_CLEAN_LOCAL"); } }
        /// <summary>
        /// Test mode is on whenever IZ_CLEAN_LOCAL is non-empty. It then stands in for
        /// LocalApplicationData.
        /// </summary>
        static bool Test { get { return !string.IsNullOrEmpty(TestLocal); } }
        static string Local { get { return Test ? TestLocal : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }
        /// <summary>
        /// IZ_CLEAN_TEMP overrides the temp path whether or not test mode is on.
        /// </summary>
        static string Temp { get { var t = Environment.GetEnvironmentVariable("IZ_CLEAN_TEMP"); return string.IsNullOrEmpty(t) ? Path.GetTempPath() : t; } }

        // ---- 윈도우 위치 ------------------------------------------------
        static string WinDir { get { return Environment.GetFolderPath(Environment.SpecialFolder.Windows); } }
        static string ProgData { get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); } }

        // ---- 브라우저 폴더들 --------------------------------------------
        static readonly (string name, string dataDir, string proc)[] Browsers = {
            ("크롬", @"Google\Chrome\User Data", "chrome"),
            ("엣지", @"Microsoft\Edge\User Data", "msedge"),
            ("웨일", @"Naver\Naver Whale\User Data", "whale")
        };

        // 프로필 폴더들(Default, Profile 1, …)의 경로
        static IEnumerable<string> Profiles(string userData) {
            // A missing or unreadable folder yields no profiles instead of throwing.
            if (!Directory.Exists(userData)) yield break;
            string[] subs; try { subs = Directory.GetDirectories(userData); } catch { yield break; }
            foreach (string d in subs) {
                string n = Path.GetFileName(d);
                // Only "Default", "Profile N" and "Guest Profile" folders count as profiles. Other
                // subfolders of the user-data folder are ignored.
                if (n == "Default" || n.StartsWith("Profile ") || n == "Guest Profile") yield return d;
            }
        }

        // ---- 항목 목록 --------------------------------------------------
        public static List<CleanItem> Items() {
            // Builds a new list on every call, so scan totals are never shared between calls.
            // Paths are added whether or not they exist, and a missing path simply contributes
            // nothing.
            var items = new List<CleanItem>();

            // 1) 임시 파일
            var temp = new CleanItem { Id = "temp", Name = "윈도우 임시 파일", Desc = "프로그램이 쓰고 남긴 임시 파일(하루 지난 것만)", MinAgeHours = 24 };
            temp.Dirs.Add(Temp);
            // The system Temp folder is added only for an administrator outside test mode.
            if (!Test && Reg.IsAdmin) temp.Dirs.Add(Path.Combine(WinDir, "Temp"));
            items.Add(temp);

            // 2) 브라우저 캐시
            var cache = new CleanItem { Id = "browser", Name = "브라우저 캐시(크롬·엣지·웨일)", Desc = "웹 페이지를 빨리 열려고 받아 둔 사본. 지워도 로그인은 그대로" };
            var cookies = new CleanItem { Id = "cookie", Name = "브라우저 쿠키·방문 기록", Desc = "다시 로그인해야 합니다. 저장된 비밀번호는 그대로", Default = false };
            // Paths are collected per browser and per profile. Cookie and history files are listed
            // both under Network and at the profile root, which covers either layout, e.g.
            // root\Default\Network\Cookies and root\Default\Cookies.
            foreach (var b in Browsers) {
                var root = Path.Combine(Local, b.dataDir);
                // 사용자 데이터 폴더 바로 아래의 셰이더 캐시
                foreach (string a in new[]{"ShaderCache","GrShaderCache"}) cache.Dirs.Add(Path.Combine(root, a));
                foreach (string prof in Profiles(root)) {
                    foreach (string a in new[]{"Cache","Code Cache","GPUCache"}) cache.Dirs.Add(Path.Combine(prof, a));
                    foreach (string a in new[]{@"Network\Cookies", @"Network\Cookies-journal", "Cookies", "Cookies-journal", "History", "History-journal"})
                        cookies.Files.Add(Path.Combine(prof, a));
                }
            }
            items.Add(cache); items.Add(cookies);

            // 3) 오류 보고서·덤프 — 사용자 폴더(로그인한 사람 것), 관리자면 전체 폴더도
            var wer = new CleanItem { Id = "wer", Name = "오류 보고서·충돌 기록", Desc = "프로그램이 멈췄을 때 윈도우가 남긴 보고서" };
            wer.Dirs.Add(Path.Combine(Local, @"Microsoft\Windows\WER\ReportArchive"));
            wer.Dirs.Add(Path.Combine(Local, @"Microsoft\Windows\WER\ReportQueue"));
            wer.Dirs.Add(Path.Combine(Local, "CrashDumps"));
            // The machine-wide report folders are added only for an administrator outside test
            // mode.
            if (!Test && Reg.IsAdmin) {
                wer.Dirs.Add(Path.Combine(ProgData, @"Microsoft\Windows\WER\ReportArchive"));
                wer.Dirs.Add(Path.Combine(ProgData, @"Microsoft\Windows\WER\ReportQueue"));
            }
            items.Add(wer);

            // 4) 윈도우 로그 — 관리자 전용
            var logs = new CleanItem { Id = "logs", Name = "윈도우 로그", Desc = "윈도우가 남긴 기록 파일(일주일 지난 것만)", NeedsAdmin = true, MinAgeHours = 168 };
            // In test mode this item gets no paths at all, so it always scans and cleans to zero.
            if (!Test) {
                // Only top-level files matching the mask qualify. Combined with MinAgeHours 168,
                // that means log files older than seven days.
                logs.Masks.Add((Path.Combine(WinDir, @"Logs\CBS"), "*.log"));
                logs.Masks.Add((Path.Combine(WinDir, @"Logs\DISM"), "*.log"));
                logs.Masks.Add((Path.Combine(WinDir, @"Logs\WindowsUpdate"), "*.etl"));
            }
            items.Add(logs);

            // 5) 썸네일 캐시
            var thumbs = new CleanItem { Id = "thumbs", Name = "사진 미리 보기(썸네일) 캐시", Desc = "탐색기가 다시 만듭니다. 쓰고 있는 파일은 남을 수 있음" };
            // Matches only the thumbnail cache databases directly in the Explorer folder, not its
            // subfolders.
            thumbs.Masks.Add((Path.Combine(Local, @"Microsoft\Windows\Explorer"), "thumbcache_*.db"));
            items.Add(thumbs);

            // 6) 휴지통
            items.Add(new CleanItem { Id = "recycle", Name = "휴지통 비우기", Desc = "휴지통에 버린 파일을 모두 지웁니다", Recycle = true });
            return items;
        }

        // 관리자가 아니면 관리자 항목은 "못 함"
        public static bool CanRun(CleanItem it) { return !it.NeedsAdmin || Reg.IsAdmin; }

        // 지금 브라우저가 떠 있는지 — 캐시는 떠 있어도 지울 수 있음(잠긴 파일은 조용히 건너뜀)
        public static List<string> RunningBrowsers() {
            // Process names are given without ".exe". A failed lookup skips that browser silently,
            // and each Process object is disposed. The result holds the display names.
            var r = new List<string>();
            foreach (var b in Browsers) {
                try {
                    var ps = Process.GetProcessesByName(b.proc);
                    if (ps.Length > 0) r.Add(b.name);
                    foreach (var p in ps) p.Dispose();
                } catch { }
            }
            return r;
        }

        // ---- 실제 파일 찾기(연결은 따라가지 않음) ------------------------
        static IEnumerable<FileInfo> Walk(string root, CancellationToken ct) {
            // Walks the tree depth-first with an explicit stack instead of recursion. A missing
            // root, or a root that is itself a link, yields nothing.
            var stack = new Stack<DirectoryInfo>();
            try { var di = new DirectoryInfo(root); if (di.Exists && (di.Attributes & FileAttributes.ReparsePoint) == 0) stack.Push(di); } catch { }
            while (stack.Count > 0) {
                // Checked once per folder while the caller enumerates, so cancellation shows up as
                // an OperationCanceledException in whoever is iterating.
                ct.ThrowIfCancellationRequested();
                var d = stack.Pop();
                FileSystemInfo[] es;
                // A folder that cannot be listed is skipped and the walk continues.
                try { es = d.GetFileSystemInfos(); } catch { continue; }
                foreach (var fsi in es) {
                    if ((fsi.Attributes & FileAttributes.ReparsePoint) != 0) continue; // 연결(링크)은 따라가지 않음
                    var sub = fsi as DirectoryInfo;
                    if (sub != null) { stack.Push(sub); continue; }
                    var fi = fsi as FileInfo; if (fi != null) yield return fi;
                }
            }
        }

        static IEnumerable<FileInfo> FilesOf(CleanItem it, CancellationToken ct) {
            // The cutoff is computed once per enumeration in local time. With MinAgeHours 24 at
            // 10:00, only files last written before 10:00 the previous day pass.
            var cut = DateTime.Now.AddHours(-it.MinAgeHours);
            bool Old(FileInfo f) { return it.MinAgeHours == 0 || f.LastWriteTime < cut; }
            foreach (string d in it.Dirs) foreach (var f in Walk(d, ct)) if (Old(f)) yield return f;
            foreach (string p in it.Files) {
                // Listed files that are missing or are links are skipped.
                FileInfo f = null; try { f = new FileInfo(p); if (!f.Exists || (f.Attributes & FileAttributes.ReparsePoint) != 0) f = null; } catch { f = null; }
                if (f != null && Old(f)) yield return f;
            }
            foreach (var m in it.Masks) {
                FileInfo[] fs;
                try {
                    var di = new DirectoryInfo(m.dir);
                    if (!di.Exists || (di.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    fs = di.GetFiles(m.mask, SearchOption.TopDirectoryOnly);
                } catch { continue; }
                // Masked files are filtered for links and age the same way as walked files.
                foreach (var f in fs) if ((f.Attributes & FileAttributes.ReparsePoint) == 0 && Old(f)) yield return f;
            }
        }

        public static void Scan(CleanItem it, CancellationToken ct) {
            // Totals are reset first, so a rescan replaces the old numbers instead of adding to
            // them.
            it.Bytes = 0; it.Count = 0;
            if (it.Recycle) {
                if (!Test) {
                    long sz = 0, n = 0;
                    int hr;
                    // The struct layout is picked by pointer size: Pack=1 for 32-bit and Pack=8
                    // for 64-bit, so cbSize and the field offsets match what shell32 expects. A
                    // null root queries the bins of all drives.
                    if (IntPtr.Size == 8) {
                        var rb = new RB64 { cbSize = Marshal.SizeOf(typeof(RB64)) };
                        hr = SHQueryRecycleBin(null, ref rb); sz = rb.i64Size; n = rb.i64NumItems;
                    } else {
                        var rb = new RB32 { cbSize = Marshal.SizeOf(typeof(RB32)) };
                        hr = SHQueryRecycleBin(null, ref rb); sz = rb.i64Size; n = rb.i64NumItems;
                    }
                    // Only a zero (success) HRESULT updates the totals. The item count is clamped
                    // to int.MaxValue, and on failure both totals stay 0.
                    if (hr == 0) { it.Bytes = sz; it.Count = (int)Math.Min(int.MaxValue, n); }
                }
            } else if (CanRun(it)) {
                // Length is read inside try because a file can disappear between listing and
                // reading.
                foreach (var f in FilesOf(it, ct)) { try { it.Bytes += f.Length; it.Count++; } catch { } }
            }
            it.Scanned = true;
        }

        // progress: 지금까지 지운 바이트
        public static CleanResult Clean(CleanItem it, CancellationToken ct, Action<long> progress) {
            var res = new CleanResult { Item = it };
            // Without the needed rights, the result is empty and nothing is deleted.
            if (!CanRun(it)) return res;

            if (it.Recycle) {
                if (Test) return res;   // 검증 모드에서는 실제 휴지통을 건드리지 않음
                Scan(it, ct);           // 얼마나 지웠는지 보여 주려고
                // An empty bin skips the API call and returns zero totals.
                if (it.Count == 0) return res;
                // 확인창 없이(SHERB_NOCONFIRMATION) · 진행창 없고 · 소리 없음
                if (SHEmptyRecycleBin(IntPtr.Zero, null, 0x7) == 0) { res.Bytes = it.Bytes; res.Count = it.Count; }
                else res.Failed = it.Count;
                // For the recycle bin, progress is reported only once, with the final total.
                if (progress != null) progress(res.Bytes);
                return res;
            }

            // ToList collects the whole file set before anything is deleted, so folders are not
            // enumerated while they change. Cancellation can already throw during this listing.
            foreach (var f in FilesOf(it, ct).ToList()) {
                // Cancellation throws out of Clean, so the partial result is not returned to the
                // caller.
                ct.ThrowIfCancellationRequested();
                long len = 0;
                try {
                    len = f.Length;
                    // Delete fails on read-only files, so the flag is cleared first.
                    if ((f.Attributes & FileAttributes.ReadOnly) != 0) f.Attributes &= ~FileAttributes.ReadOnly;
                    f.Delete();
                    // A file is counted only after Delete succeeds, and progress receives the
                    // running byte total.
                    res.Bytes += len; res.Count++;
                    if (progress != null) progress(res.Bytes);
                } catch { res.Failed++; }   // 다른 프로그램이 쓰는 파일(잠김/권한)은 그대로 둔다
            }
            // 빈 폴더만 정리 — 남은 파일이 있으면 유지
            foreach (var d in it.Dirs) RemoveEmptyDirs(d);
            return res;
        }

        /// <summary>
        /// The root folder itself is never removed, only the empty folders beneath it. Any error
        /// leaves the tree as it is.
        /// </summary>
        static void RemoveEmptyDirs(string root) {
            try {
                var di = new DirectoryInfo(root);
                if (!di.Exists || (di.Attributes & FileAttributes.ReparsePoint) != 0) return;
                foreach (var sub in di.GetDirectories()) Prune(sub);
            } catch { }
        }
        static void Prune(DirectoryInfo d) {
            try {
                if ((d.Attributes & FileAttributes.ReparsePoint) != 0) return;
                // Children are pruned first, so a parent that becomes empty after they go can be
                // removed in the same pass.
                foreach (var sub in d.GetDirectories()) Prune(sub);
                if (d.GetFileSystemInfos().Length == 0) d.Delete();   // 파일이 남아 있으면 Delete가 실패 → 유지
            } catch { }
        }

        // ---- 크기 표시(1024 단위) ----------------------------------------
        public static string Size(long b) {
            // Uses 1024-based units: GB and MB show one decimal place and KB none. For example,
            // 1572864 bytes gives "1.5 MB", and zero or a negative value gives "0" with no unit.
            if (b >= 1073741824L) return (b / 1073741824.0).ToString("0.0") + " GB";
            if (b >= 1048576L) return (b / 1048576.0).ToString("0.0") + " MB";
            if (b >= 1024L) return (b / 1024.0).ToString("0") + " KB";
            return b <= 0 ? "0" : b + " B";
        }

        // ---- 휴지통 API --------------------------------------------------
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SHQueryRecycleBin(string root, ref RB64 info);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SHQueryRecycleBin(string root, ref RB32 info);
        // uFlags: 1=확인창 없이, 2=진행창 없이, 4=소리 없이 (SHERB_*)
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SHEmptyRecycleBin(IntPtr hwnd, string root, uint flags);
        /// <summary>
        /// With Pack=1, i64Size sits right after cbSize at offset 4, for 20 bytes in all. With
        /// Pack=8 it moves to offset 8, for 24 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)] struct RB32 { public int cbSize; public long i64Size; public long i64NumItems; }
        [StructLayout(LayoutKind.Sequential, Pack = 8)] struct RB64 { public int cbSize; public long i64Size; public long i64NumItems; }
    }
}
