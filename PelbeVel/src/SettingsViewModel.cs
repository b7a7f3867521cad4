/*
 * Holds the settings screen state and turns explicit user confirmations into outgoing events,
 * while updates pushed from the device refresh the UI without sending anything back. The two
 * bitrates are doubles clamped to 1–50, each with a string view that parses invariant-culture text
 * and routes through the numeric setter. Their values leave only when the matching Commit method
 * raises its event, and the record file name and format work the same way. Each ISO channel row
 * raises StateChanged when toggled, and the view model forwards it as OnRequestSetIsoChannel.
 * Storage device selections send a request as soon as they change, except while a suppress flag is
 * raised by a FromRemote method.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PelbeVel
{
    /// <summary>
    /// Events are raised synchronously, so every subscriber has run before the setter or Commit
    /// method that raised the event returns.
    /// </summary>
    public sealed class SettingsViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The starting value is inside the 1–50 range, so BitrateText initially reads "3.00".
        /// </summary>
        private double _bitrate = 3; // default 3 Mbps
        public ObservableCollection<IsoChannel> IsoChannels { get; } =
            new ObservableCollection<IsoChannel>();

        public double Bitrate
        {
            get { return _bitrate; }
            set
            {
                // Changes under 0.001 count as equal, so setting 3.0004 over 3 returns before any
                // notification; the raw value is compared before clamping.
                if (Math.Abs(_bitrate - value) < 0.001)
                    return;

                // clamp 1–50, 保留两位小数（由绑定的格式化负责显示）
                _bitrate = Math.Clamp(value, 1.0, 50.0);
                OnPropertyChanged();
                // BitrateText is computed from Bitrate, so it has to be notified here or a bound
                // text box would keep showing the old string.
                OnPropertyChanged(nameof(BitrateText));   // 同步更新文本视图
            }
        }

        /// <summary>
        /// 给 NumericUpDown 用的 string 视图，统一管理小数精度和输入解析
        /// </summary>
        public string BitrateText
        {
            get
            {
                // 和显示格式保持一致：两位小数、英文小数点
                return Bitrate.ToString("0.00", CultureInfo.InvariantCulture);
            }
            set
            {
                // Blank input is dropped before parsing, so clearing the box leaves Bitrate
                // unchanged and sends no notification.
                if (string.IsNullOrWhiteSpace(value)) return;

                // NumberStyles.Number with the invariant culture reads "1,234.5" as 1234.5 and
                // "12,5" as 125 (commas are group separators; both are later clamped to 50).
                if (!double.TryParse(
                        value,
                        NumberStyles.Number,
                        CultureInfo.InvariantCulture,
                        out double v))
                {
                    // 解析失败就忽略
                    return;
                }

                // 复用刚才的 Bitrate setter 做 clamp + 触发 PropertyChanged
                Bitrate = v;
            }
        }

        /// <summary>
        /// 用户真正点击“设置码率”后触发的 action
        /// </summary>
        public event Action<double>? OnBitrateChangedByUser;

        // 属性改变通知
        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        /// <summary>
        /// Sends the current, already clamped value; editing Bitrate alone raises only
        /// PropertyChanged, never OnBitrateChangedByUser.
        /// </summary>
        public void CommitBitrate()
        {
            OnBitrateChangedByUser?.Invoke(Bitrate);
        }
        /// <summary>
        /// 给其他模块用（例如场景页面）设置当前 ISO 录制通道列表。
        /// 只负责 UI 勾选状态，不直接改底层。
        /// </summary>
        public void SetIsoChannelList(IEnumerable<int> channelIds)
        {
            // The list is rebuilt from scratch, so every call creates fresh rows with IsEnabled
            // false and earlier check states are lost.
            IsoChannels.Clear();

            foreach (var id in channelIds)
            {
                // The label comes from MultiSourceViewModel.GetSourceDisplayName for each id; a
                // repeated id in channelIds produces a repeated row.
                var item = new IsoChannel
                {
                    ChannelId = id,
                    Label = MultiSourceViewModel.GetSourceDisplayName(id),
                    IsEnabled = false // 初始一律关闭，避免误录
                };

                // 把每个通道的变化转发出去
                item.StateChanged += IsoChannel_StateChanged;

                IsoChannels.Add(item);
            }
        }

        /// <summary>
        /// 方便外面拿当前列表（如果需要）
        /// </summary>
        public IEnumerable<int> GetIsoChannelIds()
            => IsoChannels.Select(c => c.ChannelId);

        /// <summary>
        /// 每个通道开关变化时触发（channelId, isEnabled）
        /// </summary>
        public event Action<int, bool>? OnRequestSetIsoChannel;

        /// <summary>
        /// This only forwards the pair; nothing in this class applies the check state, so the
        /// subscriber of OnRequestSetIsoChannel decides what happens.
        /// </summary>
        private void IsoChannel_StateChanged(int channelId, bool enabled)
        {
            OnRequestSetIsoChannel?.Invoke(channelId, enabled);
        }

        /// <summary>
        /// 单个 ISO 录制通道的可绑定 UI 模型（给 ItemsControl 用）
        /// </summary>
        public sealed class IsoChannel : INotifyPropertyChanged
        {
            private bool _isEnabled;

            /// <summary>
            /// 底层通道 ID（0 = 综合画面，1..N = Source 画面）
            /// </summary>
            public int ChannelId { get; init; }

            /// <summary>
            /// 显示用的名字，例如 "综合画面", "Source 1", "Source 2"…
            /// </summary>
            public string Label { get; init; } = string.Empty;

            /// <summary>
            /// 是否开启 ISO 录制
            /// </summary>
            public bool IsEnabled
            {
                get => _isEnabled;
                set
                {
                    // Setting the same value returns early, so neither event fires; the
                    // initializer setting false on a new row is therefore silent.
                    if (_isEnabled == value) return;
                    _isEnabled = value;
                    OnPropertyChanged();
                    // PropertyChanged goes out before StateChanged, so the binding already holds
                    // the new value when the view model forwards the request.
                    OnStateChanged();
                }
            }

            /// <summary>
            /// 当勾选状态发生变化时，通知外部（ViewModel）
            /// </summary>
            public event Action<int, bool>? StateChanged;

            private void OnStateChanged()
            {
                // Reads _isEnabled after the assignment, so the event carries the new state.
                StateChanged?.Invoke(ChannelId, _isEnabled);
            }

            public event PropertyChangedEventHandler? PropertyChanged;
            private void OnPropertyChanged([CallerMemberName] string? name = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        // --- 录制文件名 ---
        private string _recordFileName = "FENVONEX";

        public string RecordFileName
        {
            get => _recordFileName;
            set
            {
                // Any string is stored, including empty or null; no validation runs before
                // CommitRecordFileName sends it upward.
                if (_recordFileName == value)
                    return;

                _recordFileName = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// 用户明确点击“设置”后触发，把文件名发给上层
        /// </summary>
        public event Action<string>? OnRequestSetRecordFileName;

        public void CommitRecordFileName()
        {
            OnRequestSetRecordFileName?.Invoke(RecordFileName);
        }

        // --- 录制格式 ---

        private int _recordFormatIndex;

        /// <summary>
        /// 0 = H.264, 1 = H.265
        /// </summary>
        public int RecordFormatIndex
        {
            get => _recordFormatIndex;
            set
            {
                if (_recordFormatIndex == value)
                    return;

                _recordFormatIndex = value;
                OnPropertyChanged();
            }
        }

        public event Action<string>? OnRequestSetRecordFormat;

        public void CommitRecordFormat()
        {
            // Any index other than 0 or 1, for example -1 from an unselected list or 2, falls back
            // to "H.264", so the event always carries one of the two names.
            string format = RecordFormatIndex switch
            {
                0 => "H.264",
                1 => "H.265",
                _ => "H.264"
            };

            OnRequestSetRecordFormat?.Invoke(format);
        }
        /// <summary>
        /// The general recording list and the ISO recording list are filled and checked
        /// independently, each with its own selection and suppress flag.
        /// </summary>
        public ObservableCollection<string> AvailableStorageDevices { get; } = new();
        public ObservableCollection<string> AvailableISOStorageDevices { get; } = new();

        private string _otherStorageDevice;
        /// <summary>
        /// Both flags are raised only inside the FromRemote methods and cleared in finally blocks,
        /// so an exception from enumeration or a subscriber cannot leave requests muted.
        /// </summary>
        private bool _suppressOtherStorageDeviceEvent;
        private bool _suppressISORecordStorageDeviceEvent;
        public string OtherStorageDevice
        {
            get => _otherStorageDevice;
            set
            {
                if (_otherStorageDevice == value)
                    return;
                // The field and PropertyChanged are updated before the suppress check, so remote
                // updates still refresh the UI; only the outgoing request is skipped.
                _otherStorageDevice = value;
                OnPropertyChanged();

                if (_suppressOtherStorageDeviceEvent)
                    return;

                // A null or empty selection never produces a request.
                if (!string.IsNullOrEmpty(value))
                {
                    OnRequestSetOtherStorageDevice?.Invoke(value);
                }
            }
        }

        public event Action<string> OnRequestSetOtherStorageDevice;

        /// <summary>
        /// 外部明确要求设置时调用
        /// </summary>
        public void RequestSetOtherStorageDevice(string value)
        {
            // Unlike the setter, this ignores the suppress flag and leaves OtherStorageDevice
            // unchanged; it only raises the request for non-empty values.
            if (!string.IsNullOrEmpty(value))
                OnRequestSetOtherStorageDevice?.Invoke(value);
        }

        /// <summary>
        /// 供后台数据：设置可选存储设备列表（不触发 OnRequestSetOtherStorageDevice）
        /// </summary>
        public void SetAvailableStorageDevicesFromRemote(IEnumerable<string> devices)
        {
            // The selection is captured before the list is cleared so it can be checked against
            // the new contents.
            var current = _otherStorageDevice;

            _suppressOtherStorageDeviceEvent = true;
            try
            {
                AvailableStorageDevices.Clear();
                foreach (var dev in devices)
                {
                    // Null or empty names are skipped, so ["USB1", "", "SD"] yields two entries.
                    if (!string.IsNullOrEmpty(dev))
                        AvailableStorageDevices.Add(dev);
                }

                // 如果当前选中的设备不在列表里，则清空掉，但仍然只是 UI 状态
                if (!string.IsNullOrEmpty(current) && !AvailableStorageDevices.Contains(current))
                {
                    // Writing the field directly bypasses the setter, so no request is sent. For
                    // example, selection "USB1" with a new list ["SD"] becomes null and only the
                    // UI is notified.
                    _otherStorageDevice = null;
                    OnPropertyChanged(nameof(OtherStorageDevice));
                }
            }
            finally
            {
                _suppressOtherStorageDeviceEvent = false;
            }

            // Raised after the flag is cleared and on every call, even when the list contents did
            // not change.
            AvailableStorageDevicesChanged?.Invoke();
        }

        /// <summary>
        /// 仅更新 UI 中当前选中的录制存储设备，不触发 OnRequestSetOtherStorageDevice
        /// </summary>
        public void SetOtherStorageDeviceFromRemote(string value)
        {
            _suppressOtherStorageDeviceEvent = true;
            try
            {
                // The setter still skips equal values, and a null value clears the selection
                // without a request.
                OtherStorageDevice = value;
            }
            finally
            {
                _suppressOtherStorageDeviceEvent = false;
            }
        }

        public event Action AvailableStorageDevicesChanged;


        private string _isoRecordStorageDevice;

        public string ISORecordStorageDevice
        {
            get => _isoRecordStorageDevice;
            set
            {
                if (_isoRecordStorageDevice == value)
                    return;

                _isoRecordStorageDevice = value;
                OnPropertyChanged();

                if (_suppressISORecordStorageDeviceEvent)
                    return;

                if (!string.IsNullOrEmpty(value))
                    OnRequestSetISORecordStorageDevice?.Invoke(value);
            }
        }

        public event Action<string> OnRequestSetISORecordStorageDevice;


        /// <summary>
        /// 不触发 OnRequestSetISORecordStorageDevice，用于后台数据更新
        /// </summary>
        public void SetAvailableISOStorageDevicesFromRemote(IEnumerable<string> devices)
        {
            // Follows the same steps as SetAvailableStorageDevicesFromRemote, except that no
            // list-changed event is raised afterwards.
            var current = _isoRecordStorageDevice;

            _suppressISORecordStorageDeviceEvent = true;
            try
            {
                AvailableISOStorageDevices.Clear();
                foreach (var dev in devices)
                {
                    if (!string.IsNullOrEmpty(dev))
                        AvailableISOStorageDevices.Add(dev);
                }

                // 如果当前选中的设备不在列表里，则清空掉，但仍然只是 UI 状态
                if (!string.IsNullOrEmpty(current) && !AvailableISOStorageDevices.Contains(current))
                {
                    _isoRecordStorageDevice = null;
                    OnPropertyChanged(nameof(ISORecordStorageDevice));
                }
            }
            finally
            {
                _suppressISORecordStorageDeviceEvent = false;
            }
        }

        /// <summary>
        /// 仅更新 UI 中当前选中的 ISO 录制存储设备，不触发 OnRequestSetISORecordStorageDevice
        /// </summary>
        public void SetISORecordStorageDeviceFromRemote(string value)
        {
            _suppressISORecordStorageDeviceEvent = true;
            try
            {
                // The value reaches the field and PropertyChanged, but
                // OnRequestSetISORecordStorageDevice stays silent while the flag is set.
                ISORecordStorageDevice = value;
            }
            finally
            {
                _suppressISORecordStorageDeviceEvent = false;
            }
        }

        // --- Stream Bitrate（PUB 流码率） ---
        private double _streamBitrate;

        public double StreamBitrate
        {
            get => _streamBitrate;
            set
            {
                if (Math.Abs(_streamBitrate - value) < 0.001)
                    return;

                // Uses the same 1–50 clamp as Bitrate, but _streamBitrate starts at 0, so
                // StreamBitrateText reads "0.00" until a value is assigned.
                _streamBitrate = Math.Clamp(value, 1.0, 50.0);
                OnPropertyChanged();
                OnPropertyChanged(nameof(StreamBitrateText));
            }
        }

        /// <summary>
        /// NumericUpDown 用的 string 视图（两位小数）
        /// </summary>
        public string StreamBitrateText
        {
            get
            {
                return StreamBitrate.ToString("0.00", CultureInfo.InvariantCulture);
            }
            set
            {
                // There is no blank check here; double.TryParse returns false for null or
                // whitespace, so such input returns unchanged just like unparsable text.
                if (!double.TryParse(
                        value,
                        NumberStyles.Number,
                        CultureInfo.InvariantCulture,
                        out double v))
                {
                    return;
                }

                StreamBitrate = v;
            }
        }

        /// <summary>
        /// 用户真正点击“设置码率”后触发
        /// </summary>
        public event Action<double>? OnStreamBitrateChangedByUser;

        public void CommitStreamBitrate()
        {
            // Follows the same commit pattern as CommitBitrate but uses its own event, so the
            // stream bitrate and the recording bitrate reach different subscribers.
            OnStreamBitrateChangedByUser?.Invoke(StreamBitrate);
        }
    }
}
