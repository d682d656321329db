/*
 * Tests startup entries under the current user's Run key, and the reduction of a command line to
 * its program path. EntryOffAndBack writes a throwaway Run value, disables it through Engine.Apply
 * and checks the approval bytes written. It then re-enables the value through Engine.RestoreAll.
 * Dispose deletes the throwaway value after the base cleanup.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace WinTweak.Tests
{
    public class StartupTests : Scratch
    {
        const string Run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        public override void Dispose()
        {
            base.Dispose();
            // Passing false means no exception is thrown when the value is already gone.
            using (var k = Registry.CurrentUser.OpenSubKey(Run, true)) k.DeleteValue("WinTweakTestApp", false);
        }

        [Fact]
        public void EntryOffAndBack()
        {
            using (var k = Registry.CurrentUser.CreateSubKey(Run)) k.SetValue("WinTweakTestApp", "\"/nowhere/app.exe\" --min");
            // Re-reads the whole list on each call, so every check sees the registry's current
            // state rather than a stale item.
            StartupItem Item() { return Startup.List().First(i => i.Id == "HKCU:WinTweakTestApp"); }
            var it = Item();
            Assert.Equal("현재 사용자", it.Where);
            Assert.True(it.Enabled);
            Assert.Null(it.OriginalEnabled);
            Assert.False(it.Changed);

            Assert.True(Engine.Apply(new Change { Item = it, On = false }).Ok);
            var b = (byte[])Reg.Read(it.Approved).Data;
            // The approval value must be 12 bytes: the four fixed bytes shown, then an eight-byte
            // FILETIME at offset 4 that must fall within the last minute.
            Assert.Equal(new byte[] { 3, 0, 0, 0 }, b.Take(4));
            Assert.Equal(12, b.Length);
            Assert.InRange(DateTime.FromFileTime(BitConverter.ToInt64(b, 4)), DateTime.Now.AddMinutes(-1), DateTime.Now);
            it = Item();
            Assert.False(it.Enabled);
            Assert.True(it.OriginalEnabled);
            Assert.True(it.Changed);

            // No tweaks are passed, so the restore list can only hold the startup item, whose key
            // carries the "s:" prefix.
            var res = Engine.RestoreAll(Engine.RestoreList(new Tweak[0], Startup.List()), false);
            Assert.Equal("s:HKCU:WinTweakTestApp", Assert.Single(res).Change.Key);
            Assert.True(res[0].Ok);
            it = Item();
            Assert.True(it.Enabled);
            Assert.False(it.Changed);
        }

        [Fact]
        public void ExeOfFindsTheProgram()
        {
            Environment.SetEnvironmentVariable("WINTWEAK_T", @"C:\Tools");
            // A quoted path ends at its closing quote. An unquoted path with spaces is cut after
            // ".exe" in any case. Environment variables are expanded, and a bare word is returned
            // as it is.
            Assert.Equal(@"C:\Program Files\A B\app.exe", Startup.ExeOf("\"C:\\Program Files\\A B\\app.exe\" /min \"x y\""));
            Assert.Equal(@"C:\Program Files\A B\app.EXE", Startup.ExeOf(@"C:\Program Files\A B\app.EXE -silent"));
            Assert.Equal(@"C:\Tools\run.exe", Startup.ExeOf(@"%WINTWEAK_T%\run.exe /s"));
            Assert.Equal("rundll32", Startup.ExeOf("rundll32 shell32.dll,Control_RunDLL"));
            Environment.SetEnvironmentVariable("WINTWEAK_T", null);
        }
    }
}
