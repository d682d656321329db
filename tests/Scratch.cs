using System;
using System.IO;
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

        protected Scratch()
        {
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("IZ_DATA_DIR", Dir);
            Reg.ReloadOriginals();
        }

        public virtual void Dispose()
        {
            Reg.ReloadOriginals();
            foreach (var o in Reg.AllOriginals) Reg.Restore(o);
            Environment.SetEnvironmentVariable("IZ_DATA_DIR", oldData);
            Directory.Delete(Dir, true);
            Reg.ReloadOriginals();
        }
    }
}
