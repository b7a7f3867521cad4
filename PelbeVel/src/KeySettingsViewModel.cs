/*
 * The settings of the upstream keys. The device's keyCount decides how many KeyChannels exist
 * (none before it is reported); each one's luma, chroma, pattern and PIP settings are bound by one
 * ProtocolBinder to ids named after the type ("lumaClip", "patternWipeSize", "pipBorderWidth",
 * ...) with the key index in front of the value. The key type travels by name through keyType, the
 * chroma sample colour arrives as chromaSampleColor [key, r, g, b], and the source and pattern
 * lists fill the shared collections every key's selectors show. Copying a group sets the target
 * key's values, whose user-change path then sends them.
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
    public sealed class KeySettingsViewModel : INotifyPropertyChanged, IDisposable
    {
        private readonly Func<string, Task> _send;
        private readonly bool _hasWipePosition;
        private ProtocolBinder _binder;
        private KeyChannel? _selectedKey;

        public KeySettingsViewModel(Func<string, Task> send)
        {
            _send = send;
            // Keys have the wipe position where transitions have it.
            _hasWipePosition = ProtocolBinder.IsAvailable("transitionWipeXPosition", true);
            if (DeviceCapabilities.Current?.FixedWipePatterns is { Count: > 0 } fixedPatterns)
                foreach (string pattern in fixedPatterns)
                    WipePatterns.Add(pattern);
            _binder = new ProtocolBinder(send);
            // The keys are made when the device reports its key count, so the window that
            // listens by then sees the first key selected.
            Rebuild(0);
        }

        public ObservableCollection<KeyChannel> Keys { get; } = new();
        public ObservableCollection<DskSourceOption> LumaKeySources { get; } = new();
        public ObservableCollection<DskSourceOption> LumaFillSources { get; } = new();
        public ObservableCollection<DskSourceOption> ChromaFillSources { get; } = new();
        public ObservableCollection<DskSourceOption> PatternFillSources { get; } = new();
        public ObservableCollection<DskSourceOption> PipFillSources { get; } = new();
        public ObservableCollection<string> WipePatterns { get; } = new();

        public KeyChannel? SelectedKey
        {
            get => _selectedKey;
            set
            {
                if (ReferenceEquals(_selectedKey, value)) return;
                _selectedKey = value;
                foreach (var key in Keys) key.IsSelected = ReferenceEquals(key, value);
                OnPropertyChanged();
                OnPropertyChanged(nameof(CurrentChannel));
            }
        }

        /// <summary>The key group copies start from: the selected key.</summary>
        public KeyChannel? CurrentChannel => SelectedKey;

        public IEnumerable<KeyChannel> GroupChannels() => Keys;

        /// <summary>Sends a key type picked on a key card, by name.</summary>
        public void QueueKeyType(KeyChannel key)
        {
            if (key.TypeName != "")
                _send($"{{\"id\":\"keyType\",\"type\":\"set\",\"value\":[{key.Index},{ProtocolBinder.QuoteJson(key.TypeName)}]}}");
        }

        /// <summary>
        /// Copies one key type's settings ("Luma", "Chroma", "Pattern", "PIP"), or with "All" every
        /// type and the key type, from one key to another.
        /// </summary>
        public void CopyGroup(string group, KeyChannel? from, KeyChannel? to)
        {
            if (from == null || to == null || ReferenceEquals(from, to)) return;
            var types = group == "All" ? new[] { 0, 1, 2, 3 } : new[] { Array.IndexOf(KeyChannel.TypeNames, group) };
            foreach (int type in types.Where(t => t >= 0))
                foreach (var (source, target) in TypeModels(type, from).Zip(TypeModels(type, to)))
                    CopyValue(source.Model, target.Model);
            if (group == "All" && from.TypeIndex >= 0)
                to.TypeIndex = from.TypeIndex;
        }

        public void RequestAll() => _binder.RequestAll();

        public void HandleMessage(GoStreamMessage msg)
        {
            var values = ProtocolBinder.Flatten(msg.Value);
            int? first = values.Count > 0 ? SettingsHelpers.Int(values[0]) : null;
            if (msg.Id == "keyCount" && first is int count && count > 0 && count != Keys.Count)
            {
                Rebuild(count);
                _binder.RequestAll();
                return;
            }
            _binder.HandleMessage(msg);
            var key = first is int k ? Keys.FirstOrDefault(c => c.Index == k) : null;
            if (key == null || values.Count < 2) return;
            if (msg.Id == "keyType")
                key.SetTypeFromRemote(SettingsHelpers.Str(values[1]));
            else if (msg.Id == "chromaSampleColor" && values.Count >= 4 && values.Skip(1).All(v => v.ValueKind == JsonValueKind.Number))
                key.Chroma.SetCurrentColor(values[1].GetDouble(), values[2].GetDouble(), values[3].GetDouble());
        }

        public void Dispose() => _binder.Dispose();

        /// <summary>Makes <paramref name="count"/> keys and binds them and the option lists on a new binder.</summary>
        private void Rebuild(int count)
        {
            _binder.Dispose();
            _binder = new ProtocolBinder(_send);
            _binder.AddRequest("keyCount");
            BindSources("lumaKeySourceList", LumaKeySources, k => k.Luma.KeySource);
            BindSources("lumaFillSourceList", LumaFillSources, k => k.Luma.FillSource);
            BindSources("chromaFillSourceList", ChromaFillSources, k => k.Chroma.FillSource);
            BindSources("patternFillSourceList", PatternFillSources, k => k.Pattern.FillSource);
            BindSources("pipFillSourceList", PipFillSources, k => k.Pip.FillSource);
            if (DeviceCapabilities.Current?.FixedWipePatterns is not { Count: > 0 })
                _binder.BindList("transitionWipePatternList", e =>
                {
                    if (ProtocolBinder.FillStringList(WipePatterns, e, "Pattern"))
                        foreach (var k in Keys) k.Pattern.WipePattern.Refresh();
                });

            SelectedKey = null;
            Keys.Clear();
            for (int i = 0; i < count; i++)
            {
                var key = new KeyChannel(this, i, _hasWipePosition);
                _binder.AddRequest("keyType", i);
                for (int type = 0; type < KeyChannel.TypeNames.Length; type++)
                    foreach (var (id, model) in TypeModels(type, key))
                        _binder.Bind(model, id, i);
                _binder.AddRequest("chromaSampleColor", i);
                Keys.Add(key);
            }
            SelectedKey = Keys.FirstOrDefault();
        }

        private void BindSources(string listId, ObservableCollection<DskSourceOption> list, Func<KeyChannel, KeySourceSelector> selector) =>
            _binder.BindList(listId, e =>
            {
                if (ProtocolBinder.FillSourceList(list, e))
                    foreach (var key in Keys) selector(key).Refresh();
            });

        /// <summary>The settings of one key type with their ids, in a fixed order; models a key lacks are left out.</summary>
        private static IEnumerable<(string Id, INotifyPropertyChanged Model)> TypeModels(int type, KeyChannel key)
        {
            IEnumerable<(string, INotifyPropertyChanged?)> models = type switch
            {
                0 => new (string, INotifyPropertyChanged?)[]
                {
                    ("lumaFillSource", key.Luma.FillSource), ("lumaKeySource", key.Luma.KeySource), ("lumaPreMultiplied", key.Luma.PreMultiplied),
                    ("lumaClip", key.Luma.Clip), ("lumaGain", key.Luma.Gain), ("lumaInvert", key.Luma.Invert),
                }.Concat(MaskModels("luma", key.Luma)).Concat(SizeModels("luma", key.Luma)),
                1 => new (string, INotifyPropertyChanged?)[]
                {
                    ("chromaFillSource", key.Chroma.FillSource), ("chromaSampleEnable", key.Chroma.Sample),
                    ("chromaSampleXPosition", key.Chroma.SampleXParam), ("chromaSampleYPosition", key.Chroma.SampleYParam),
                    ("chromaForeground", key.Chroma.Foreground), ("chromaBackground", key.Chroma.Background), ("chromaKeyEdge", key.Chroma.KeyEdge),
                }.Concat(MaskModels("chroma", key.Chroma)).Concat(SizeModels("chroma", key.Chroma)),
                2 => new (string, INotifyPropertyChanged?)[]
                {
                    ("patternFillSource", key.Pattern.FillSource), ("patternWipePattern", key.Pattern.WipePattern),
                    ("patternWipeSize", key.Pattern.WipeSize), ("patternWipeXPosition", key.Pattern.WipeX), ("patternWipeYPosition", key.Pattern.WipeY),
                    ("patternWipeSymmetry", key.Pattern.Symmetry), ("patternWipeSoftness", key.Pattern.Softness),
                }.Concat(BorderModels("pattern", key.Pattern.BorderEnable, key.Pattern.BorderWidth, key.Pattern.BorderColor))
                    .Concat(MaskModels("pattern", key.Pattern)).Concat(SizeModels("pattern", key.Pattern)),
                _ => new (string, INotifyPropertyChanged?)[] { ("pipFillSource", key.Pip.FillSource) }
                    .Concat(BorderModels("pip", key.Pip.BorderEnable, key.Pip.BorderWidth, key.Pip.BorderColor))
                    .Concat(MaskModels("pip", key.Pip)).Concat(SizeModels("pip", key.Pip)),
            };
            return models.Where(m => m.Item2 != null).Select(m => (m.Item1, m.Item2!));
        }

        private static IEnumerable<(string, INotifyPropertyChanged?)> BorderModels(string prefix, AudioToggle enable, AudioParam width, KeyBorderColor color) =>
            new (string, INotifyPropertyChanged?)[]
            {
                (prefix + "BorderEnable", enable), (prefix + "BorderWidth", width), (prefix + "BorderHue", color.Hue),
                (prefix + "BorderSaturation", color.Saturation), (prefix + "BorderBrightness", color.Brightness),
            };

        /// <summary>The mask switch and edges of a key layout, named with the given id prefix.</summary>
        internal static IEnumerable<(string, INotifyPropertyChanged?)> MaskModels(string prefix, KeyTypeSettings s) =>
            new (string, INotifyPropertyChanged?)[]
            {
                (prefix + "MaskEnable", s.MaskEnable), (prefix + "MaskHStart", s.MaskHStart), (prefix + "MaskHEnd", s.MaskHEnd),
                (prefix + "MaskVStart", s.MaskVStart), (prefix + "MaskVEnd", s.MaskVEnd),
            };

        /// <summary>The resize switch, size and position of a key layout, named with the given id prefix.</summary>
        internal static IEnumerable<(string, INotifyPropertyChanged?)> SizeModels(string prefix, KeyTypeSettings s) =>
            new (string, INotifyPropertyChanged?)[]
            {
                (prefix + "Resize", s.Resize), (prefix + "Size", s.Size), (prefix + "XPosition", s.XPosition), (prefix + "YPosition", s.YPosition),
            };

        /// <summary>Gives a model another model's value as a user change, so its binding sends it; equal values send nothing.</summary>
        internal static void CopyValue(INotifyPropertyChanged? from, INotifyPropertyChanged? to)
        {
            switch (from, to)
            {
                case (AudioParam a, AudioParam b): b.Value = a.Value; break;
                case (AudioToggle a, AudioToggle b): b.IsOn = a.IsOn; break;
                case (KeySourceSelector a, KeySourceSelector b) when a.SourceId is int id && id != b.SourceId: b.SetSource(id, false); break;
                case (KeyChoiceSelector a, KeyChoiceSelector b) when a.SelectedIndex >= 0 && a.SelectedIndex != b.SelectedIndex: b.SetIndex(a.SelectedIndex, false); break;
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
