/*
 * Reads, writes and deletes registry values described by RegVal, and before the first change to
 * any value appends its prior state to originals.txt so it can be put back later. originals is a
 * dictionary keyed by RegVal.Id that is loaded lazily from the file and extended by Remember, and
 * the first record for an Id always wins. SetOn and Delete call Remember before writing. Restore
 * uses the record to rewrite or delete the value and, if the change created keys, removes those
 * keys again once they are empty. Same compares two values according to their registry kind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Microsoft.Win32;

namespace WinTweak
{
    /// <summary>
    /// 등록부 읽기·쓰기. 값을 처음 바꿀 때 원래 값을 파일에 적어 두고, 그 기록으로 되돌린다.
    /// </summary>
    static class Reg
    {
        // 한 줄에 값 하나: Id, RegData.Encode(), CreatedTop (탭으로 나눔)
        static string OriginalFile { get { return Path.Combine(AppInfo.DataDir, "originals.txt"); } }

        /// <summary>
        /// Null until first use; ReloadOriginals replaces the whole dictionary.
        /// </summary>
        static Dictionary<string, Original> originals;

        public static bool IsAdmin
        {
            // Checks the identity the current process runs as, so an unelevated process reports
            // false.
            get { using (var id = WindowsIdentity.GetCurrent()) return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator); }
        }

        public static IEnumerable<Original> AllOriginals
        {
            // Returns a copy, so callers iterating it are unaffected by later Remember calls.
            get { if (originals == null) ReloadOriginals(); return originals.Values.ToList(); }
        }

        public static Original OriginalOf(RegVal v)
        {
            if (originals == null) ReloadOriginals();
            Original o;
            // Null means this program has never changed that value.
            return originals.TryGetValue(v.Id, out o) ? o : null;
        }

        public static void ReloadOriginals()
        {
            var d = new Dictionary<string, Original>();
            if (File.Exists(OriginalFile))
                foreach (string ln in File.ReadAllLines(OriginalFile, System.Text.Encoding.UTF8))
                {
                    // Fields are Id, encoded data and created top key; lines with fewer than three
                    // fields are skipped.
                    var f = ln.Split('\t');
                    // 먼저 적힌 줄이 원래 값이다 — 같은 Id가 또 있어도 덮어쓰지 않는다
                    if (f.Length < 3 || d.ContainsKey(f[0])) continue;
                    d[f[0]] = new Original { Id = f[0], Val = FromId(f[0]), Data = RegData.Decode(f[1]), CreatedTop = f[2] };
                }
            originals = d;
        }

        // "HKLM32\Software\X|Y" → LocalMachine, Registry32, "Software\X", "Y"
        static RegVal FromId(string id)
        {
            // The hive tag ends at the first backslash and the key ends at the first '|' after it,
            // so a value name may itself contain '|'.
            int s = id.IndexOf('\\'), p = id.IndexOf('|', s);
            string hive = id.Substring(0, s);
            return new RegVal
            {
                Hive = hive.StartsWith("HKLM") ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
                View = hive.EndsWith("32") ? RegistryView.Registry32 : RegistryView.Registry64,
                Key = id.Substring(s + 1, p - s - 1),
                Name = id.Substring(p + 1)
            };
        }

        public static RegData Read(RegVal v)
        {
            using (var b = RegistryKey.OpenBaseKey(v.Hive, v.View))
            using (var k = b.OpenSubKey(v.Key))
            {
                // Environment names are left unexpanded so expandable strings are recorded and
                // restored as stored; a missing key or value gives RegData.None.
                object d = k?.GetValue(v.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (d == null) return RegData.None;
                return new RegData { Exists = true, Kind = k.GetValueKind(v.Name), Data = d };
            }
        }

        public static void SetOn(RegVal v, object data)
        {
            using (var b = RegistryKey.OpenBaseKey(v.Hive, v.View))
            {
                // Remember runs before CreateSubKey so it can still see which parts of the path do
                // not exist yet.
                Remember(v, b, true);
                using (var k = b.CreateSubKey(v.Key)) k.SetValue(v.Name, data, v.Kind);
            }
        }

        /// <summary>값을 지운다. OffDeleteKey가 있으면 그 키를 통째로 지운다.</summary>
        public static void Delete(RegVal v)
        {
            using (var b = RegistryKey.OpenBaseKey(v.Hive, v.View))
            {
                Remember(v, b, false);
                // With OffDeleteKey the whole subtree goes, not just the value; a missing key is
                // ignored.
                if (v.OffDeleteKey != null) { b.DeleteSubKeyTree(v.OffDeleteKey, false); return; }
                // A missing key or value is ignored.
                using (var k = b.OpenSubKey(v.Key, true)) k?.DeleteValue(v.Name, false);
            }
        }

        public static void Restore(Original o)
        {
            var v = o.Val;
            using (var b = RegistryKey.OpenBaseKey(v.Hive, v.View))
            {
                if (o.Data.Exists)
                {
                    // The original value is written back with its original kind, and any keys
                    // created along the way stay.
                    using (var k = b.CreateSubKey(v.Key)) k.SetValue(v.Name, o.Data.Data, o.Data.Kind);
                    return;
                }
                using (var k = b.OpenSubKey(v.Key, true)) k?.DeleteValue(v.Name, false);
                // An empty CreatedTop means no keys were created when the value was first set.
                if (o.CreatedTop.Length == 0) return;
                // 만들었던 키를 아래에서부터 지운다. 그 사이 다른 값이 들어간 키는 남긴다.
                for (string key = v.Key; key.Length >= o.CreatedTop.Length; key = key.Substring(0, Math.Max(0, key.LastIndexOf('\\'))))
                {
                    using (var k = b.OpenSubKey(key))
                        if (k != null && (k.ValueCount > 0 || k.SubKeyCount > 0)) return;
                    b.DeleteSubKey(key, false);
                }
            }
        }

        // 처음 바꿀 때만 원래 값을 적는다. 키를 새로 만들게 되면 그 맨 위 키도 적는다.
        static void Remember(RegVal v, RegistryKey b, bool creates)
        {
            // A value already on record keeps its first original.
            if (OriginalOf(v) != null) return;
            string top = "";
            var parts = v.Key.Split('\\');
            // Only when creating: the first missing prefix becomes top. For "A\B\C" where A exists
            // but B does not, top is "A\B". Delete passes false because it never creates keys.
            for (int i = 1; creates && i <= parts.Length && top.Length == 0; i++)
            {
                string key = string.Join("\\", parts.Take(i));
                using (var k = b.OpenSubKey(key)) if (k == null) top = key;
            }
            var o = new Original { Id = v.Id, Val = v, Data = Read(v), CreatedTop = top };
            // Appended without a BOM and with CRLF, before the cache is updated, so the file holds
            // every record the cache has.
            File.AppendAllText(OriginalFile, o.Id + "\t" + o.Data.Encode() + "\t" + top + "\r\n", new System.Text.UTF8Encoding(false));
            originals[o.Id] = o;
        }

        public static bool Same(object a, object b, RegistryValueKind kind)
        {
            switch (kind)
            {
                // Binary compares bytes, QWord compares as Int64 and MultiString compares element
                // by element; any other kind compares ordinally as strings, so non-string values
                // never match there.
                case RegistryValueKind.Binary: return a is byte[] x && b is byte[] y && x.SequenceEqual(y);
                // DWORD은 부호 없이 비교한다 (-1과 0xFFFFFFFF는 같은 값)
                case RegistryValueKind.DWord: return unchecked((uint)Convert.ToInt64(a) == (uint)Convert.ToInt64(b));
                case RegistryValueKind.QWord: return Convert.ToInt64(a) == Convert.ToInt64(b);
                case RegistryValueKind.MultiString: return a is string[] m && b is string[] n && m.SequenceEqual(n);
                default: return a is string s && b is string t && string.Equals(s, t, StringComparison.Ordinal);
            }
        }
    }
}
