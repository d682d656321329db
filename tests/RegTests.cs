/*
 * Tests that Reg records the value found at a registry location before it first changes or deletes
 * it, keeps that record through a reload, and restores it later, and that Reg.Same compares values
 * according to their kind. All values sit under the current user's Top\A\B. The Scratch base gives
 * each test a fresh data folder, and Dispose then removes whatever is left of the test tree.
 */
using System;
using Microsoft.Win32;
using Xunit;

namespace WinTweak.Tests
{
    public class RegTests : Scratch
    {
        /// <summary>
        /// Values live two levels below Top, so writing one where nothing existed creates Top, A
        /// and B, and Top is the highest key created.
        /// </summary>
        const string Top = @"Software\WinTweakTest";

        /// <summary>
        /// The key is fixed and the kind defaults to DWord, so a call with only a name addresses a
        /// DWord under Top\A\B.
        /// </summary>
        static RegVal Val(string name, RegistryValueKind kind = RegistryValueKind.DWord)
        {
            return new RegVal { Key = Top + @"\A\B", Name = name, Kind = kind };
        }

        public override void Dispose()
        {
            base.Dispose();
            // This runs after base.Dispose has restored the originals. Passing false means no
            // exception is thrown if a restore already removed the tree.
            Registry.CurrentUser.DeleteSubKeyTree(Top, false);
        }

        [Fact]
        public void RestorePutsBackWhatWasThere()
        {
            // 없던 값: 되돌리면 값도, 만든 키도 없어진다
            var v = Val("New");
            Reg.SetOn(v, 1);
            // A second change must not overwrite the record: the original stays "did not exist".
            Reg.SetOn(v, 2);
            // Neither Top nor A nor B existed before, so the highest key the write created is Top
            // itself.
            Assert.Equal(Top, Reg.OriginalOf(v).CreatedTop);
            Assert.False(Reg.OriginalOf(v).Data.Exists);
            Reg.Restore(Reg.OriginalOf(v));
            Assert.False(Reg.Read(v).Exists);
            // Restoring removes the value and also the key tree created up to CreatedTop.
            Assert.Null(Registry.CurrentUser.OpenSubKey(Top));

            // 있던 값: 두 번 바꿔도 처음 값이 남고, 되돌리면 그 값이 온다
            Registry.CurrentUser.CreateSubKey(Top + @"\A\B").SetValue("Old", 7, RegistryValueKind.DWord);
            var o = Val("Old");
            Reg.SetOn(o, 1);
            Reg.SetOn(o, 2);
            // The test created the key beforehand, so the program created no key and CreatedTop is
            // empty.
            Assert.Equal("", Reg.OriginalOf(o).CreatedTop);
            Reg.Restore(Reg.OriginalOf(o));
            Assert.Equal(7, Reg.Read(o).Data);

            // 지우기도 원래 값을 적는다
            var d = Val("Gone", RegistryValueKind.String);
            Registry.CurrentUser.CreateSubKey(Top + @"\A\B").SetValue("Gone", "x");
            // Deleting also records what was there first, here the string "x", before removing it.
            Reg.Delete(d);
            Assert.False(Reg.Read(d).Exists);
            Reg.Restore(Reg.OriginalOf(d));
            Assert.Equal("x", Reg.Read(d).Data);
        }

        [Fact]
        public void RecordKeepsEveryKindAcrossReload()
        {
            // Each entry tests a case. 1L << 40 does not fit in 32 bits. The bytes include 0xAB.
            // The string has Korean text and a space. The %TEMP% text must stay unexpanded. The
            // string array has an empty middle entry.
            var data = new object[] { 5, 1L << 40, new byte[] { 1, 0xAB }, "가 나", "%TEMP%\\x", new[] { "a", "", "b" } };
            var kinds = new[] { RegistryValueKind.DWord, RegistryValueKind.QWord, RegistryValueKind.Binary,
                                RegistryValueKind.String, RegistryValueKind.ExpandString, RegistryValueKind.MultiString };
            for (int i = 0; i < kinds.Length; i++)
            {
                // The value is written outside the program first, so the record must capture this
                // pre-existing data and its kind.
                Registry.CurrentUser.CreateSubKey(Top + @"\A\B").SetValue("k" + i, data[i], kinds[i]);
                Reg.SetOn(Val("k" + i, kinds[i]), data[i]);
            }
            // A value that never existed, to check that "absent" also survives the reload.
            Reg.SetOn(Val("none"), 1);
            Reg.ReloadOriginals();
            for (int i = 0; i < kinds.Length; i++)
            {
                // The lookup uses the default DWord kind, yet the recorded kind must come back as
                // kinds[i]. Lookup therefore cannot depend on Kind.
                RegData o = Reg.OriginalOf(Val("k" + i)).Data;
                Assert.Equal(kinds[i], o.Kind);
                Assert.True(o.SameAs(data[i], kinds[i]));
            }
            Assert.False(Reg.OriginalOf(Val("none")).Data.Exists);
        }

        [Fact]
        public void SameComparesByKind()
        {
            Assert.True(Reg.Same(new byte[] { 1, 2 }, new byte[] { 1, 2 }, RegistryValueKind.Binary));
            Assert.False(Reg.Same(new byte[] { 1, 2 }, new byte[] { 1, 3 }, RegistryValueKind.Binary));
            // -1 and 0xFFFFFFFF share the same 32 bits, so DWord values compare by bit pattern,
            // not by signed value.
            Assert.True(Reg.Same(-1, 0xFFFFFFFFu, RegistryValueKind.DWord));
            Assert.False(Reg.Same(0, 1, RegistryValueKind.DWord));
            // A long and an int holding 5 are equal as QWord values, despite the different CLR
            // types.
            Assert.True(Reg.Same(5L, 5, RegistryValueKind.QWord));
            Assert.True(Reg.Same("Ab", "Ab", RegistryValueKind.String));
            // String comparison is case-sensitive.
            Assert.False(Reg.Same("Ab", "ab", RegistryValueKind.String));
            Assert.True(Reg.Same(new[] { "a", "b" }, new[] { "a", "b" }, RegistryValueKind.MultiString));
            // Multi-string comparison is order-sensitive.
            Assert.False(Reg.Same(new[] { "a", "b" }, new[] { "b", "a" }, RegistryValueKind.MultiString));
        }
    }
}
