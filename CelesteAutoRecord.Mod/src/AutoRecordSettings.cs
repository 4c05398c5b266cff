/*
 * Mod settings made of key combinations and on/off options. Each SettingName gives the label key
 * shown for that option, and SettingIgnore keeps Mode and its boolean view out of the menu.
 */
using Celeste.Mod;
using Microsoft.Xna.Framework.Input;

namespace CelesteAutoRecord.Mod {
    public sealed class AutoRecordSettings : EverestModuleSettings {
        /// <summary>
        /// The default is keyboard only: Ctrl+O with no gamepad buttons. The finish and manual
        /// checkpoint bindings below follow the same pattern.
        /// </summary>
        [SettingName("AUTORECORD_TOGGLE_KEY")]
        [DefaultButtonBinding(new Buttons[0], new[] { Keys.LeftControl, Keys.O })]
        public ButtonBinding RecordingCombination { get; set; }

        [SettingName("AUTORECORD_FINISH_KEY")]
        [DefaultButtonBinding(new Buttons[0], new[] { Keys.LeftControl, Keys.F })]
        public ButtonBinding FinishCombination { get; set; }

        [SettingName("AUTORECORD_MANUAL_KEY")]
        [DefaultButtonBinding(new Buttons[0], new[] { Keys.LeftControl, Keys.P })]
        public ButtonBinding ManualCheckpointCombination { get; set; }

        /// <summary>
        /// Unlike the other three bindings, this one declares no DefaultButtonBinding.
        /// </summary>
        [SettingName("AUTORECORD_CLEANUP_KEY")]
        public ButtonBinding CleanupCombination { get; set; }

        [SettingName("AUTORECORD_SKIP_SAVED_STATE")]
        public bool SkipSavedStateRecording { get; set; } = false;

        [SettingName("AUTORECORD_RECORD_EXCLUDED")]
        public bool RecordMenusAndLobbies { get; set; } = false;

        [SettingName("AUTORECORD_QUICK_RETURNS")]
        public bool IgnoreQuickRoomReturns { get; set; } = true;

        [SettingName("AUTORECORD_MINIMAL_DISPLAY")]
        public bool MinimalDisplay { get; set; } = false;

        [SettingName("AUTORECORD_HIDE_WHILE_RECORDING")]
        public bool HideAllWhileRecording { get; set; } = false;

        [SettingIgnore]
        public RecordingMode Mode { get; set; } = RecordingMode.ModeB;

        /// <summary>
        /// Boolean view of Mode that reads true only for ModeA. Writing true selects ModeA and
        /// false selects ModeB, so any other mode reads as false and is replaced by any write.
        /// </summary>
        [SettingIgnore]
        public bool UseRespawnPositionJoin {
            get => Mode == RecordingMode.ModeA;
            set => Mode = value ? RecordingMode.ModeA : RecordingMode.ModeB;
        }

        [SettingName("AUTORECORD_SHOW_STATUS")]
        public bool ShowStatus { get; set; } = true;

        [SettingName("AUTORECORD_NOTICES")]
        public bool ShowNotices { get; set; } = false;
    }
}
