/*
 * Defines every settings row the UI shows and how each is read, changed and undone. A Tweak either
 * works on its list of RegVal values through Reg, or, when the On, Switch, WasChanged and Undo
 * delegates are set, on its own logic for key mapping, DNS or the hotkey. IsOn, Changed, Set and
 * Restore each check for the delegate first and fall back to the registry values, and Follow runs
 * after Set and Restore. Tweaks.All builds a fresh list on every call, testing the Windows build
 * and active DNS adapters at that moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace WinTweak
{
    /// <summary>
    /// 설정 줄 하나. 보통은 등록부 값 몇 개(Vals)이고, 키보드·DNS·단축키 줄은 자기 동작(On/Switch/WasChanged/Undo)을 쓴다.
    /// </summary>
    class Tweak
    {
        /// <summary>
        /// Rows built with the same Exclusive tag, "caps" or "dns", also get a note that only one
        /// of the two should be used.
        /// </summary>
        public string Id, Text, Note = "", NotAvailable = "", Exclusive;
        /// <summary>
        /// Group indexes GroupNames, whose entry 0 is empty.
        /// </summary>
        public int Group;
        public bool Available = true, NeedsAdmin, RestartExplorer, NeedsReboot;
        public List<RegVal> Vals = new List<RegVal>();
        public Func<bool> On, WasChanged;
        public Action<bool> Switch;
        public Action Undo, Follow;     // Follow: 쓰고 난 뒤 화면에 바로 따르게 할 일

        /// <summary>
        /// On only when every value currently matches its On data for its kind.
        /// </summary>
        public bool IsOn { get { return On != null ? On() : Vals.All(v => Reg.Read(v).SameAs(v.On, v.Kind)); } }

        /// <summary>처음 바꾸기 전에 적어 둔 값과 지금 값이 다른가.</summary>
        public bool Changed
        {
            get
            {
                if (WasChanged != null) return WasChanged();
                return Vals.Any(v =>
                {
                    Original o = Reg.OriginalOf(v);
                    // A value with no recorded original never counts as changed.
                    return o != null && !Reg.Read(v).SameAs(o.Data.Exists ? o.Data.Data : null, o.Data.Kind);
                });
            }
        }

        /// <summary>켜기 = On 값으로. 끄기 = 바꾸기 전 값으로(그것이 켠 상태였거나 기록이 없으면 Off 값으로).</summary>
        public void Set(bool on)
        {
            if (Switch != null) Switch(on);
            else
                foreach (RegVal v in Vals)
                {
                    Original o = Reg.OriginalOf(v);
                    // When turning off, a recorded original that differs from On is restored;
                    // otherwise the value is deleted if it has no Off or has OffDeleteKey, else
                    // Off is written. For exp_hidden recorded as 2, off restores 2; recorded as 1,
                    // off writes 2.
                    if (on) Reg.SetOn(v, v.On);
                    else if (o != null && !o.Data.SameAs(v.On, v.Kind)) Reg.Restore(o);
                    else if (v.Off == null || v.OffDeleteKey != null) Reg.Delete(v);
                    else Reg.SetOn(v, v.Off);
                }
            Follow?.Invoke();
        }

        public void Restore()
        {
            if (Undo != null) Undo();
            else
                foreach (RegVal v in Vals)
                {
                    Original o = Reg.OriginalOf(v);
                    // Values with no record are left as they are.
                    if (o != null) Reg.Restore(o);
                }
            Follow?.Invoke();
        }
    }

    static class Tweaks
    {
        // RestoreForm은 앞의 "n. "을 떼어 쓴다
        public static readonly string[] GroupNames = { "", "1. 우클릭 메뉴", "2. 탐색기·바탕화면", "3. 작업 표시줄",
                                                       "4. 시작 프로그램", "5. 광고·추천 끄기", "6. 키보드·DNS" };

        const string Adv = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
        const string Cdm = @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";
        const string Menu = @"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}";

        // HKCU의 DWORD 값. off가 null이면 끌 때 값을 지운다(없으면 윈도우 기본).
        static RegVal V(string key, string name, int on, int? off)
        {
            // Only key, name, On and Off are set; kind and hive come from RegVal's defaults.
            return new RegVal { Key = key, Name = name, On = on, Off = off };
        }

        static Tweak Win11(Tweak t, int build = 22000)
        {
            // Only tb_seconds passes a higher build, 22631, which also selects the 23H2 notice
            // text.
            t.Available = Win.Build >= build;
            t.NotAvailable = build > 22000 ? "윈도우 11 23H2 이상" : "윈도우 11 전용";
            return t;
        }

        static Tweak Key(string id, string text, ushort key, ushort to, string exclusive = null)
        {
            return new Tweak
            {
                Id = id, Text = text, Group = 6, NeedsAdmin = true, NeedsReboot = true, Exclusive = exclusive,
                Note = exclusive != null ? "둘 중 하나만" : "",
                On = () => KeyMap.Mapped(key, to),
                // 같은 키를 다른 줄이 쓰고 있으면(Caps Lock 두 줄) 끌 때 그 매핑은 두고 간다
                Switch = on => { if (on) KeyMap.Map(key, to); else if (KeyMap.Mapped(key, to)) KeyMap.Unmap(key, to); },
                WasChanged = () => KeyMap.RowChanged(key, to),
                Undo = () => KeyMap.RowRestore(key, to)
            };
        }

        static Tweak Dns(string id, string text, string[] dns, bool up)
        {
            return new Tweak
            {
                Id = id, Text = text, Group = 6, NeedsAdmin = true, Exclusive = "dns", Note = "둘 중 하나만",
                Available = up, NotAvailable = "사용 중인 네트워크를 찾지 못함",
                On = () => DnsSwitch.IsUsing(dns),
                Switch = on => { if (on) DnsSwitch.Use(dns); else DnsSwitch.StopUsing(dns); },
                // 적어 둔 원래 DNS와 지금 DNS가 다르고, 그것이 이 줄의 DNS일 때
                WasChanged = () => DnsSwitch.IsUsing(dns) && DnsSwitch.Changed(),
                Undo = DnsSwitch.RestoreAll
            };
        }

        /// <summary>화면 순서대로 모든 줄. 부를 때마다 새 목록.</summary>
        public static List<Tweak> All()
        {
            // DNS rows are available only when at least one active network is found.
            bool up = DnsSwitch.Active().Count > 0;
            return new List<Tweak>
            {
                Win11(new Tweak { Id = "menu_classic", Text = "전체 우클릭 메뉴 바로 보기", Group = 1, RestartExplorer = true,
                    Vals = { new RegVal { Key = Menu + @"\InprocServer32", Name = "", Kind = RegistryValueKind.String, On = "", OffDeleteKey = Menu } } }),

                new Tweak { Id = "exp_thispc", Text = "탐색기를 '내 PC'로 열기", Group = 2, Vals = { V(Adv, "LaunchTo", 1, null) } },
                new Tweak { Id = "exp_hidden", Text = "숨김 파일 보기", Group = 2, Vals = { V(Adv, "Hidden", 1, 2) } },
                new Tweak { Id = "exp_ext", Text = "파일 확장자 보기", Group = 2, Vals = { V(Adv, "HideFileExt", 0, 1) } },
                new Tweak { Id = "desk_hide", Text = "바탕화면 아이콘 숨기기", Group = 2, Vals = { Desktop.HideVal },
                    // 바탕화면 창이 있으면 아이콘도 바로 따르게 한다
                    Follow = () => { bool? shown = Desktop.Visible(); if (shown.HasValue && shown.Value == Reg.Read(Desktop.HideVal).SameAs(1, RegistryValueKind.DWord)) Desktop.Toggle(); } },
                new Tweak { Id = "desk_hotkey", Text = "Ctrl+Alt+D로 바탕화면 아이콘 숨기기·보이기", Group = 2,
                    On = () => Desktop.HotkeyOn, Switch = Desktop.SetHotkey,
                    WasChanged = () => Desktop.HotkeyOn, Undo = () => Desktop.SetHotkey(false) },

                new Tweak { Id = "tb_search", Text = "검색 상자를 돋보기 단추로", Group = 3, RestartExplorer = true,
                    Vals = { V(@"Software\Microsoft\Windows\CurrentVersion\Search", "SearchboxTaskbarMode", 1, 2) } },
                Win11(new Tweak { Id = "tb_left", Text = "작업 표시줄 단추 왼쪽 정렬", Group = 3, RestartExplorer = true, Vals = { V(Adv, "TaskbarAl", 0, null) } }),
                Win11(new Tweak { Id = "tb_widgets", Text = "위젯 단추 숨기기", Group = 3, RestartExplorer = true, Vals = { V(Adv, "TaskbarDa", 0, null) } }),
                Win11(new Tweak { Id = "tb_seconds", Text = "시계에 초 표시", Group = 3, RestartExplorer = true,
                    Vals = { V(Adv, "ShowSecondsInSystemClock", 1, null) } }, 22631),

                Win11(new Tweak { Id = "ad_start", Text = "시작 메뉴 '추천' 끄기", Group = 5,
                    Vals = { V(Adv, "Start_IrisRecommendations", 0, null), V(Adv, "Start_TrackDocs", 0, null) } }),
                new Tweak { Id = "ad_suggest", Text = "앱 설치 추천 끄기", Group = 5,
                    Vals = { V(Cdm, "SilentInstalledAppsEnabled", 0, 1), V(Cdm, "SystemPaneSuggestionsEnabled", 0, 1),
                             V(Cdm, "SubscribedContent-338388Enabled", 0, 1), V(Cdm, "SubscribedContent-338393Enabled", 0, 1) } },
                new Tweak { Id = "ad_onedrive", Text = "탐색기 OneDrive 광고 끄기", Group = 5, Vals = { V(Adv, "ShowSyncProviderNotifications", 0, null) } },
                new Tweak { Id = "ad_tips", Text = "윈도우 팁·요령 알림 끄기", Group = 5,
                    Vals = { V(Cdm, "SubscribedContent-338389Enabled", 0, 1), V(Cdm, "SoftLandingEnabled", 0, 1) } },
                new Tweak { Id = "ad_lock", Text = "잠금 화면 광고·추천 끄기", Group = 5,
                    Vals = { V(Cdm, "RotatingLockScreenOverlayEnabled", 0, 1), V(Cdm, "SubscribedContent-338387Enabled", 0, 1) } },

                Key("kb_f1", "F1 키 막기", KeyMap.F1, KeyMap.Off),
                Key("kb_caps_off", "Caps Lock 끄기", KeyMap.CapsLock, KeyMap.Off, "caps"),
                Key("kb_caps_han", "Caps Lock을 한/영 키로", KeyMap.CapsLock, KeyMap.HanYeong, "caps"),
                Key("kb_ralt_han", "오른쪽 Alt를 한/영 키로", KeyMap.RightAlt, KeyMap.HanYeong),
                Key("kb_insert_off", "Insert 키 끄기", KeyMap.Insert, KeyMap.Off),
                Dns("dns_google", "DNS를 구글로", DnsSwitch.Google, up),
                Dns("dns_cloudflare", "DNS를 클라우드플레어로", DnsSwitch.Cloudflare, up),
            };
        }
    }
}
