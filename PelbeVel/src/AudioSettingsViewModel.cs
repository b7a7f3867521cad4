/*
 * The per-channel settings of the audio mixer. Each effect is an AudioEffectBlock read from and
 * written to its audioMixer* id, with the channel's source id (and the EQ band) in front of the
 * values: a parameter change sends the block's whole value list, an enable switch its own id.
 * Device messages for other channels are ignored. Copy-to sends this channel's values with each
 * target's id in front; copy-from asks for the other channel's values and sends them on for this
 * one as they arrive.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;

namespace PelbeVel
{
    public sealed class AudioSettingsViewModel : INotifyPropertyChanged, IDisposable
    {
        private readonly Func<string, Task> _send;
        private readonly Dictionary<string, AudioEffectBlock[]> _groups;
        /// <summary>Source of a running copy-from, and the "id#band" replies it still waits for.</summary>
        private int _copySource;
        private readonly HashSet<string> _copyPending = new();
        private bool _disposed;

        public AudioSettingsViewModel(Func<string, Task> send)
        {
            _send = send;
            MicType = new("audioMixerMicType", null, null, new AudioParam("Mic Type", "", 0, 255));
            Input = new("audioMixerInput", null, null, new AudioParam("Input", "dB", -12, 12, 1, 0.5));
            Delay = new("audioMixerDelay", null, null, new AudioParam("Delay", "ms", 0, 500));
            Panning = new("audioMixerPanning", null, null, new AudioParam("Panning", "", -100, 100, 0, 1, "L", "R") { DefaultValue = 0 });
            Effects = new("audioMixerEffectEnable", "audioMixerEffectEnable", null);
            LowCut = new("audioMixerHPF", "audioMixerHPFEnable", null, new AudioParam("Frequency", "Hz", 20, 500) { DefaultValue = 80 },
                new AudioParam("Slope", "", 0, 3) { Choices = new double[] { 0, 1, 2, 3 } });
            DeEsser = new("audioMixerDeEsser", "audioMixerDeEsserEnable", null, new AudioParam("Level", "%", 0, 100));
            Gate = new("audioMixerNoiseGate", "audioMixerNoiseGateEnable", null, new AudioParam("Threshold", "dB", -80, 0));
            Compressor = new("audioMixerCompressor", "audioMixerCompressorEnable", null,
                new AudioParam("Threshold", "dB", -60, 0) { DefaultValue = -20 }, new AudioParam("Ratio", ":1", 1, 20, 1, 0.1) { DefaultValue = 4 },
                new AudioParam("Attack", "ms", 1, 100) { DefaultValue = 10 }, new AudioParam("Release", "ms", 10, 1000) { DefaultValue = 100 },
                new AudioParam("Gain", "dB", -20, 20, 1, 0.5) { DefaultValue = 0 });
            Equalizer = new("audioMixerEQEnable", "audioMixerEQEnable", null);
            EqLow = EqBand(0, 100);
            EqMid = EqBand(1, 1000);
            EqHigh = EqBand(2, 8000);
            Limiter = new("audioMixerLimiter", "audioMixerLimiterEnable", null, new AudioParam("Level", "dB", -30, 0, 1, 0.5));

            // The copy buttons' Tag names the group; "Channel" is the mic section of the channel tab.
            _groups = new()
            {
                ["Channel"] = new[] { MicType, Input, Delay, Panning },
                ["LowCut"] = new[] { LowCut },
                ["DeEsser"] = new[] { DeEsser },
                ["Gate"] = new[] { Gate },
                ["Compressor"] = new[] { Compressor },
                ["Equalizer"] = new[] { Equalizer, EqLow, EqMid, EqHigh },
            };
            foreach (var block in AllBlocks)
            {
                foreach (var p in block.Parameters)
                    p.UserChanged += () => SendValues(block, SourceId);
                if (block.Enable is { } enable)
                    enable.UserChanged += () => SendEnable(block, SourceId);
            }
            MicType.Parameters[0].PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(AudioParam.Value)) OnPropertyChanged(nameof(MicTypeIndex));
            };
        }

        private static AudioEffectBlock EqBand(int band, double frequency) =>
            new("audioMixerEQBand", "audioMixerEQBandEnable", band,
                new AudioParam("Frequency", "Hz", 20, 20000) { DefaultValue = frequency },
                new AudioParam("Gain", "dB", -15, 15, 1, 0.5) { DefaultValue = 0 },
                new AudioParam("Q", "", 0.3, 10, 1, 0.1) { DefaultValue = 1 });

        public AudioEffectBlock MicType { get; }
        public AudioEffectBlock Input { get; }
        public AudioEffectBlock Delay { get; }
        public AudioEffectBlock Panning { get; }
        public AudioEffectBlock Effects { get; }
        public AudioEffectBlock LowCut { get; }
        public AudioEffectBlock DeEsser { get; }
        public AudioEffectBlock Gate { get; }
        public AudioEffectBlock Compressor { get; }
        public AudioEffectBlock Equalizer { get; }
        public AudioEffectBlock EqLow { get; }
        public AudioEffectBlock EqMid { get; }
        public AudioEffectBlock EqHigh { get; }
        public AudioEffectBlock Limiter { get; }

        private IEnumerable<AudioEffectBlock> AllBlocks => new[]
            { MicType, Input, Delay, Panning, Effects, LowCut, DeEsser, Gate, Compressor, Equalizer, EqLow, EqMid, EqHigh, Limiter };

        /// <summary>The blocks the window shows for the current channel, in request order.</summary>
        private IEnumerable<AudioEffectBlock> ActiveBlocks => IsPgm ? new[] { Limiter }
            : (IsMic ? new[] { MicType, Input, Delay } : Array.Empty<AudioEffectBlock>())
                .Concat(new[] { Panning, Effects, LowCut, DeEsser, Gate, Compressor, Equalizer, EqLow, EqMid, EqHigh });

        public int SourceId { get; private set; }
        public string ChannelLabel { get; private set; } = "";
        public bool IsPgm => SourceId == MainViewModel.PgmChannelId;
        public bool IsInput => !IsPgm;
        public bool IsMic => IsMicSource(SourceId);

        public ObservableCollection<string> MicTypes { get; } = new();

        /// <summary>Position of the mic type in MicTypes; a negative index (a cleared combo) is ignored.</summary>
        public int MicTypeIndex
        {
            get => MicTypes.Count == 0 ? -1 : (int)MicType.Parameters[0].Value;
            set { if (value >= 0) MicType.Parameters[0].Value = value; }
        }

        /// <summary>The four mic channels (1301-1304).</summary>
        public static bool IsMicSource(int sourceId) => sourceId is >= 1301 and <= 1304;

        /// <summary>The channel group holds mic-only settings, so it is copied between mics only.</summary>
        public static bool IsMicOnlyCopyGroup(string group) => group == "Channel";

        public void SetChannel(int sourceId, string label)
        {
            _copyPending.Clear();
            SourceId = sourceId;
            ChannelLabel = label;
            foreach (var name in new[] { nameof(SourceId), nameof(ChannelLabel), nameof(IsPgm), nameof(IsInput), nameof(IsMic) })
                OnPropertyChanged(name);
            RequestAll();
        }

        /// <summary>Asks for every value the window shows for the current channel.</summary>
        public void RequestAll()
        {
            if (IsMic)
            {
                Get("audioMixerMicTypeList", SourceId.ToString());
                Get("audioMixerInputRange", SourceId.ToString());
            }
            foreach (var block in ActiveBlocks)
                RequestBlock(block, SourceId);
        }

        public void HandleMessage(GoStreamMessage msg)
        {
            if (_disposed || msg.Value.ValueKind != JsonValueKind.Array) return;
            var elements = msg.Value.EnumerateArray().ToList();
            var numbers = elements.Select(e => e.ValueKind == JsonValueKind.Number ? e.GetDouble() : (double?)null).ToList();
            if (numbers.Count == 0 || numbers[0] is not double first) return;

            if (msg.Id == "audioMixerMicTypeList" && (int)first == SourceId)
            {
                var names = elements.Skip(1).Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : e.GetRawText()).ToList();
                ListUpdateGuard.Update(MicTypes, () =>
                {
                    MicTypes.Clear();
                    foreach (var name in names) MicTypes.Add(name);
                });
                OnPropertyChanged(nameof(MicTypeIndex));
                return;
            }
            if (msg.Id == "audioMixerInputRange" && (int)first == SourceId && numbers.Count > 2
                && numbers[1] is double min && numbers[2] is double max)
            {
                Input.Parameters[0].SetRange(min, max);
                return;
            }

            foreach (var block in AllBlocks)
            {
                string key = msg.Id + "#" + block.Level;
                // A copy-from reply is shown here and sent on for this channel.
                if (_copyPending.Count > 0 && _copyPending.Contains(key) && Apply(block, msg.Id, numbers, _copySource))
                {
                    _copyPending.Remove(key);
                    if (msg.Id == block.EnableInterfaceId) SendEnable(block, SourceId);
                    else SendValues(block, SourceId);
                }
                else
                    Apply(block, msg.Id, numbers, SourceId);
            }
        }

        /// <summary>Copies a group of another channel to this one: asks for its values, which HandleMessage sends on.</summary>
        public void CopyFrom(string group, int sourceId)
        {
            if (!_groups.TryGetValue(group, out var blocks)) return;
            _copySource = sourceId;
            _copyPending.Clear();
            foreach (var block in blocks)
                foreach (var id in Ids(block))
                    _copyPending.Add(id + "#" + block.Level);
            foreach (var block in blocks)
                RequestBlock(block, sourceId);
        }

        /// <summary>Sends this channel's values of a group to every target channel.</summary>
        public void CopyTo(string group, IEnumerable<int> targets)
        {
            if (!_groups.TryGetValue(group, out var blocks)) return;
            foreach (int target in targets)
                foreach (var block in blocks)
                {
                    SendValues(block, target);
                    if (block.Enable != null) SendEnable(block, target);
                }
        }

        public void Dispose()
        {
            _disposed = true;
            _copyPending.Clear();
        }

        /// <summary>Sets a block from a message of the given source; false when the message is not for it.</summary>
        private static bool Apply(AudioEffectBlock block, string id, IReadOnlyList<double?> numbers, int sourceId)
        {
            int at = block.FirstValueIndex;
            if ((id != block.InterfaceId && id != block.EnableInterfaceId) || !block.Matches(numbers, sourceId) || numbers.Count <= at)
                return false;
            if (id == block.EnableInterfaceId)
            {
                if (numbers[at] is not double on) return false;
                block.Enable!.SetFromRemote(on != 0);
                return true;
            }
            for (int i = 0; i < block.Parameters.Count && at + i < numbers.Count; i++)
                if (numbers[at + i] is double v) block.Parameters[i].SetFromRemote(v);
            return true;
        }

        /// <summary>The ids a block is read from: its value id (unless it is a switch only) and its enable id.</summary>
        private static IEnumerable<string> Ids(AudioEffectBlock block) =>
            new[] { block.IsToggleOnly ? null : block.InterfaceId, block.EnableInterfaceId }.OfType<string>().Distinct();

        private void RequestBlock(AudioEffectBlock block, int sourceId)
        {
            foreach (var id in Ids(block))
                Get(id, block.KeyPrefix(sourceId));
        }

        private void SendValues(AudioEffectBlock block, int sourceId)
        {
            if (block.IsToggleOnly) return;
            Send(block.InterfaceId, block.KeyPrefix(sourceId) + "," + string.Join(",", block.Parameters.Select(p => p.ToProtocolValue())));
        }

        private void SendEnable(AudioEffectBlock block, int sourceId) =>
            Send(block.EnableInterfaceId!, block.KeyPrefix(sourceId) + "," + (block.Enable!.IsOn ? "1" : "0"));

        private void Send(string id, string values)
        {
            if (!_disposed) _send($"{{\"id\":\"{id}\",\"type\":\"set\",\"value\":[{values}]}}");
        }

        private void Get(string id, string values)
        {
            if (!_disposed) _send($"{{\"id\":\"{id}\",\"type\":\"get\",\"value\":[{values}]}}");
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
