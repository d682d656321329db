/*
 * Tests the start menu shortcut, the desktop hotkey shortcut and the desktop icon toggle against a
 * scratch config folder. Each test instance points XDG_CONFIG_HOME at a folder under the scratch
 * directory, so StartMenu.LinkPath and Desktop.HotkeyLink resolve inside it. Dispose puts the
 * previous value back before the base cleanup runs. The tests cover registering and unregistering,
 * reading link targets back, rewriting links after the exe moves, and the registry-only path of
 * Toggle.
 */
using System;
using System.IO;
using Xunit;

namespace WinTweak.Tests
{
    // 시작 메뉴 바로 가기, 단축키 바로 가기, 바탕 화면 아이콘 켜고 끄기.
    // ApplicationData(XDG_CONFIG_HOME)를 테스트의 임시 폴더로 돌렸다가 되돌린다.
    public class StartMenuTests : Scratch
    {
        /// <summary>
        /// Read by the field initializer, which runs before the constructor overrides the variable;
        /// if it was unset this is null, and Dispose then removes the variable again.
        /// </summary>
        readonly string oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public StartMenuTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dir, "config"));
        }

        public override void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
            base.Dispose();
        }

        [Fact]
        public void RegisterThenUnregisterKeepsFolderOnlyWhileHotkeyLinkIsThere()
        {
            // Guards that the redirect took effect, so the test only ever writes links under the
            // scratch folder.
            Assert.StartsWith(Dir, StartMenu.LinkPath);
            Assert.Null(StartMenu.RegisteredExe());
            StartMenu.Register();
            Assert.True(StartMenu.IsRegistered);
            Assert.Equal(AppInfo.ExePath, StartMenu.RegisteredExe());

            var dir = Path.GetDirectoryName(StartMenu.LinkPath);
            // The hotkey link sits in the same folder as the start menu link, so the asserts below
            // require Unregister to leave the folder while the hotkey link is there and the folder
            // to vanish once that link goes too.
            Desktop.SetHotkey(true);
            StartMenu.Unregister();
            Assert.Null(StartMenu.RegisteredExe());
            Assert.True(Directory.Exists(dir));
            Desktop.SetHotkey(false);
            Assert.False(Desktop.HotkeyOn);
            Assert.False(Directory.Exists(dir));
        }

        [Fact]
        public void HotkeyLinkReadsBackTargetArgumentsAndCtrlAltD()
        {
            Desktop.SetHotkey(true);
            Assert.True(Desktop.HotkeyOn);
            var l = ShellLink.Load(Desktop.HotkeyLink);
            Assert.Equal(AppInfo.ExePath, l.Target);
            Assert.Equal("--toggle-desktop", l.Args);
            // Compared as the raw 0x0644 word that is stored in the link.
            Assert.Equal(0x0644, l.HotKey);
        }

        [Fact]
        public void FixIfMovedRewritesOnlyLinksThatPointElsewhere()
        {
            // 바로 가기가 없으면 아무것도 만들지 않는다
            StartMenu.FixIfMoved();
            Desktop.FixIfMoved();
            Assert.False(StartMenu.IsRegistered);
            Assert.False(Desktop.HotkeyOn);

            // 한글 폴더의 옛 위치: 유니코드 경로로 읽혀야 한다
            var old = @"C:\Users\홍길동\옛 폴더\WinTweak.exe";
            Directory.CreateDirectory(Path.GetDirectoryName(StartMenu.LinkPath));
            // Links are written straight to disk with a stale target in a folder with Korean
            // characters, so RegisteredExe must read the target back as Unicode.
            new ShellLink { Target = old }.Save(StartMenu.LinkPath);
            new ShellLink { Target = old, Args = "--toggle-desktop", HotKey = 0x0644 }.Save(Desktop.HotkeyLink);
            Assert.Equal(old, StartMenu.RegisteredExe());

            // The second pass must rewrite both stale targets to the current exe, unlike the first
            // pass, which had no links to touch.
            StartMenu.FixIfMoved();
            Desktop.FixIfMoved();
            Assert.Equal(AppInfo.ExePath, StartMenu.RegisteredExe());
            Assert.Equal(AppInfo.ExePath, ShellLink.Load(Desktop.HotkeyLink).Target);
        }

        [Fact]
        public void ToggleWithoutDesktopWindowFlipsHideIconsBothWays()
        {
            // Mono에는 바탕 화면 창이 없으므로 HideIcons를 직접 뒤집는다
            Assert.Null(Desktop.Visible());
            // Kept so the last assert can check that the value's existence matches what it was
            // before the test.
            var before = Reg.Read(Desktop.HideVal);
            try
            {
                // Starting from 0 makes the two toggles go 0 to 1 and back to 0.
                Reg.SetOn(Desktop.HideVal, 0);
                Desktop.Toggle();
                Assert.Equal(1, Reg.Read(Desktop.HideVal).Data);
                Desktop.Toggle();
                Assert.Equal(0, Reg.Read(Desktop.HideVal).Data);
            }
            finally
            {
                // Runs even when an assert fails, so the real HideIcons value is not left flipped.
                Reg.Restore(Reg.OriginalOf(Desktop.HideVal));
            }
            Assert.Equal(before.Exists, Reg.Read(Desktop.HideVal).Exists);
        }
    }
}
