namespace WinTweak {
    /// <summary>바꿀 항목 하나. 설정 항목(Tweak)인지 시작 프로그램(StartupItem)인지 구분합니다.</summary>
    class Change {
        public Tweak Tweak;
        public StartupItem Item;
        public bool On;               // ON으로 바꾸기 여부
        /// <summary>
        /// The prefixes keep a tweak and a startup item with the same Id from colliding. When Tweak
        /// is null, Item must be set.
        /// </summary>
        public string Key { get { return Tweak == null ? "s:" + Item.Id : "t:" + Tweak.Id; } }
        public string Text {
            get { return Tweak == null ? Item.Name + (On ? " 켜기" : " 끄기")
                                       : Tweak.Text + (On ? "" : " → 원래대로"); }
        }
        /// <summary>이것이 탐색기를 다시 켜는 항목인가(시작 프로그램은 탐색기를 건드리지 않음).</summary>
        public bool Restart { get { return Tweak != null && Tweak.RestartExplorer; } }
        /// <summary>이것이 PC를 다시 시작해야 하는 항목인가.</summary>
        public bool Reboot { get { return Tweak != null && Tweak.NeedsReboot; } }
        /// <summary>
        /// Startup items use their own flag. If neither Tweak nor Item is set, this is false.
        /// </summary>
        public bool NeedsAdmin { get { return Item == null ? Tweak != null && Tweak.NeedsAdmin : Item.NeedsAdmin; } }
    }

    /// <summary>적용 결과. 한 항목 = 설정 하나 또는 시작 프로그램 하나.</summary>
    class ChangeResult {
        public Change Change;
        public bool Ok;
        public bool NeedsAdmin;
        public string Error;
    }
}
