/*
 * Plain data classes that System.Text.Json reads and writes for three files: the device preset,
 * the shared animation preset library and the application settings. AppSettings is a root that
 * holds one object per settings area. Every area and list starts already built with its defaults,
 * so a file that leaves out an area or a property still loads with those values in place.
 * MultiSourceSettings repeats the switching fields of MultiSourcePreset with the same names and
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeVel
{
    // ============================================================
    // 设备配置方案（MultiSourcePreset 的 JSON 根对象）。
    // 文件名就是方案名，扩展名 .json，放在 DevicePresets\ 目录。
    // ============================================================
    public class MultiSourcePreset
    {
        /// <summary>版本号（现在是 4，以后结构变了可以据此迁移）</summary>
        public int Version { get; set; } = 4;

        /// <summary>视频切换模式：cut（硬切）或 mix（透切）。默认 cut。</summary>
        public string VideoMode { get; set; } = "cut";

        /// <summary>透切闪白时长（毫秒）。默认 220。</summary>
        public int MixFlashDurationMs { get; set; } = 220;

        /// <summary>透切淡入淡出时长（毫秒）。默认 120。</summary>
        public int MixFadeDurationMs { get; set; } = 120;

        /// <summary>是否自动蓄水池校正音频。默认关闭。</summary>
        public bool AutoSyncAudio { get; set; } = false;

        /// <summary>音频延迟（毫秒）。负=音频超前蓄水池，正=音频延后。</summary>
        public int AudioDelayMs { get; set; } = 0;

        /// <summary>是否把时间码叠加到节目画面。</summary>
        public bool TimecodeOverlayEnabled { get; set; } = false;

        /// <summary>时间码叠加预设（count-up / countdown）。</summary>
        public string TimecodeOverlayPreset { get; set; } = "count-up";

        /// <summary>时间码叠加大小：正常 / 超大。</summary>
        public string TimecodeOverlaySize { get; set; } = "大";

        /// <summary>六块切换板的完整状态列表</summary>
        public List<PresetSlot> Slots { get; set; } = new();
    }

    // ============================================================
    // 动画 Preset 库（AnimationPresetList 的 JSON 根对象）。
    // 跨设备共享，不属于 MultiSourcePreset。
    // ============================================================
    public class AnimationPresetList
    {
        /// <summary>版本号（现在是 1）</summary>
        public string Version { get; set; } = "1.0";

        /// <summary>动画 Preset 数组，每个元素对应一个 GSMessage 的 JSON</summary>
        public AnimationPresetEntry[] Presets { get; set; } = Array.Empty<AnimationPresetEntry>();
    }

    // ============================================================
    // 系统配置（AppSettings 的 JSON 根对象）。
    // 文件名就是 settings.json，放在导出数据目录。
    // ============================================================
    public class AppSettings
    {
        /// <summary>
        /// Held as text, unlike the whole-number Version of MultiSourcePreset, so a version check
        /// has to handle the two files differently.
        /// </summary>
        public string Version { get; set; } = "2.6";

        /// <summary>
        /// Each section starts as a new object. After loading a file that lacks the section, the
        /// property is still non-null and holds that class's defaults.
        /// </summary>
        public GeneralSettings General { get; set; } = new();
        public VideoDownloadSettings VideoDownload { get; set; } = new();
        public MultiSourceSettings MultiSource { get; set; } = new();
        public AudioMixerSettings AudioMixer { get; set; } = new();
        public PlayerSettings Player { get; set; } = new();
        /// <summary>
        /// Starts as an empty list rather than null, so a file with no mapping array loads as zero
        /// mappings.
        /// </summary>
        public List<FaderMappingEntry> FaderMappings { get; set; } = new();
        public ButtonOrderSettings Buttons { get; set; } = new();
        public RemoteSettings Remote { get; set; } = new();
        public RecordScheduleSettings RecordSchedule { get; set; } = new();
        public ReplaySettings Replay { get; set; } = new();
    }

    // ----------------------------------------------------------
    // 常规设置（Tab 1 常规设置中用户可编辑的项目）
    // ----------------------------------------------------------
    public class GeneralSettings
    {
        public bool RealtimeCueEnabled { get; set; } = false;
        public bool PtzPresetCacheEnabled { get; set; } = false;
        public int PtzPositionIntervalMs { get; set; } = 0;
        public bool PtzMoveTestEnabled { get; set; } = false;
        /// <summary>
        /// Mode values are stored as the literal text shown. Case-insensitive reading covers
        /// property names only, so a value must match this wording exactly to mean the same mode.
        /// </summary>
        public string PreviewEncodeMode { get; set; } = "最流畅";
        public string PreviewInterpolationMode { get; set; } = "平滑";
        public bool PreviewReceiveSmoothingEnabled { get; set; } = false;
        public int PreviewReceiveSmoothingIntensity { get; set; } = 1;
        public bool ScreenTtsEnabled { get; set; } = false;
        public string ScreenTtsVoice { get; set; } = "";
        public bool ScreenTtsReadPreview { get; set; } = false;
        public bool ScreenTtsReadPgm { get; set; } = false;
        public bool ScreenTtsGpiTipsEnabled { get; set; } = false;
        /// <summary>
        /// Rate and pitch are doubles that default to 1.0. A file that holds a whole number such as
        /// 1 still reads into them.
        /// </summary>
        public double ScreenTtsRate { get; set; } = 1.0;
        public double ScreenTtsPitch { get; set; } = 1.0;
        public int TinyAlarmAudioLeadMs { get; set; } = 3;
    }

    // ----------------------------------------------------------
    // 视频回放设置（Tab 视频回放按钮 + 前置按钮 状态）
    // ----------------------------------------------------------
    public class VideoDownloadSettings
    {
        public bool ToBusEnabled { get; set; } = false;
        public string ShareFolder { get; set; } = "";
        /// <summary>
        /// Like the preview modes, this choice is stored as literal text. A file has to carry the
        /// same wording for the default mode to be kept.
        /// </summary>
        public string OverwriteMode { get; set; } = "覆盖";
        public bool WorkAudioKeepMono { get; set; } = false;
    }

    // ----------------------------------------------------------
    // 切换按钮设置
    // ----------------------------------------------------------
    public class MultiSourceSettings
    {
        /// <summary>
        /// These fields use the same names and defaults as MultiSourcePreset: cut, 220 ms flash,
        /// 120 ms fade, and the count-up overlay in the large size. A default changed here must
        /// also change there, or a fresh preset and fresh settings will start out different.
        /// </summary>
        public string VideoMode { get; set; } = "cut";
        public int MixFlashDurationMs { get; set; } = 220;
        public int MixFadeDurationMs { get; set; } = 120;
        public bool AutoSyncAudio { get; set; } = false;
        public int AudioDelayMs { get; set; } = 0;
        public bool TimecodeOverlayEnabled { get; set; } = false;
        public string TimecodeOverlayPreset { get; set; } = "count-up";
        public string TimecodeOverlaySize { get; set; } = "大";
        /// <summary>
        /// These two fields have no counterpart in MultiSourcePreset. They are kept only in the
        /// settings file and are not written into a device preset.
        /// </summary>
        public bool TimecodeBlankStateEnabled { get; set; } = false;
        /// <summary>
        /// Counted in seconds, unlike the millisecond timings above. The default is 30.
        /// </summary>
        public int TimecodeBlankStateTimeoutSec { get; set; } = 30;
    }

    // ----------------------------------------------------------
    // 音频调音台设置
    // ----------------------------------------------------------
    public class AudioMixerSettings
    {
        /// <summary>渐变淡入时长（秒）。默认 0.5。</summary>
        public double PgmFadeSeconds { get; set; } = 0.5;
    }
}
