using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace WinTweak
{
    // ══════ 키 리매핑 (Scancode Map) ══════
    static class KeyMap
    {
        public static readonly RegVal Val = new RegVal {
            Hive = RegistryHive.LocalMachine,
            Key = @"SYSTEM\CurrentControlSet\Control\Keyboard Layout",
            Name = "Scancode Map", Kind = RegistryValueKind.Binary };

        public const ushort F1 = 0x003B, CapsLock = 0x003A, Insert = 0xE052, RightAlt = 0xE038,
                            HanYeong = 0x0072, Off = 0x0000;

        public static List<(ushort key, ushort to)> Parse(byte[] b)
        {
            var l = new List<(ushort, ushort)>();
            if (b == null || b.Length < 16) return l;
            int n = BitConverter.ToInt32(b, 8);
            // Count minus one skips the terminator, and the bounds test keeps a short buffer from
            // throwing.
            for (int i = 0; i < n - 1 && 12 + i * 4 + 4 <= b.Length; i++)
            {
                // Each row stores the target before the source key.
                ushort to = BitConverter.ToUInt16(b, 12 + i * 4);
                ushort key = BitConverter.ToUInt16(b, 14 + i * 4);
                if (key == 0 && to == 0) break;
                l.Add((key, to));
            }
            return l;
        }

        public static byte[] Build(List<(ushort key, ushort to)> l)
        {
            // Layout: 8 header bytes left zero, a 4-byte count, 4 bytes per row, then a zero
            // 4-byte terminator. One row gives 20 bytes.
            var b = new byte[16 + l.Count * 4];
            // The count includes the terminator, so one row stores 2.
            BitConverter.GetBytes(l.Count + 1).CopyTo(b, 8);
            for (int i = 0; i < l.Count; i++)
            {
                BitConverter.GetBytes(l[i].to).CopyTo(b, 12 + i * 4);
                BitConverter.GetBytes(l[i].key).CopyTo(b, 14 + i * 4);
            }
            return b;
        }

        static byte[] Now() { var s = Reg.Read(Val); return s.Exists ? (s.Data as byte[]) : null; }

        /// <summary>
        /// Mapping a key to zero disables it.
        /// </summary>
        public static bool Blocked(ushort key) { return Mapped(key, Off); }
        public static void Block(ushort key) { Map(key, Off); }
        public static void Unblock(ushort key) { Unmap(key, Off); }

        // 이 (키,to) 행이 매핑돼 있는지 — 현재 값 기준
        public static bool Mapped(ushort key, ushort to) { return Parse(Now()).Any(x => x.key == key && x.to == to); }

        // 원본(백업) 기준 — 원본 값이 없으면 판단 불가(null)
        public static bool? OrigMapped(ushort key, ushort to)
        {
            Original o = Reg.OriginalOf(Val);
            if (o == null) return null;
            return o.Data.Exists && Parse(o.Data.Data as byte[]).Any(x => x.key == key && x.to == to);
        }
        // 이 행이 원본 대비 바뀌었는지 (기능 버튼 주황색 판정)
        public static bool RowChanged(ushort key, ushort to)
        {
            bool? o = OrigMapped(key, to);
            // With no original value, nothing counts as changed.
            return o.HasValue && (o.Value != Mapped(key, to));
        }
        // 이 행만 원본 상태로 되돌림
        public static void RowRestore(ushort key, ushort to)
        {
            bool? o = OrigMapped(key, to);
            if (!o.HasValue) return;
            bool cur = Mapped(key, to);
            if (o.Value && !cur) Map(key, to);
            else if (!o.Value && cur) Unmap(key, to);
        }

        // key→to 로 매핑(기존 key 매핑 대체)
        public static void Map(ushort key, ushort to)
        {
            // Dropping the key's rows first keeps at most one mapping per key.
            var l = Parse(Now()).Where(x => x.key != key).ToList();
            l.Add((key, to));
            Reg.SetOn(Val, Build(l));
        }

        // 매핑 제거 — 원본(백업)에 이 키의 다른 매핑이 있으면 그것으로, 없으면 기본(원본 키 살림)으로
        public static void Unmap(ushort key, ushort to)
        {
            var l = Parse(Now()).Where(x => x.key != key).ToList();
            Original o = Reg.OriginalOf(Val);
            var od = (o != null && o.Data.Exists) ? Parse(o.Data.Data as byte[]) : new List<(ushort key, ushort to)>();
            // Only a different original mapping for this key is put back; otherwise the key is
            // left unmapped.
            var olist = od.Where(x => x.key == key && x.to != to).ToList();
            if (olist.Count > 0) l.Add(olist[0]);                 // 원본에 다른 매핑이 있으면 그것을
            if (l.Count > 0)
            {
                Reg.SetOn(Val, Build(l));                       // 원본에 그 키 다른 매핑 없으면 키는 비워둠
                return;
            }
            // With no rows left, the value is removed entirely, even if the original also held
            // other keys' rows (those were removed since).
            if (o != null && o.Data.Exists) { Reg.Delete(Val); return; }
            if (o != null) Reg.Restore(o);                      // 원본 값으로
            else Reg.Delete(Val);
        }
    }
}
