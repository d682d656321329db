using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

// 테스트는 한 프로세스의 환경 변수와 Mono 등록부를 함께 쓰므로 하나씩 돌린다.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinTweak.Tests
{
    /// <summary>
    /// 테스트마다 새 데이터 폴더(IZ_DATA_DIR). 끝나면 프로그램이 적어 둔 원래 값으로 등록부를 되돌린다.
    /// </summary>
    public abstract class Scratch : IDisposable
    {
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "wintweak-test-" + Guid.NewGuid().ToString("N"));
        readonly string oldData = Environment.GetEnvironmentVariable("IZ_DATA_DIR");
        readonly List<(RegVal v, RegData d)> kept = new List<(RegVal, RegData)>();

        protected Scratch()
        {
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("IZ_DATA_DIR", Dir);
            Reg.ReloadOriginals();
        }

        // 프로그램 밖에서 값을 놓는다(null = 없앰). 테스트가 끝나면 그 전 값으로 돌린다.
        private protected void Put(RegVal v, object data)
        {
            if (!kept.Any(k => k.v.Id == v.Id)) kept.Add((v, Reg.Read(v)));
            using (var b = RegistryKey.OpenBaseKey(v.Hive, v.View))
            using (var k = b.CreateSubKey(v.Key))
                if (data == null) k.DeleteValue(v.Name, false); else k.SetValue(v.Name, data, v.Kind);
        }

        public virtual void Dispose()
        {
            Reg.ReloadOriginals();
            foreach (var o in Reg.AllOriginals) Reg.Restore(o);
            foreach (var (v, d) in kept) Put(v, d.Exists ? d.Data : null);
            Environment.SetEnvironmentVariable("IZ_DATA_DIR", oldData);
            Directory.Delete(Dir, true);
            Reg.ReloadOriginals();
        }
    }
}
