/*
 * Describes registry values and saves their earlier states so they can be put back. RegVal names
 * one value (hive, view, key, name, kind) together with the data it takes when a setting is on or
 * off. RegData holds a captured value and turns it into "kind:payload" text and back: numbers as
 * decimal, binary as hex, and strings as Base64 of UTF-8. "none" stands for a value that did not
 * exist. Original pairs a value's id with its saved data.
 */
using System;
using System.Text;
using Microsoft.Win32;

namespace WinTweak
{
    /// <summary>
    /// 등록부 값 하나와 켬/끔일 때의 데이터.
    /// </summary>
    class RegVal
    {
        public string Key;
        public string Name;
        /// <summary>
        /// By default a value is a 64-bit-view DWORD under the current user.
        /// </summary>
        public RegistryHive Hive = RegistryHive.CurrentUser;
        public RegistryView View = RegistryView.Registry64;
        public RegistryValueKind Kind = RegistryValueKind.DWord;
        public object On;
        public object Off;
        public string OffDeleteKey;

        public string Id
        {
            // For example, LocalMachine, Registry32, key "Software\X" and name "Y" give
            // "HKLM32\Software\X|Y". Every hive other than LocalMachine gets the HKCU prefix.
            get { return (Hive == RegistryHive.LocalMachine ? "HKLM" : "HKCU") + (View == RegistryView.Registry32 ? "32" : "") + "\\" + Key + "|" + Name; }
        }

        /// <summary>
        /// Only LocalMachine values count as needing admin rights.
        /// </summary>
        public bool NeedsAdmin { get { return Hive == RegistryHive.LocalMachine; } }

        /// <summary>
        /// This is a shallow copy, so the On and Off objects, byte arrays included, are shared with
        /// the original.
        /// </summary>
        public RegVal Clone() { return (RegVal)MemberwiseClone(); }
    }

    /// <summary>
    /// RegData — 되살릴 값 하나. Exists=false는 값이 원래 없었음을 뜻한다.
    /// </summary>
    class RegData
    {
        /// <summary>
        /// Decode("none") returns this one shared instance, so changing it would change every
        /// result for an absent value.
        /// </summary>
        public static readonly RegData None = new RegData();
        public bool Exists;
        public RegistryValueKind Kind;
        public object Data;

        public bool SameAs(object v, RegistryValueKind kind)
        {
            // An absent value matches only null, and a present value never matches null;
            // everything else is left to Reg.Same with the given kind.
            if (!Exists) return v == null;
            if (v == null) return false;
            return Reg.Same(Data, v, kind);
        }

        public string Encode()
        {
            if (!Exists) return "none";
            switch (Kind)
            {
                case RegistryValueKind.DWord: return "dword:" + Convert.ToInt32(Data);
                case RegistryValueKind.QWord: return "qword:" + Convert.ToInt64(Data);
                // For example, the bytes 0x0A, 0xFF encode as "binary:0AFF".
                case RegistryValueKind.Binary: return "binary:" + BitConverter.ToString((byte[])Data).Replace("-", "");
                case RegistryValueKind.ExpandString: return "expand:" + Convert.ToBase64String(Encoding.UTF8.GetBytes((string)Data));
                case RegistryValueKind.MultiString:
                    // Strings are joined with NUL before Base64, and Decode splits on NUL again (an
                    // empty array gives empty text and comes back empty).
                    return "multi:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("\0", (string[])Data)));
                // String and every other kind land here, and data that is not a string encodes as
                // empty text; Decode reads these back as String.
                default: return "string:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Data as string ?? ""));
            }
        }

        public static RegData Decode(string s)
        {
            if (s == "none") return None;
            // Base64, hex and decimal payloads contain no colon, so the first colon always ends
            // the prefix. Text with no colon, other than "none", makes Substring throw.
            var i = s.IndexOf(':');
            var k = s.Substring(0, i);
            var v = s.Substring(i + 1);
            switch (k)
            {
                case "dword": return new RegData { Exists = true, Kind = RegistryValueKind.DWord, Data = int.Parse(v) };
                case "qword": return new RegData { Exists = true, Kind = RegistryValueKind.QWord, Data = long.Parse(v) };
                case "binary":
                    // Reads the hex two characters per byte; an odd trailing character is dropped.
                    var b = new byte[v.Length / 2];
                    for (var n = 0; n < b.Length; n++) b[n] = Convert.ToByte(v.Substring(n * 2, 2), 16);
                    return new RegData { Exists = true, Kind = RegistryValueKind.Binary, Data = b };
                case "expand": return new RegData { Exists = true, Kind = RegistryValueKind.ExpandString, Data = Encoding.UTF8.GetString(Convert.FromBase64String(v)) };
                case "multi":
                    return new RegData { Exists = true, Kind = RegistryValueKind.MultiString,
                        Data = v.Length == 0 ? new string[0] : Encoding.UTF8.GetString(Convert.FromBase64String(v)).Split('\0') };
                // Any unknown prefix, "string" included, decodes as a String value.
                default: return new RegData { Exists = true, Kind = RegistryValueKind.String, Data = Encoding.UTF8.GetString(Convert.FromBase64String(v)) };
            }
        }
    }

    /// <summary>
    /// Original — 등록부 값 하나의 원래 상태를 남긴 기록.
    /// </summary>
    class Original
    {
        public string Id;
        public RegVal Val;
        public RegData Data;
        public string CreatedTop;
    }
}
