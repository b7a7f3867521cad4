/*
 * Plain property classes that System.Text.Json maps to and from the settings file, with
 * AppSettings as the root holding one object per section. They carry no logic. When a key is
 * missing from the JSON, a property keeps its initializer value, so section properties without one
 * stay null and readers cannot assume a section is present.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace PelbeVel
{
    /// <summary>
    /// 程式設定模型，對應 settings.json 的結構。
    /// </summary>
    public class AppSettings
    {
        public string Version { get; set; } = "1.0";

        /// <summary>
        /// Section properties have no initializer, so each is null on a new AppSettings() or when
        /// the file omits that section.
        /// </summary>
        public GeneralSettings General { get; set; }
        public VideoDownloadSettings VideoDownload { get; set; }
        public MultiSourceSettings MultiSource { get; set; }
        public AudioMixerSettings AudioMixer { get; set; }
        public PlayerSettings Player { get; set; }
        /// <summary>
        /// One entry per device; nothing here prevents two entries from sharing a DeviceId.
        /// </summary>
        public List<FaderMappingEntry> FaderMappings { get; set; }
        public ButtonOrderSettings Buttons { get; set; }
        public RemoteSettings Remote { get; set; }
        public RecordScheduleSettings RecordSchedule { get; set; }
        public ReplaySettings Replay { get; set; }
    }

    /// <summary>
    /// Launcher 畫面下方 APC 按鈕的自訂排列順序。
    /// DeviceId 為裝置指紋，DeviceType 為裝置類型；Order 依畫面上的視覺順序存各顆按鈕的 Note 值。
    /// </summary>
    public class ButtonOrderSettings
    {
        public string  DeviceId   { get; set; }
        /// <summary>
        /// -1 is the default and stays in place until a device type is stored.
        /// </summary>
        public int     DeviceType { get; set; } = -1;
        /// <summary>
        /// Null when unset; holds Note values in on-screen order, so a value's index in the list is
        /// its button's slot.
        /// </summary>
        public List<int> Order    { get; set; }
    }

    /// <summary>
    /// 每台 APC 的專屬 Fader 配對表：(MIDI 控制編號) → (APC 內部頻道編號)。
    /// DeviceId 為裝置指紋。
    /// </summary>
    public class FaderMappingEntry
    {
        /// <summary>
        /// Starts empty rather than null; System.Text.Json writes the int keys as JSON
        /// property-name strings and parses them back to int.
        /// </summary>
        public Dictionary<int, int> Faders { get; set; } = new Dictionary<int, int>();
        /// <summary>裝置指紋（多台 APC 的支援）。</summary>
        public string DeviceId { get; set; } = "";
    }

    /// <summary>通用設定：IP、視窗行為等。</summary>
    public class GeneralSettings
    {
        public string IpAddress { get; set; }
        public bool OnTop { get; set; }

        /// <summary>PGM 模式下是否啟用自動轉場。</summary>
        public bool PgmWithTransitions { get; set; }

        /// <summary>Audio Mixer 是否顯示每路音量大小。</summary>
        public bool AudioMeterEnabled { get; set; }

        /// <summary>是否使用本程式內建的 APC 控制器。</summary>
        public bool BuiltInApcControl { get; set; }

        /// <summary>MIDI 對照是否自動監聽 APC 輸入。</summary>
        public bool MidiMappingAutoListen { get; set; }

        /// <summary>最近一次錄影詳錄開關；null=尚未設定過。</summary>
        public bool? RecordLogEnabled { get; set; }

        /// <summary>最近一次錄影章節標記開關；null=尚未設定過。</summary>
        public bool? RecordLogMarkers { get; set; }

        /// <summary>產品授權啟用提示是否已顯示過。</summary>
        public bool ActivationPromptShown { get; set; }

        /// <summary>下方小列版面；null=沿用預設。</summary>
        public string BottomBarStyle { get; set; }

        /// <summary>下方小列設定區項目的自訂順序；null=預設排序。</summary>
        public List<string> BottomBarSettingsItems { get; set; }

        /// <summary>下方小列隱藏項目的自訂順序；null=預設排序。</summary>
        public List<string> BottomBarHiddenItems { get; set; }

        /// <summary>Addresses Auto Search probes; null = 127.0.0.1.</summary>
        public List<string> DiscoveryAddresses { get; set; }

        /// <summary>Address of a text file holding the latest version number; null = no update check.</summary>
        public string UpdateCheckUrl { get; set; }
    }

    /// <summary>影片下載設定。</summary>
    public class VideoDownloadSettings
    {
        public string DownloadDir { get; set; }
    }

    /// <summary>多源影像工具設定。</summary>
    public class MultiSourceSettings
    {
        public string PresetBrowserPath { get; set; }
        public string AnimationListPath { get; set; }
        /// <summary>
        /// Defaults to 600 when the key is missing; no unit or range is enforced here.
        /// </summary>
        public int    AnimationDuration { get; set; } = 600;
        public bool   AnimationApplySources { get; set; }
    }

    /// <summary>音頻混音器持久設定。</summary>
    public class AudioMixerSettings
    {
        /// <summary>
        /// Defaults to 1.0 when the key is missing; zero or negative values are not rejected here.
        /// </summary>
        public double PgmFadeSeconds { get; set; } = 1.0;
    }
}
