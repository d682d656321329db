using System;
using System.IO;
using System.Text;

namespace WinTweak {
    /// <summary>
    /// 바로 가기(.lnk) 파일을 직접 쓰고 읽는다. Mono에는 COM(WScript.Shell)이 없어서
    /// Shell Link 이진 형식을 그대로 다룬다: 머리(단축키), LinkInfo(대상의 로컬 경로),
    /// StringData(작업 폴더, 인수).
    /// </summary>
    internal class ShellLink {
        public string Target, Args, WorkDir;
        public ushort HotKey;   // 낮은 바이트 = 가상 키, 높은 바이트 = 1 Shift, 2 Ctrl, 4 Alt

        const int HasIdList = 0x01, HasLinkInfo = 0x02, HasWorkDir = 0x10, HasArgs = 0x20, IsUnicode = 0x80;

        public void Save(string path) {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // ShellLinkHeader (76바이트)
            w.Write(0x4C);
            w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            w.Write(HasLinkInfo | IsUnicode | (WorkDir != null ? HasWorkDir : 0) | (Args != null ? HasArgs : 0));
            w.Write(0x20);              // FILE_ATTRIBUTE_ARCHIVE
            w.Write(new byte[24 + 8]);  // 세 시각, 파일 크기, 아이콘 번호
            w.Write(1);                 // SW_SHOWNORMAL
            w.Write(HotKey);
            w.Write(new byte[10]);
            // LinkInfo: 머리 0x24, VolumeID 0x11, 경로는 ANSI와 유니코드 둘 다
            byte[] ansi = Encoding.Default.GetBytes(Target), uni = Encoding.Unicode.GetBytes(Target);
            int basePos = 0x24 + 0x11, sufPos = basePos + ansi.Length + 1, uniPos = sufPos + 1,
                uniSuf = uniPos + uni.Length + 2;
            foreach (var n in new[] { uniSuf + 2, 0x24, 1, 0x24, basePos, 0, sufPos, uniPos, uniSuf }) w.Write(n);
            foreach (var n in new[] { 0x11, 3 /*DRIVE_FIXED*/, 0, 0x10 }) w.Write(n);
            w.Write((byte)0);           // 볼륨 이름 ""
            w.Write(ansi); w.Write((byte)0);
            w.Write((byte)0);           // CommonPathSuffix ""
            w.Write(uni); w.Write((short)0);
            w.Write((short)0);
            // StringData: 작업 폴더, 인수 순서 (글자 수 + UTF-16)
            foreach (var s in new[] { WorkDir, Args })
                if (s != null) { w.Write((ushort)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }
            w.Write(0);                 // ExtraData 끝
            File.WriteAllBytes(path, ms.ToArray());
        }

        public static ShellLink Load(string path) {
            var b = File.ReadAllBytes(path);
            int flags = BitConverter.ToInt32(b, 20), p = 76;
            var l = new ShellLink { HotKey = BitConverter.ToUInt16(b, 64) };
            if ((flags & HasIdList) != 0) p += 2 + BitConverter.ToUInt16(b, p);
            if ((flags & HasLinkInfo) != 0) {
                // 유니코드 경로가 있으면 그것을, 없으면 ANSI 경로를 읽는다
                l.Target = BitConverter.ToInt32(b, p + 4) >= 0x24
                    ? Zero(b, p + BitConverter.ToInt32(b, p + 28), Encoding.Unicode, 2)
                    : Zero(b, p + BitConverter.ToInt32(b, p + 16), Encoding.Default, 1);
                p += BitConverter.ToInt32(b, p);
            }
            // StringData는 이름, 상대 경로, 작업 폴더, 인수 순서로 있는 것만 온다
            foreach (var bit in new[] { 0x04, 0x08, HasWorkDir, HasArgs }) {
                if ((flags & bit) == 0) continue;
                int n = BitConverter.ToUInt16(b, p) * ((flags & IsUnicode) != 0 ? 2 : 1);
                if (bit == HasArgs) l.Args = ((flags & IsUnicode) != 0 ? Encoding.Unicode : Encoding.Default).GetString(b, p + 2, n);
                p += 2 + n;
            }
            return l;
        }

        // 0으로 끝나는 문자열 (w = 한 글자의 바이트 수)
        static string Zero(byte[] b, int at, Encoding e, int w) {
            int end = at;
            while (b[end] != 0 || b[end + w - 1] != 0) end += w;
            return e.GetString(b, at, end - at);
        }
    }
}
