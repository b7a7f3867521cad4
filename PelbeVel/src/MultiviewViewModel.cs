/*
 * The multiview settings: the layout (multiviewLayout, its names from multiviewLayoutList) and,
 * per multiview window, its source (multiviewWindowSource), audio meter (multiviewAudioMeter) and
 * marker (multiviewMarker), each with the window index in front of the value. Layout A puts two
 * large windows above eight small ones, layout B shows sixteen small ones; the items carry their
 * place on a 1280×720 canvas. The short name shown under a window is the shortName of its source,
 * and a committed edit sends shortName [source, "name"].
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace PelbeVel
{
    /// <summary>
    /// Keeps the multiview settings in step with the device through a ProtocolBinder that is built
    /// on the same send delegate. The constructor wires up the layout selector, the layout-name
    /// list, the source list and sixteen window items. HandleMessage gives every message to the
    /// binder first and then handles shortName itself.
    /// </summary>
    public sealed class MultiviewViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Sixteen items exist in both layouts, and layout A only hides indices 10 to 15 instead of
        /// removing them.
        /// </summary>
        private const int WindowCount = 16;
        private readonly Func<string, Task> _send;
        private readonly ProtocolBinder _binder;
        /// <summary>
        /// Short names keyed by source id, filled by incoming shortName messages and by
        /// CommitShortName. NameOf falls back to "" for any id missing here.
        /// </summary>
        private readonly Dictionary<int, string> _shortNames = new();

        public MultiviewViewModel(Func<string, Task> send)
        {
            _send = send;
            _binder = new ProtocolBinder(send);
            Layout = new KeyChoiceSelector(Layouts);
            // Each change to the layout selector re-places every window and raises IsLayoutA and
            // IsLayoutB.
            Layout.PropertyChanged += (_, _) => ApplyLayout();
            _binder.Bind(Layout, "multiviewLayout");
            _binder.BindList("multiviewLayoutList", e =>
            {
                // The selector refresh and the name notifications run only when FillStringList
                // reports true, so LayoutAName and LayoutBName pick up names reported by the
                // device.
                if (ProtocolBinder.FillStringList(Layouts, e, "Layout"))
                {
                    Layout.Refresh();
                    OnPropertyChanged(nameof(LayoutAName));
                    OnPropertyChanged(nameof(LayoutBName));
                }
            });
            _binder.BindList("multiviewSourceList", e =>
            {
                if (!ProtocolBinder.FillSourceList(Sources, e)) return;
                // The selectors refresh against the new list before the short names are requested.
                // The answers arrive later through HandleMessage.
                foreach (var item in Windows) item.Source.Refresh();
                foreach (var source in Sources) _binder.RequestNow("shortName", source.Id);
            });
            for (int i = 0; i < WindowCount; i++)
            {
                var item = new MultiviewWindowItem(i, Sources);
                // When a window's source changes, its short name is looked up again in the cache,
                // so a source with no known name shows "".
                item.Source.PropertyChanged += (_, _) => item.ShortName = NameOf(item);
                // Passing the window index i makes the binder tie each setting to its own window.
                _binder.Bind(item.Source, "multiviewWindowSource", i);
                _binder.Bind(item.Meter, "multiviewAudioMeter", i);
                _binder.Bind(item.Marker, "multiviewMarker", i);
                Windows.Add(item);
            }
            // Windows is empty until the loop ends, so this call places all sixteen items and
            // raises the layout flags.
            ApplyLayout();
        }

        public ObservableCollection<string> Layouts { get; } = new() { "Layout A", "Layout B" };
        public KeyChoiceSelector Layout { get; }
        /// <summary>
        /// ElementAtOrDefault returns null when the reported list is shorter, and the fixed default
        /// name is used in that case.
        /// </summary>
        public string LayoutAName => Layouts.ElementAtOrDefault(0) ?? "Layout A";
        public string LayoutBName => Layouts.ElementAtOrDefault(1) ?? "Layout B";

        /// <summary>Layout A is shown until the device reports another; setting false changes nothing.</summary>
        public bool IsLayoutA
        {
            // Any selected index other than 1 counts as layout A.
            get => Layout.SelectedIndex != 1;
            set { if (value) Layout.SelectedIndex = 0; }
        }

        public bool IsLayoutB
        {
            get => Layout.SelectedIndex == 1;
            set { if (value) Layout.SelectedIndex = 1; }
        }

        public double CanvasWidth => 1280;
        public double CanvasHeight => 720;
        public ObservableCollection<DskSourceOption> Sources { get; } = new();
        public ObservableCollection<MultiviewWindowItem> Windows { get; } = new();

        /// <summary>Sends a changed short name for the window's source; an unchanged or sourceless one sends nothing.</summary>
        public void CommitShortName(MultiviewWindowItem item, string name)
        {
            name = name.Trim();
            // The name is compared after Trim, so if "CAM1" is cached, typing " CAM1 " sends
            // nothing.
            if (item.Source.SourceId is not int id || name == NameOf(item)) return;
            _shortNames[id] = name;
            // The cache and every window showing the same source are updated locally, without
            // waiting for a message back.
            foreach (var window in Windows.Where(w => w.Source.SourceId == id)) window.ShortName = name;
            // For id 3 and the name Cam this sends
            // {"id":"shortName","type":"set","value":[3,"Cam"]}. The doubled braces are literal
            // braces inside the interpolated string.
            _send($"{{\"id\":\"shortName\",\"type\":\"set\",\"value\":[{id},{ProtocolBinder.QuoteJson(name)}]}}");
        }

        public void RequestAll() => _binder.RequestAll();

        public void HandleMessage(GoStreamMessage msg)
        {
            _binder.HandleMessage(msg);
            if (msg.Id != "shortName") return;
            var values = ProtocolBinder.Flatten(msg.Value);
            // The message is ignored unless it flattens to at least two values and the first one
            // reads as an int source id.
            if (values.Count < 2 || SettingsHelpers.Int(values[0]) is not int id) return;
            _shortNames[id] = SettingsHelpers.Str(values[1]);
            foreach (var window in Windows.Where(w => w.Source.SourceId == id)) window.ShortName = _shortNames[id];
        }

        public void Dispose() => _binder.Dispose();

        private string NameOf(MultiviewWindowItem item) =>
            item.Source.SourceId is int id && _shortNames.TryGetValue(id, out var name) ? name : "";

        /// <summary>Places every window for the current layout: A is 2 large + 8 small, B is 4 × 4 small.</summary>
        private void ApplyLayout()
        {
            bool layoutB = IsLayoutB;
            foreach (var item in Windows)
            {
                // In layout B, window 5 lands at left 320 and top 180. In layout A, small window 7
                // uses slot 5 and lands at 320, 540, and window 9 ends at the 720 canvas bottom.
                int i = item.Index;
                if (layoutB)
                    item.Place(i % 4 * 320, i / 4 * 180, 320, 180, true, false);
                else if (i < 2)
                    item.Place(i * 640, 0, 640, 360, true, true);
                else
                    item.Place((i - 2) % 4 * 320, 360 + (i - 2) / 4 * 180, 320, 180, i < 10, false);
            }
            // Both flags are computed from Layout.SelectedIndex, so they are raised here after
            // every placement.
            OnPropertyChanged(nameof(IsLayoutA));
            OnPropertyChanged(nameof(IsLayoutB));
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>One multiview window: its source, meter and marker switches, short name and place on the canvas.</summary>
    public sealed class MultiviewWindowItem : INotifyPropertyChanged
    {
        private string _shortName = "";

        public MultiviewWindowItem(int index, ObservableCollection<DskSourceOption> sources)
        {
            Index = index;
            Sources = sources;
            Source = new KeySourceSelector(sources);
        }

        public int Index { get; }
        public ObservableCollection<DskSourceOption> Sources { get; }
        public KeySourceSelector Source { get; }
        public AudioToggle Meter { get; } = new();
        public AudioToggle Marker { get; } = new();
        public double Left { get; private set; }
        public double Top { get; private set; }
        public double Width { get; private set; }
        public double Height { get; private set; }
        public bool IsVisible { get; private set; }
        public bool IsBig { get; private set; }
        public bool IsSmall => !IsBig;
        /// <summary>
        /// The meter switch is shown for every window, large or small.
        /// </summary>
        public bool ShowMeter => true;
        /// <summary>Only the large windows carry a marker.</summary>
        public bool ShowMarker => IsBig;

        public string ShortName
        {
            get => _shortName;
            set
            {
                // The setter returns early when the value is unchanged, so reassigning the same
                // cached name raises no notification.
                if (_shortName == value) return;
                _shortName = value;
                OnPropertyChanged();
            }
        }

        internal void Place(double left, double top, double width, double height, bool visible, bool big)
        {
            (Left, Top, Width, Height, IsVisible, IsBig) = (left, top, width, height, visible, big);
            // IsSmall and ShowMarker have no setters of their own and depend on IsBig, so they are
            // raised along with the stored properties.
            foreach (var name in new[] { nameof(Left), nameof(Top), nameof(Width), nameof(Height), nameof(IsVisible), nameof(IsBig), nameof(IsSmall), nameof(ShowMarker) })
                OnPropertyChanged(name);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
