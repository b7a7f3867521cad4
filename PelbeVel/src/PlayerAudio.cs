/*
 * Models editable audio effect settings and keeps local edits apart from updates that come from
 * the device. AudioParam holds one number, kept in range on a decimal grid or snapped to a choice
 * list, and AudioToggle holds one on/off switch. Both raise PropertyChanged for bindings, but
 * raise UserChanged only for local edits, because SetFromRemote suppresses it. AudioEffectBlock
 * groups a block's parameters and optional switch, and matches device value lists by source id and
 * optional level. AudioMeterPoller asks the connected client for meter readings on a timer, one
 * request at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PelbeVel
{
    public sealed class AudioParam : INotifyPropertyChanged
    {
        private double _value;
        private double _minimum;
        private double _maximum;
        private bool _suppressUserEvent;
        private readonly string? _minTextOverride;
        private readonly string? _maxTextOverride;
        private readonly double? _defaultValue;
        private double? _lastRemoteValue;

        public AudioParam(string label, string unit, double minimum, double maximum, int decimals = 0,
            double step = 1, string? minText = null, string? maxText = null)
        {
            Label = label;
            Unit = unit;
            _minimum = minimum;
            _maximum = maximum;
            Decimals = decimals;
            Step = step;
            _minTextOverride = minText;
            _maxTextOverride = maxText;
            _value = minimum;
        }

        public string Label { get; }
        public string Unit { get; }
        public int Decimals { get; }
        public double Step { get; }
        public bool ShowHueScale { get; init; }
        public IReadOnlyList<double>? Choices { get; init; }

        public double? DefaultValue
        {
            get => _defaultValue;
            init
            {
                _defaultValue = value;
                // Init setters run after the constructor, so this replaces the starting minimum,
                // and the value is neither clamped nor snapped.
                if (value.HasValue) _value = value.Value;
            }
        }

        public bool HasDefault => _defaultValue.HasValue;

        public void ResetToDefault()
        {
            if (_defaultValue is double v) Apply(v);
        }

        public bool IsInteger => Decimals == 0;
        public double Minimum => _minimum;
        public double Maximum => _maximum;
        public decimal NumericMinimum => (decimal)_minimum;
        public decimal NumericMaximum => (decimal)_maximum;
        public decimal NumericIncrement => (decimal)Step;
        public string FormatString => "F" + Decimals.ToString(CultureInfo.InvariantCulture);

        public string MinText => _minTextOverride
            ?? _minimum.ToString(MinMaxFormat, CultureInfo.CurrentCulture);
        public string MaxText => _maxTextOverride
            ?? _maximum.ToString(MinMaxFormat, CultureInfo.CurrentCulture);
        private string MinMaxFormat => Decimals == 0 ? "0" : "0.0";
        public event Action? UserChanged;
        public event PropertyChangedEventHandler? PropertyChanged;

        public double Value
        {
            get => _value;
            set => Apply(value);
        }

        public decimal? NumericValue
        {
            get => (decimal)_value;
            set
            {
                // A cleared numeric box (null) changes nothing but re-raises NumericValue, through
                // the caller name, so the box shows the current value again.
                if (value.HasValue) Apply((double)value.Value);
                else OnPropertyChanged();
            }
        }

        public int ChoiceIndex
        {
            get => Choices == null ? -1 : IndexOfChoice(_value);
            set
            {
                // Out-of-range indices are ignored, including the -1 that an unmatched value
                // reports.
                if (Choices != null && value >= 0 && value < Choices.Count)
                    Apply(Choices[value]);
            }
        }

        // direction is -1 or +1; ctrl = x5, shift = x10.
        public void StepBy(int direction, bool ctrl, bool shift)
        {
            // Shift wins over ctrl. With Step 0.5, shift gives a 5.0 move, which Apply then clamps
            // to the range.
            double mult = shift ? 10.0 : (ctrl ? 5.0 : 1.0);
            Apply(_value + direction * Step * mult);
        }

        public void SetFromRemote(double value)
        {
            // The raw remote value is kept before clamping, so SetRange can reapply it once the
            // real range is known.
            _lastRemoteValue = value;
            _suppressUserEvent = true;
            try { Apply(value); } finally { _suppressUserEvent = false; }
        }

        public void SetRange(double minimum, double maximum)
        {
            if (maximum < minimum) return;
            _minimum = minimum;
            _maximum = maximum;
            _suppressUserEvent = true;
            try
            {
                OnPropertyChanged(nameof(Minimum));
                OnPropertyChanged(nameof(Maximum));
                OnPropertyChanged(nameof(NumericMinimum));
                OnPropertyChanged(nameof(NumericMaximum));
                OnPropertyChanged(nameof(MinText));
                OnPropertyChanged(nameof(MaxText));
                // Reapplying the last remote value lets a value clipped by the old range recover.
                // With range 0 to 10, a remote 15 is held as 10; widening the range to 0 to 20
                // restores 15 without raising UserChanged.
                Apply(_lastRemoteValue ?? _value);
            }
            finally { _suppressUserEvent = false; }
        }

        public string ToProtocolValue()
        {
            // Fractional values are rounded to Decimals and written in invariant culture with
            // trailing zeros dropped, so 2.50 is sent as 2.5.
            if (!IsInteger)
                return Math.Round(_value, Decimals).ToString("0.########", CultureInfo.InvariantCulture);
            return ((int)Math.Round(_value)).ToString(CultureInfo.InvariantCulture);
        }

        private void Apply(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return;

            // With a choice list, the nearest choice wins, the range is not applied, and a tie
            // keeps the earlier entry. Otherwise the value is clamped and then rounded: with range
            // 0 to 10 and one decimal, 10.37 gives 10 and 3.46 gives 3.5.
            double next = Choices is { Count: > 0 }
                ? Choices.OrderBy(c => Math.Abs(c - value)).First()
                : Math.Round(Math.Clamp(value, _minimum, _maximum), Decimals);

            if (next.Equals(_value))
            {
                // An unchanged result still re-raises NumericValue, so an edit box holding a
                // rejected entry redraws with the kept value.
                OnPropertyChanged(nameof(NumericValue));
                return;
            }

            _value = next;
            OnPropertyChanged(nameof(Value));
            OnPropertyChanged(nameof(NumericValue));
            OnPropertyChanged(nameof(ChoiceIndex));
            if (!_suppressUserEvent)
            {
                _lastRemoteValue = null;
                UserChanged?.Invoke();
            }
        }

        private int IndexOfChoice(double value)
        {
            for (int i = 0; i < Choices!.Count; i++)
                if (Math.Abs(Choices[i] - value) < 0.0001) return i;
            return -1;
        }

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    public sealed class AudioToggle : INotifyPropertyChanged
    {
        private bool _isOn;
        private bool _suppressUserEvent;

        public event Action? UserChanged;
        public event PropertyChangedEventHandler? PropertyChanged;

        public bool IsOn
        {
            get => _isOn;
            set
            {
                if (_isOn == value) return;
                _isOn = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOn)));
                // Assigning the current state raises nothing. A changed state notifies bindings
                // first, then raises UserChanged unless a remote update is in progress.
                if (!_suppressUserEvent) UserChanged?.Invoke();
            }
        }

        public void SetFromRemote(bool on)
        {
            _suppressUserEvent = true;
            try { IsOn = on; }
            finally { _suppressUserEvent = false; }
        }
    }

    public sealed class AudioEffectBlock
    {
        public AudioEffectBlock(string interfaceId, string? enableInterfaceId, int? level, params AudioParam[] parameters)
        {
            InterfaceId = interfaceId;
            EnableInterfaceId = enableInterfaceId;
            Level = level;
            Parameters = parameters;
            Enable = enableInterfaceId != null ? new AudioToggle() : null;
        }

        public string InterfaceId { get; }
        public string? EnableInterfaceId { get; }
        public int? Level { get; }
        public AudioToggle? Enable { get; }
        public IReadOnlyList<AudioParam> Parameters { get; }

        public bool IsToggleOnly => Parameters.Count == 0;

        /// <summary>
        /// Builds this block's key prefix. For example, source 3 with level 2 gives "3,2", and
        /// source 3 with no level gives "3".
        /// </summary>
        public string KeyPrefix(int sourceId) =>
            Level is int lv
                ? $"{sourceId},{lv.ToString(CultureInfo.InvariantCulture)}"
                : sourceId.ToString(CultureInfo.InvariantCulture);

        public bool Matches(IReadOnlyList<double?> values, int sourceId)
        {
            // The first value is the source id, rounded before comparing. An empty list or a null
            // first value never matches.
            if (values.Count == 0 || values[0] is not double v0 || (int)Math.Round(v0) != sourceId)
                return false;

            if (Level is not int level)
                return true;

            // A levelled block also needs the second value to round to its level.
            return values.Count > 1
                && values[1] is double v1
                && (int)Math.Round(v1) == level;
        }

        /// <summary>
        /// Parameter values start after the id entries: at index 1 without a level, and at index 2
        /// with one.
        /// </summary>
        public int FirstValueIndex => Level is null ? 1 : 2;
    }

    public sealed class AudioMeterPoller : IDisposable
    {
        private readonly GoStreamClient _client;
        private readonly TimeSpan _interval;
        private Timer? _timer;
        /// <summary>
        /// Set to 1 while a request is being sent, so a tick that fires during a slow send is
        /// skipped instead of stacking requests.
        /// </summary>
        private int _requestInFlight;

        public AudioMeterPoller(GoStreamClient client, TimeSpan interval)
        {
            _client = client;
            _interval = interval;
        }

        public void Start()
        {
            if (_timer != null) return;

            // The first request goes out at once, then one per interval on a thread-pool thread.
            // Calling Start again while running does nothing.
            _timer = new Timer(async _ => await RequestAsync(), null, TimeSpan.Zero, _interval);
        }

        public void Stop()
        {
            // Disposing drops the timer, so a later Start creates a fresh one.
            _timer?.Dispose();
            _timer = null;
        }

        private async Task RequestAsync()
        {
            if (!_client.IsConnected) return;
            if (Interlocked.CompareExchange(ref _requestInFlight, 1, 0) != 0) return;

            try
            {
                await _client.SendJsonAsync("{\"id\":\"audioMeter\",\"type\":\"get\"}");
            }
            finally
            {
                // The flag is cleared in finally, so a failed send does not block every later
                // tick.
                Volatile.Write(ref _requestInFlight, 0);
            }
        }

        public void Dispose() => Stop();
    }
}
