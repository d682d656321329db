/*
 * Tests how tweak rows write registry values and how Engine undoes them. Plain rows write their On
 * or Off value or remove a value that was absent, and the classic menu row creates and deletes a
 * whole key. Keyboard rows share one scancode map value: entries are added and removed per key,
 * and the value is deleted when the last entry goes. RestoreAll, fed by RestoreList, returns every
 * changed row to its recorded original.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace WinTweak.Tests
{
    public class TweakTests : Scratch
    {
        const string Adv = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";

        /// <summary>
        /// First throws if the id is missing, so a renamed tweak fails loudly here.
        /// </summary>
        static Tweak T(string id) { return Tweaks.All().First(t => t.Id == id); }
        static RegVal Val(string name) { return new RegVal { Key = Adv, Name = name }; }
        static ChangeResult Apply(string id, bool on) { return Engine.Apply(new Change { Tweak = T(id), On = on }); }
        /// <summary>
        /// Renders the stored key map as comma-joined "key&gt;to" pairs in four-digit hex, in
        /// stored order, so one string compare checks both the content and the order.
        /// </summary>
        static string Keys() { return string.Join(",", KeyMap.Parse(Reg.Read(KeyMap.Val).Data as byte[]).Select(x => x.key.ToString("X4") + ">" + x.to.ToString("X4"))); }

        [Fact]
        public void RowOnAndBackOff()
        {
            // 없던 값: 켜면 생기고, 끄면 다시 없다
            Put(Val("LaunchTo"), null);
            Assert.True(Apply("exp_thispc", true).Ok);
            Assert.Equal(1, Reg.Read(Val("LaunchTo")).Data);
            Assert.True(T("exp_thispc").Changed);
            Assert.True(Apply("exp_thispc", false).Ok);
            Assert.False(Reg.Read(Val("LaunchTo")).Exists);
            Assert.False(T("exp_thispc").Changed);

            // 이미 켜져 있던 값: 끄면 Off 값이 들어간다
            Put(Val("HideFileExt"), 0);
            // With HideFileExt at 0 the row counts as on, and since the value existed, turning the
            // row off writes 1 instead of deleting the value.
            Assert.True(T("exp_ext").IsOn);
            Assert.True(Apply("exp_ext", false).Ok);
            Assert.Equal(1, Reg.Read(Val("HideFileExt")).Data);
        }

        [Fact]
        public void ClassicMenuKeyGoesAwayWhenOff()
        {
            var key = @"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}";
            Assert.Null(Registry.CurrentUser.OpenSubKey(key));
            Assert.True(Apply("menu_classic", true).Ok);
            Assert.Equal("", Registry.CurrentUser.OpenSubKey(key + @"\InprocServer32").GetValue(""));
            Assert.True(Apply("menu_classic", false).Ok);
            // Turning the row off deletes the whole CLSID key, not just the InprocServer32 subkey
            // created under it.
            Assert.Null(Registry.CurrentUser.OpenSubKey(key));
        }

        [Fact]
        public void KeyboardRowsShareCapsLock()
        {
            Put(KeyMap.Val, null);
            Assert.True(Apply("kb_f1", true).Ok);
            // The F1 row adds a single pair and leaves other keys untouched.
            Assert.Equal("003B>0000", Keys());
            Assert.True(Apply("kb_caps_han", true).Ok);
            // 화면에서 Caps Lock 끄기를 체크하면 한/영 줄의 체크가 풀린다 — 두 줄이 화면 순서대로 함께 적용된다
            var res = Engine.ApplyAll(new List<Change> { new Change { Tweak = T("kb_caps_off"), On = true },
                                                         new Change { Tweak = T("kb_caps_han"), On = false } }, false);
            // The batch runs in list order, and the result must still hold exactly one Caps Lock
            // pair, so the caps_off entry replaces caps_han's entry instead of adding a second
            // one.
            Assert.All(res, r => Assert.True(r.Ok));
            Assert.Equal("003B>0000,003A>0000", Keys());
            Assert.True(Apply("kb_f1", false).Ok);
            Assert.True(Apply("kb_caps_off", false).Ok);
            // Removing the last entry deletes the value rather than leaving an empty map.
            Assert.False(Reg.Read(KeyMap.Val).Exists);
        }

        [Fact]
        public void UnblockingTheLastKeyLeavesNoMapping()
        {
            // 원래 F1 막기와 Insert 끄기가 함께 있었다: Insert를 푼 뒤 F1을 풀면 둘 다 돌아오지 않는다
            Put(KeyMap.Val, KeyMap.Build(new List<(ushort, ushort)> { (KeyMap.F1, KeyMap.Off), (KeyMap.Insert, KeyMap.Off) }));
            Assert.True(Apply("kb_insert_off", false).Ok);
            // Turning Insert off as a row removes only its own pair from the shared value.
            Assert.Equal("003B>0000", Keys());
            Assert.True(Apply("kb_f1", false).Ok);
            Assert.False(Reg.Read(KeyMap.Val).Exists);
        }

        [Fact]
        public void RestoreAllPutsBackChangedRows()
        {
            // Hidden starts from an existing value of 2, while every ad_tips value starts absent,
            // so restore must cover both cases.
            Put(Val("Hidden"), 2);
            var tips = T("ad_tips").Vals;
            foreach (var v in tips) Put(v, null);
            Assert.True(Apply("exp_hidden", true).Ok);
            Assert.True(Apply("ad_tips", true).Ok);
            var list = Engine.RestoreList(Tweaks.All(), new StartupItem[0]);
            // Only changed rows are listed, with the "t:" prefix, and in this order.
            Assert.Equal(new[] { "t:exp_hidden", "t:ad_tips" }, list.Select(c => c.Key));
            Assert.All(Engine.RestoreAll(list, false), r => Assert.True(r.Ok));
            // The value that existed gets its old data back, and the values that were absent are
            // removed.
            Assert.Equal(2, Reg.Read(Val("Hidden")).Data);
            Assert.All(tips, v => Assert.False(Reg.Read(v).Exists));
            // After a full restore no row counts as changed, so the list is empty.
            Assert.Empty(Engine.RestoreList(Tweaks.All(), new StartupItem[0]));
        }
    }
}
