/*
 * Defines button action steps and the labels the editor binds to. A ButtonActionEntry is one step:
 * a device action, a wait or a script, tied to a trigger, an optional input and a PRE or POST
 * phase, with a delay and ButtonActionCondition checks joined by AND or OR. Entries raise
 * PropertyChanged for their derived labels, but Script and Conditions are not observed, so editors
 * call the Notify methods after changing them. ButtonActionGroupKey groups entries by trigger,
 * input and phase, ButtonActionClipboard holds cloned steps for the whole application, and
 * ButtonActionFile is the serialized root.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeVel
{
    /// <summary>
    /// One condition on switcher state. PgmIs and PvwIs read the input fields, GoStreamValue reads
    /// the interface fields and ExpectedRaw, and Negate switches the wording to its negative form.
    /// </summary>
    public sealed class ButtonActionCondition
    {
        public ButtonConditionKind Kind { get; set; }
        public bool Negate { get; set; }

        public int? InputValue { get; set; }
        public string InputName { get; set; } = "";

        public string InterfaceId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string ContextLabel { get; set; } = "";
        public List<double> Values { get; set; } = new();
        public int TargetIndex { get; set; }
        public string ExpectedRaw { get; set; } = "";

        [JsonIgnore]
        public string Label
        {
            get
            {
                // Falls back to the input number when no name is set; for example, PgmIs with
                // Negate, no name and InputValue 3 reads "PGM is not input 3".
                var input = string.IsNullOrWhiteSpace(InputName)
                    ? $"input {InputValue}"
                    : InputName;
                // GoStreamValue adds the context in parentheses only when it is set, and it passes
                // the unquoted ExpectedRaw to DeviceCapabilities.SourceValueLabel. Kinds without a
                // case fall back to the enum name.
                return Kind switch
                {
                    ButtonConditionKind.PgmIs =>
                        $"PGM {(Negate ? "is not" : "is")} {input}",
                    ButtonConditionKind.PvwIs =>
                        $"PVW {(Negate ? "is not" : "is")} {input}",
                    ButtonConditionKind.Recording =>
                        Negate ? "Recording is not running" : "Recording is running",
                    ButtonConditionKind.Streaming =>
                        Negate ? "Live stream is not running" : "Live stream is running",
                    ButtonConditionKind.GoStreamValue =>
                        $"{DisplayName}{(string.IsNullOrEmpty(ContextLabel) ? "" : " (" + ContextLabel + ")")} "
                        + $"{(Negate ? "≠" : "=")} "
                        + DeviceCapabilities.SourceValueLabel(InterfaceId, CleanRaw(ExpectedRaw)),
                    _ => Kind.ToString()
                };
            }
        }

        [JsonIgnore]
        public bool UsesSwitchState => Kind is
            ButtonConditionKind.PgmIs or
            ButtonConditionKind.PvwIs;

        /// <summary>
        /// Copies Values into a new list so the clone's list can change on its own; every other
        /// member is a string or a value.
        /// </summary>
        public ButtonActionCondition Clone() => new()
        {
            Kind = Kind,
            Negate = Negate,
            InputValue = InputValue,
            InputName = InputName,
            InterfaceId = InterfaceId,
            DisplayName = DisplayName,
            ContextLabel = ContextLabel,
            Values = Values.ToList(),
            TargetIndex = TargetIndex,
            ExpectedRaw = ExpectedRaw
        };

        /// <summary>
        /// Trims whitespace, then removes one pair of surrounding double quotes, so ' "Cam 1" '
        /// becomes Cam 1. Inner quotes and unmatched quotes are kept.
        /// </summary>
        public static string CleanRaw(string raw)
        {
            var value = raw.Trim();
            if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
                value = value[1..^1];
            return value;
        }

        /// <summary>
        /// Cleans both values first. When both parse as invariant-culture numbers they match within
        /// 0.000001, so "1.0" and 1 are equal; otherwise they are compared as text, ignoring case.
        /// </summary>
        public static bool SameValue(string a, string b)
        {
            var left = CleanRaw(a);
            var right = CleanRaw(b);
            if (double.TryParse(
                    left,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var x)
                && double.TryParse(
                    right,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var y))
            {
                return Math.Abs(x - y) < 0.000001;
            }

            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }
    /// <summary>
    /// One step of a button action, bindable in the editor. Most JsonIgnore members are labels
    /// derived from the stored ones, and DelayLimit exists only at runtime.
    /// </summary>
    public sealed class ButtonActionEntry : INotifyPropertyChanged
    {
        public ButtonActionTrigger Trigger { get; set; }
        public int? InputValue { get; set; }
        public string InputName { get; set; } = "";

        private ButtonActionPhase _phase = ButtonActionPhase.Post;
        public ButtonActionPhase Phase
        {
            get => _phase;
            set
            {
                if (_phase == value)
                    return;

                _phase = value;
                OnPropertyChanged();
                // PhaseLabel and RunsOnLabel are computed from Phase, so they are announced as
                // well, or bound views would keep showing the old phase.
                OnPropertyChanged(nameof(PhaseLabel));
                OnPropertyChanged(nameof(RunsOnLabel));
            }
        }

        private bool _enabled = true;
        public bool Enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                    return;

                _enabled = value;
                OnPropertyChanged();
            }
        }

        private int _delayMs;
        /// <summary>
        /// Not saved to JSON. It starts at 30000 ms and only ApplyDelayLimit changes it, so entries
        /// made by Clone start from this default again.
        /// </summary>
        [JsonIgnore]
        public int DelayLimit { get; private set; } = 30000;

        public int DelayMs
        {
            get => _delayMs;
            set
            {
                // The setter only clamps to the range 0 to 9999999 and does not apply DelayLimit;
                // DelayText and ApplyDelayLimit are the paths that enforce the limit.
                var clamped = Math.Clamp(value, 0, 9999999);
                if (_delayMs == clamped)
                    return;

                _delayMs = clamped;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DelayText));
            }
        }

        /// <summary>
        /// Lowers the current delay when it exceeds the new limit but never raises it, so a limit
        /// of 1000 with DelayMs 5000 gives 1000. A negative limit ends at 0 through the setter's
        /// clamp.
        /// </summary>
        public void ApplyDelayLimit(int limit)
        {
            DelayLimit = limit;
            DelayMs = Math.Min(DelayMs, limit);
        }

        public ButtonActionStepKind StepKind { get; set; } = ButtonActionStepKind.Action;
        [JsonIgnore]
        public bool IsWait => StepKind == ButtonActionStepKind.Wait;
        [JsonIgnore]
        public bool IsScript => StepKind == ButtonActionStepKind.Script;

        public string Script { get; set; } = "";

        /// <summary>
        /// Script is a plain property, so after editing it callers must call this method to refresh
        /// the labels that show the script summary.
        /// </summary>
        public void NotifyScriptChanged()
        {
            OnPropertyChanged(nameof(FunctionLabel));
            OnPropertyChanged(nameof(ShortLabel));
        }

        public List<ButtonActionCondition> Conditions { get; set; } = new();
        public bool MatchAll { get; set; } = true;

        [JsonIgnore]
        public string ConditionLabel =>
            Conditions.Count == 0
                ? "Always"
                : string.Join(
                    MatchAll ? " AND " : " OR ",
                    Conditions.Select(c => c.Label));

        /// <summary>
        /// Call this after adding, removing or editing conditions, because changes inside the list
        /// raise no event of their own.
        /// </summary>
        public void NotifyConditionsChanged() => OnPropertyChanged(nameof(ConditionLabel));

        public string InterfaceId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public MidiMappingMode Mode { get; set; } = MidiMappingMode.Fixed;
        public List<double> Values { get; set; } = new();
        public List<string> RawValues { get; set; } = new();
        public int TargetIndex { get; set; }
        public string TargetName { get; set; } = "";
        public double Min { get; set; }
        public double Max { get; set; }
        public bool IsInteger { get; set; }
        public double Step { get; set; } = 1;

        [JsonIgnore]
        public ButtonActionGroupKey GroupKey =>
            new(Trigger, InputValue, Phase);

        /// <summary>
        /// Deep-copies the conditions and the value lists, so edits to the copy never reach the
        /// source step.
        /// </summary>
        public ButtonActionEntry Clone() => new()
        {
            Trigger = Trigger,
            InputValue = InputValue,
            InputName = InputName,
            Phase = Phase,
            Enabled = Enabled,
            DelayMs = DelayMs,
            StepKind = StepKind,
            Script = Script,
            Conditions = Conditions.Select(c => c.Clone()).ToList(),
            MatchAll = MatchAll,
            InterfaceId = InterfaceId,
            DisplayName = DisplayName,
            Mode = Mode,
            Values = Values.ToList(),
            RawValues = RawValues.ToList(),
            TargetIndex = TargetIndex,
            TargetName = TargetName,
            Min = Min,
            Max = Max,
            IsInteger = IsInteger,
            Step = Step
        };

        public ResolvedGoStreamEvent ToCapturedEvent()
        {
            // Tries the device protocol first, but only when a target index is set, raw values
            // exist and GoStreamProtocol knows the interface.
            if (TargetIndex >= 0
                && RawValues.Count > 0
                && GoStreamProtocol.HasInterface(InterfaceId))
            {
                try
                {
                    // Raw values are stored as JSON fragments, so joining them inside brackets
                    // rebuilds the array; 1 and "A" give [1,"A"]. The root element is cloned
                    // because the document is disposed when this block ends.
                    using var document = JsonDocument.Parse(
                        "[" + string.Join(",", RawValues) + "]");
                    if (GoStreamProtocol.TryResolve(
                            InterfaceId,
                            document.RootElement.Clone(),
                            out var resolved) == default
                        && resolved != null)
                    {
                        return resolved;
                    }
                }
                catch (JsonException)
                {
                }
            }

            // Reached when the protocol path is skipped or returns no event, or when a raw value
            // is not valid JSON. The event is then built from the stored fields, with
            // SupportsRange only when a target index is set and Min is below Max.
            return new ResolvedGoStreamEvent
            {
                InterfaceId = InterfaceId,
                DisplayName = DisplayName,
                Values = Values.ToList(),
                RawValues = RawValues.ToList(),
                TargetIndex = TargetIndex,
                TargetName = TargetName,
                Min = Min,
                Max = Max,
                IsInteger = IsInteger,
                SupportsRange = TargetIndex >= 0 && Min < Max
            };
        }

        [JsonIgnore]
        public string ShortLabel
        {
            get
            {
                // Wait steps show only the delay. Otherwise a positive delay is placed after the
                // function for PRE and before it for POST, so 500 ms on a POST step reads "500 ms
                // → name".
                var delay = $"{DelayMs} ms";
                if (IsWait)
                    return delay;

                var function = IsScript ? "Script" : FunctionLabel;
                if (DelayMs <= 0)
                    return function;

                return Phase == ButtonActionPhase.Pre
                    ? $"{function} → {delay}"
                    : $"{delay} → {function}";
            }
        }

        /// <summary>
        /// Copies the value lists so the mapping entry cannot change this step's lists.
        /// FunctionLabel and ModeLabel reuse the mapping entry's naming.
        /// </summary>
        public MidiMappingEntry ToMappingEntry() => new()
        {
            InterfaceId = InterfaceId,
            DisplayName = DisplayName,
            Mode = Mode,
            Values = Values.ToList(),
            RawValues = RawValues.ToList(),
            TargetIndex = TargetIndex,
            TargetName = TargetName,
            Min = Min,
            Max = Max,
            IsInteger = IsInteger,
            Step = Step
        };

        [JsonIgnore]
        public string TriggerLabel
        {
            get
            {
                // Triggers without an input show only their name. When the trigger has an input, a
                // missing InputValue reads "any input" and a missing name falls back to the input
                // number.
                var label = ButtonActionStore.TriggerName(Trigger);
                if (!ButtonActionStore.HasInput(Trigger))
                    return label;

                if (!InputValue.HasValue)
                    return label + " — any input";

                return string.IsNullOrWhiteSpace(InputName)
                    ? $"{label} — input {InputValue.Value}"
                    : label + " — " + InputName;
            }
        }

        [JsonIgnore]
        public string PhaseLabel
        {
            get => Phase == ButtonActionPhase.Pre ? "PRE" : "POST";
            // Accepts PRE, or POST only when the trigger supports a post phase; any other text
            // leaves Phase unchanged.
            set
            {
                if (value == "PRE")
                    Phase = ButtonActionPhase.Pre;
                else if (value == "POST"
                         && ButtonActionStore.SupportsPost(Trigger))
                    Phase = ButtonActionPhase.Post;
            }
        }

        [JsonIgnore]
        public IReadOnlyList<string> AvailablePhases =>
            ButtonActionStore.SupportsPost(Trigger) ? new[] { "PRE", "POST" } : new[] { "PRE" };

        [JsonIgnore]
        public bool CanChoosePhase => ButtonActionStore.SupportsPost(Trigger);

        [JsonIgnore]
        public string FunctionLabel
        {
            get
            {
                if (IsWait)
                    return "Wait";
                if (IsScript)
                    return "Script: " + ControllerScript.Summary(Script);

                return ToMappingEntry().NameWithValue;
            }
        }

        [JsonIgnore]
        public string ModeLabel
        {
            get
            {
                // Wait and script steps have no mode. When the mapping uses a step, the Step value
                // is appended in parentheses with up to four decimals, so 0.5 gives "(0.5)".
                if (IsWait || IsScript)
                    return "";

                var mapping = ToMappingEntry();
                return mapping.UsesStep
                    ? mapping.ModeLabel + " (" + Step.ToString("0.####", CultureInfo.InvariantCulture) + ")"
                    : mapping.ModeLabel;
            }
        }

        [JsonIgnore]
        public string DelayText
        {
            get => DelayMs.ToString(CultureInfo.InvariantCulture);
            set
            {
                // Text that is not a whole number, or is negative, is ignored and the delay stays
                // as it was. Valid input is capped at DelayLimit, so " 45000 " with the default
                // limit becomes 30000.
                if (int.TryParse(
                        value?.Trim(),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out var parsed)
                    && parsed >= 0)
                {
                    DelayMs = Math.Min(parsed, DelayLimit);
                }
            }
        }

        [JsonIgnore]
        private int ValueIndex
        {
            get
            {
                // Gives the index of the raw value the editor may change, or -1. Only Action steps
                // in Fixed mode qualify. A set target index must fall inside RawValues, and
                // without one the step must hold exactly one raw value.
                if (StepKind != ButtonActionStepKind.Action || Mode != MidiMappingMode.Fixed)
                    return -1;
                if (TargetIndex >= 0)
                    return TargetIndex < RawValues.Count ? TargetIndex : -1;
                return RawValues.Count == 1 ? 0 : -1;
            }
        }

        [JsonIgnore]
        public bool CanEditValue => ValueIndex >= 0;

        [JsonIgnore]
        public string ValueText
        {
            get
            {
                if (!CanEditValue)
                    return "";
                return DeviceCapabilities.SourceValueLabel(
                    InterfaceId,
                    ButtonActionCondition.CleanRaw(RawValues[ValueIndex]));
            }
            set
            {
                var index = ValueIndex;
                if (index < 0)
                    return;
                var incoming = (value ?? "").Trim();
                if (incoming.Length == 0)
                    return;

                // For source interfaces on a known device, a typed source name is replaced by its
                // numeric id before parsing.
                if (DeviceCapabilities.IsKnown
                    && DeviceCapabilities.IsSourceInterface(InterfaceId))
                {
                    var id = DeviceCapabilities.Current.TryGetSourceId(incoming);
                    if (id.HasValue)
                        incoming = id.Value.ToString(CultureInfo.InvariantCulture);
                }

                // A value that was stored quoted stays text. Otherwise the input must parse as a
                // number, with a comma read as a decimal point, or the set is dropped without an
                // event.
                var wasQuoted = RawValues[index].TrimStart().StartsWith('"');
                if (!wasQuoted
                    && double.TryParse(
                        incoming.Replace(',', '.'),
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out var numeric))
                {
                    // Clamps only when a valid range exists, and rounds for integer targets or
                    // when no target index is set. With a range of 0 to 100, "150,5" stores 100;
                    // the text keeps at most four decimals, and Values is updated only for an
                    // in-range target index.
                    if (Min < Max)
                        numeric = Math.Clamp(numeric, Min, Max);
                    if (IsInteger || TargetIndex < 0)
                        numeric = Math.Round(numeric);

                    RawValues[index] = numeric.ToString("0.####", CultureInfo.InvariantCulture);
                    if (TargetIndex >= 0 && TargetIndex < Values.Count)
                        Values[TargetIndex] = numeric;
                }
                else if (wasQuoted)
                {
                    // Wraps the text in exactly one pair of quotes, after removing any quotes the
                    // user typed at either end.
                    RawValues[index] = "\"" + incoming.Trim('"') + "\"";
                }
                else
                {
                    return;
                }

                // FunctionLabel and ShortLabel are raised as well, because both are computed from
                // RawValues.
                OnPropertyChanged();
                OnPropertyChanged(nameof(FunctionLabel));
                OnPropertyChanged(nameof(ShortLabel));
            }
        }

        [JsonIgnore]
        public string RunsOnLabel => ButtonActionStore.RunsOnHardware(Trigger, Phase)
            ? "Software, MIDI, GoStream"
            : "Software, MIDI";

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
    public sealed record ButtonActionGroupKey(
        ButtonActionTrigger Trigger,
        int? InputValue,
        ButtonActionPhase Phase)
    {
        /// <summary>
        /// Uses the same PRE and POST wording as ButtonActionEntry.PhaseLabel, so group headers
        /// match the step rows.
        /// </summary>
        public string PhaseLabel =>
            Phase == ButtonActionPhase.Pre ? "PRE" : "POST";
    }
    /// <summary>Application-wide clipboard for Button Action steps.</summary>
    public static class ButtonActionClipboard
    {
        /// <summary>
        /// Raised after every Copy once the lock is released, so handlers run without holding it.
        /// </summary>
        public static event Action? Changed;

        private static readonly object _lock = new();
        /// <summary>
        /// Replaced as a whole on Copy and read only under the lock.
        /// </summary>
        private static List<ButtonActionEntry> _steps = new();

        public static string SourceLabel { get; private set; } = "";

        public static int Count
        {
            get
            {
                lock (_lock)
                    return _steps.Count;
            }
        }

        public static void Copy(
            IEnumerable<ButtonActionEntry> steps,
            string sourceLabel)
        {
            lock (_lock)
            {
                // Steps are cloned on the way in, so later edits in the source editor do not
                // change what was copied.
                _steps = steps.Select(s => s.Clone()).ToList();
                SourceLabel = sourceLabel;
            }
            Changed?.Invoke();
        }

        public static List<ButtonActionEntry> Snapshot()
        {
            // Returns a new list of the stored entries without cloning them, so changing a
            // returned entry also changes the clipboard contents.
            lock (_lock)
                return _steps.ToList();
        }
    }
    public sealed class ButtonActionFile
    {
        /// <summary>
        /// A newly created file object starts at version 1.0 with an empty profile and no actions.
        /// </summary>
        public string Version { get; set; } = "1.0";
        public string Profile { get; set; } = "";
        public List<ButtonActionEntry> Actions { get; set; } = new();
    }
}
