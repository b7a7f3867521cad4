/*
 * The settings of the downstream keys. The device's dskCount (limited by the device profile)
 * decides how many DskChannels exist; each one's values are bound by one ProtocolBinder to the
 * dsk* ids with the DSK index in front of the value, and the fill and key source lists fill the
 * collections every channel's combo boxes show. Copying a group sets the target channel's values,
 * whose user-change path then sends them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace PelbeVel
{
    public sealed class DskSettingsViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>The groups of the DSK window's copy buttons; "All" copies every one.</summary>
        private static readonly string[] Groups = { "Source", "Control", "Mask", "SizePosition" };

        private readonly Func<string, Task> _send;
        private ProtocolBinder _binder;

        public DskSettingsViewModel(Func<string, Task> send)
        {
            _send = send;
            _binder = new ProtocolBinder(send);
            Rebuild(0);
            Channels.CollectionChanged += (_, _) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasNoChannels)));
        }

        /// <summary>Empty until the device reports its DSK count.</summary>
        public ObservableCollection<DskChannel> Channels { get; } = new();
        public ObservableCollection<DskSourceOption> FillSources { get; } = new();
        public ObservableCollection<DskSourceOption> KeySources { get; } = new();
        public bool HasNoChannels => Channels.Count == 0;

        /// <summary>Copies one group ("Source", "Control", "Mask", "SizePosition" or "All") from one DSK to another.</summary>
        public void CopyGroup(string group, DskChannel? from, DskChannel? to)
        {
            if (from == null || to == null || ReferenceEquals(from, to)) return;
            foreach (var (source, target) in Models(group, from).Zip(Models(group, to)))
                KeySettingsViewModel.CopyValue(source.Item2, target.Item2);
        }

        public void RequestAll() => _binder.RequestAll();

        public void HandleMessage(GoStreamMessage msg)
        {
            if (msg.Id == "dskCount")
            {
                var values = ProtocolBinder.Flatten(msg.Value);
                if (values.Count > 0 && SettingsHelpers.Int(values[0]) is int reported && reported >= 0)
                {
                    int count = DeviceCapabilities.Current?.LimitDskCount(reported) ?? reported;
                    if (count != Channels.Count)
                    {
                        Rebuild(count);
                        _binder.RequestAll();
                    }
                }
                return;
            }
            _binder.HandleMessage(msg);
        }

        public void Dispose() => _binder.Dispose();

        private void Rebuild(int count)
        {
            _binder.Dispose();
            _binder = new ProtocolBinder(_send);
            _binder.AddRequest("dskCount");
            BindSources("dskFillSourceList", FillSources, c => c.FillSource);
            BindSources("dskKeySourceList", KeySources, c => c.KeySource);
            Channels.Clear();
            for (int i = 0; i < count; i++)
            {
                var channel = new DskChannel(i, FillSources, KeySources);
                foreach (var (id, model) in Models("All", channel))
                    if (model != null) _binder.Bind(model, id, i);
                Channels.Add(channel);
            }
        }

        private void BindSources(string listId, ObservableCollection<DskSourceOption> list, Func<DskChannel, KeySourceSelector> selector) =>
            _binder.BindList(listId, e =>
            {
                if (ProtocolBinder.FillSourceList(list, e))
                    foreach (var channel in Channels) selector(channel).Refresh();
            });

        /// <summary>A group's settings with their ids, in a fixed order.</summary>
        private static IEnumerable<(string, INotifyPropertyChanged?)> Models(string group, DskChannel c) => group switch
        {
            "Source" => new (string, INotifyPropertyChanged?)[] { ("dskFillSource", c.FillSource), ("dskKeySource", c.KeySource) },
            "Control" => new (string, INotifyPropertyChanged?)[]
                { ("dskPreMultiplied", c.PreMultiplied), ("dskInvert", c.Invert), ("dskClip", c.Clip), ("dskGain", c.Gain) },
            "Mask" => KeySettingsViewModel.MaskModels("dsk", c),
            "SizePosition" => KeySettingsViewModel.SizeModels("dsk", c),
            "All" => Groups.SelectMany(g => Models(g, c)),
            _ => Array.Empty<(string, INotifyPropertyChanged?)>(),
        };

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
