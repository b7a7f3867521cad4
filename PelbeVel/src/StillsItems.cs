/*
 * Holds the bindable state behind the stills panel: storage folders, the images in them, the
 * numbered still memory slots and the player tiles. Each class raises PropertyChanged in its
 * setters, and also for every computed property that reads the changed field, so the bound
 * brushes, sizes and texts refresh together. A player tile mirrors one still slot. Set subscribes
 * the tile to that slot's PropertyChanged and re-raises the tile's content properties on each slot
 * change, until another slot is given or Detach unsubscribes. The browser switch tells changes
 * applied by Set apart from the user's, so only the user's changes reach BrowserToggled.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace PelbeVel
{
    /// <summary>
    /// A folder in the GoStream Stills memory.
    /// </summary>
    public class StillsStorageItem : INotifyPropertyChanged
    {
        private bool _isSelected;

        /// <summary>
        /// Plain auto-property without change notice; DisplayName and ImagesPath are recomputed
        /// from it on every read.
        /// </summary>
        public string FolderName { get; set; } = string.Empty;
        public string DisplayName => FolderName;

        /// <summary>
        /// The path of the folder's images directory ("/vu1/images").
        /// </summary>
        public string ImagesPath => "/" + FolderName + "/images";

        public bool IsSelected
        {
            get => _isSelected;
            // Raises on every assignment, even when the value stays the same.
            set { _isSelected = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this without
        /// arguments.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public class StillsImageItem : INotifyPropertyChanged
    {
        private double _tileWidth = 132;

        private static readonly IBrush _tileBorder = new SolidColorBrush(Color.Parse("#3F3F46"));
        private static readonly IBrush _selectedTileBorder = new SolidColorBrush(Color.Parse("#22D3EE"));

        private Bitmap? _thumbnail;
        private bool _isSelected;

        /// <summary>Device path "/mnt/vuN/images/...".</summary>
        public string DevicePath => "/mnt" + RemotePath;
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Source for both DevicePath and StorageName: "/vu1/images/a.png" splits, with empty
        /// entries dropped, into "vu1", "images" and "a.png", so StorageName is "vu1". An empty
        /// RemotePath yields no entries, so StorageName falls back to an empty string.
        /// </summary>
        public string RemotePath { get; set; } = string.Empty;
        public long SizeBytes { get; set; }

        /// <summary>The internal storage this image belongs to ("vu1".."vu4").</summary>
        public string StorageName =>
            RemotePath.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;

        public Bitmap? Thumbnail
        {
            get => _thumbnail;
            set { _thumbnail = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// The width of the tile.
        /// </summary>
        public double TileWidth
        {
            get => _tileWidth;
            // TileHeight is derived from the width, so it is raised too; the default width 132
            // gives a height of 130.
            set { _tileWidth = value; OnPropertyChanged(); OnPropertyChanged(nameof(TileHeight)); }
        }

        /// <summary>The inner tile height.</summary>
        public double TileHeight => _tileWidth - 2;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // The border brush and thickness both depend on this flag, so their notices
                // follow: 2 when selected, 1 otherwise.
                _isSelected = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(TileBorder));
                OnPropertyChanged(nameof(TileBorderThickness));
            }
        }

        public IBrush TileBorder => _isSelected ? _selectedTileBorder : _tileBorder;
        public Thickness TileBorderThickness => _isSelected ? new Thickness(2) : new Thickness(1);

        /// <summary>
        /// True for a folder item.
        /// </summary>
        public bool IsFolder { get; init; }

        /// <summary>
        /// Takes the extension without its dot, in upper case: "logo.jpeg" gives "JPEG", a name
        /// without an extension gives an empty text, and folders are always empty.
        /// </summary>
        public string TypeText => IsFolder ? "" : Path.GetExtension(Name).TrimStart('.').ToUpperInvariant();

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// One slot of the still memory.
    /// </summary>
    public class StillSlotItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Shown until slot data has been assigned.
        /// </summary>
        private string _shortName = "-";
        private string _toolTipText = "Empty";
        private double _tileWidth = 114;
        private bool _isLoaded;
        private Bitmap? _image;

        private static readonly IBrush _emptyBackground = new SolidColorBrush(Color.Parse("#252526"));
        private static readonly IBrush _loadedBackground = new SolidColorBrush(Color.Parse("#123A26"));
        private static readonly IBrush _emptyBorder = new SolidColorBrush(Color.Parse("#3F3F46"));
        private static readonly IBrush _loadedBorder = new SolidColorBrush(Color.Parse("#3C8F63"));

        /// <summary>The tile width; tiles follow the thumbnail's 16:9 ratio.</summary>
        public double TileWidth
        {
            get => _tileWidth;
            // TileHeight follows the width and is raised with it: width 114 gives round(64.125) +
            // 2 = 66, while width 64 gives 36 + 2 = 38, which the minimum lifts to 44.
            set { _tileWidth = value; OnPropertyChanged(); OnPropertyChanged(nameof(TileHeight)); }
        }

        /// <summary>The tile body height following the thumbnail's 16:9 ratio.</summary>
        public double TileHeight => Math.Max(44, Math.Round(_tileWidth * 9.0 / 16.0) + 2);

        /// <summary>
        /// The slot's still thumbnail.
        /// </summary>
        public Bitmap? Image
        {
            get => _image;
            // HasImage is derived from the image, so it is raised as well.
            set { _image = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasImage)); }
        }

        public bool HasImage => _image != null;

        /// <summary>Still name reported by the device.</summary>
        public string? CurrentName { get; set; }

        /// <summary>The name of the last uploaded image.</summary>
        public string? ImageName { get; set; }

        /// <summary>Provisional name of the slot after an upload.</summary>
        public string? ProvisionalName { get; set; }

        /// <summary>
        /// The image name this slot is expected to show.
        /// </summary>
        public string? ExpectedName { get; set; }

        public bool RecheckPending { get; set; }
        public int RecheckCount { get; set; }

        /// <summary>1-based slot number.</summary>
        public int Number { get; set; }

        /// <summary>0-based slot index.</summary>
        public int DeviceIndex => Number - 1;

        /// <summary>
        /// Two digits at least: slot 3 gives "03", slot 12 gives "12" and slot 100 gives "100".
        /// </summary>
        public string NumberText => Number.ToString("00");

        public string ShortName
        {
            get => _shortName;
            set { _shortName = value; OnPropertyChanged(); }
        }

        public string ToolTipText
        {
            get => _toolTipText;
            set { _toolTipText = value; OnPropertyChanged(); }
        }

        public bool IsLoaded
        {
            get => _isLoaded;
            set
            {
                // Background and BorderBrush switch between the empty and loaded brushes on this
                // flag.
                _isLoaded = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(Background));
                OnPropertyChanged(nameof(BorderBrush));
            }
        }

        public IBrush Background => _isLoaded ? _loadedBackground : _emptyBackground;
        public IBrush BorderBrush => _isLoaded ? _loadedBorder : _emptyBorder;

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// One player, shown as a player tile in the Stills panel. A player shows
    /// either a still (Type "Still", Source = still index) or another input.
    /// </summary>
    public class StillsPlayerItem : INotifyPropertyChanged
    {
        /// <summary>
        /// 0-based; the visible titles add one.
        /// </summary>
        public int Index { get; init; }

        public string Title => TitleOf(Index);

        /// <summary>
        /// Reads the current device type on each call, so the text can change without any notice
        /// here; RefreshTitle exists to push that change. Index 0 gives "GFX 1 Selection" or "Media
        /// Player 1".
        /// </summary>
        private static string TitleOf(int index)
            => DeviceCapabilities.Current.DeviceType == DeviceTypes.Full
                ? $"GFX {index + 1} Selection"
                : $"Media Player {index + 1}";

        /// <summary>
        /// Re-reads <see cref="Title"/> after the connected device changed its numbering.
        /// </summary>
        public void RefreshTitle()
        {
            // ToolTipText is built from TitleOf too, so it must be raised along with Title.
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(ToolTipText));
        }
        private StillSlotItem? _slot;
        /// <summary>
        /// Null until the first Set; CenterText and Caption check for that state.
        /// </summary>
        private string _type;
        private int _source;
        private double _viewHeight = 135;
        private bool _isDropTarget;

        private bool _browserOn;
        private bool _showBrowserToggle;
        /// <summary>
        /// True only while Set applies device state, so that BrowserOn does not raise
        /// BrowserToggled then.
        /// </summary>
        private bool _applyingRemote;

        private static readonly IBrush _viewBorder = new SolidColorBrush(Color.Parse("#3F3F46"));
        private static readonly IBrush _dropBorder = new SolidColorBrush(Color.Parse("#22D3EE"));

        public string Type => _type;
        public int Source => _source;
        /// <summary>
        /// The match ignores case, so "still" and "STILL" both count as a still source.
        /// </summary>
        public bool IsStill => string.Equals(_type, "Still", StringComparison.OrdinalIgnoreCase);

        /// <summary>The still slot driving this still player's thumbnail.</summary>
        public StillSlotItem? Slot => _slot;
        public bool IsBrowser => string.Equals(_type, "Browser", StringComparison.OrdinalIgnoreCase);

        /// <summary>The index of the last still source.</summary>
        public int LastStill { get; private set; }

        /// <summary>
        /// User switch of the browser input; raised when toggled manually.
        /// </summary>
        public event Action<StillsPlayerItem, bool>? BrowserToggled;

        public bool BrowserOn
        {
            get => _browserOn;
            set
            {
                // Unchanged values raise neither the property notice nor BrowserToggled.
                if (_browserOn == value)
                    return;

                _browserOn = value;
                OnPropertyChanged();

                // Only user switching reaches subscribers; switching applied from Set is silent.
                if (!_applyingRemote)
                    BrowserToggled?.Invoke(this, value);
            }
        }

        /// <summary>Remembers the last still source.</summary>
        public void RememberStill(int still)
        {
            // RaiseContent refreshes Caption, which shows LastStill + 1 in browser mode.
            LastStill = still;
            RaiseContent();
        }

        /// <summary>Whether the browser switch is shown.</summary>
        public bool ShowBrowserToggle
        {
            get => _showBrowserToggle;
            // Caption depends on whether the toggle is shown, so it is raised too.
            set { _showBrowserToggle = value; OnPropertyChanged(); OnPropertyChanged(nameof(Caption)); }
        }

        /// <param name="type">"Still" for a still, otherwise the input type.</param>
        /// <param name="source">The source index.</param>
        /// <param name="slot">The still slot driving the thumbnail.</param>
        public void Set(string type, int source, StillSlotItem? slot)
        {
            // Type and source are stored first because IsStill and IsBrowser read _type.
            _type = type;
            _source = source;
            // Only still sources update LastStill, so after a switch to another input it still
            // names the previous still.
            if (IsStill)
                LastStill = source;

            // The flag brackets this one assignment so the switch follows the device state without
            // raising BrowserToggled.
            _applyingRemote = true;
            BrowserOn = IsBrowser;
            _applyingRemote = false;

            // Resubscribes only for a different slot, so a repeated Set with the same slot does
            // not add a second handler.
            if (!ReferenceEquals(_slot, slot))
            {
                // Unhooks the old slot so that its changes stop refreshing this tile.
                if (_slot != null)
                    _slot.PropertyChanged -= OnSlotChanged;

                _slot = slot;

                if (_slot != null)
                    _slot.PropertyChanged += OnSlotChanged;
            }

            // Always raised, because type or source may change even while the slot stays the same.
            RaiseContent();
        }

        /// <summary>
        /// Leaves type and source as they are; after this, Image is null and slot changes no longer
        /// reach the tile, but no notice is raised.
        /// </summary>
        public void Detach()
        {
            if (_slot != null)
                _slot.PropertyChanged -= OnSlotChanged;

            _slot = null;
        }

        /// <summary>
        /// Any slot property change, whatever its name, refreshes all the derived content.
        /// </summary>
        private void OnSlotChanged(object? sender, PropertyChangedEventArgs e) => RaiseContent();

        /// <summary>
        /// None of these values are cached, so raising them makes bindings read fresh values from
        /// the current type, source and slot.
        /// </summary>
        private void RaiseContent()
        {
            OnPropertyChanged(nameof(Type));
            OnPropertyChanged(nameof(Image));
            OnPropertyChanged(nameof(HasImage));
            OnPropertyChanged(nameof(CenterText));
            OnPropertyChanged(nameof(HasBadge));
            OnPropertyChanged(nameof(BadgeText));
            OnPropertyChanged(nameof(Caption));
        }

        /// <summary>
        /// The still thumbnail of a still player, null for other sources.
        /// </summary>
        public Bitmap? Image => IsStill ? _slot?.Image : null;

        public bool HasImage => Image != null;

        /// <summary>Short center text: "-" without a source, the input type for other sources.</summary>
        public string CenterText => _type == null ? "-" : !IsStill ? _type : (_slot is { IsLoaded: true } ? _slot.ShortName : "Empty");

        public bool HasBadge => IsStill;
        /// <summary>
        /// Source 0 gives "01"; HasBadge decides whether it is shown.
        /// </summary>
        public string BadgeText => (_source + 1).ToString("00");

        public string Caption
        {
            get
            {
                // Checked in order: no type gives an empty caption, browser with the toggle shown
                // names LastStill + 1, any other non-still input shows its type, and a still shows
                // its slot name.
                if (_type == null)
                    return "";
                if (IsBrowser && _showBrowserToggle)
                    return $"Browser (switched off: Still {LastStill + 1})";
                if (!IsStill)
                    return _type;

                // Only a loaded slot gives a name, reduced to its file name: source 2 with
                // CurrentName "/vu1/images/logo.png" gives "Still 3: logo.png", while an unloaded
                // slot or a null name gives "Still 3: Empty".
                var name = _slot is { IsLoaded: true } ? Path.GetFileName(_slot.CurrentName ?? "") : "";
                return $"Still {(_source + 1)}: " + (string.IsNullOrEmpty(name) ? "Empty" : name);
            }
        }

        /// <summary>
        /// Names the titles of players 0 and 1, so it follows the device type like Title.
        /// </summary>
        public string ToolTipText
            => "Drag a slot of the GoStream Stills memory here, or Ctrl+click a slot " +
               $"(Ctrl+left click: {TitleOf(0)}, Ctrl+right click: {TitleOf(1)})";

        public double ViewHeight
        {
            get => _viewHeight;
            set { _viewHeight = value; OnPropertyChanged(); }
        }

        public bool IsDropTarget
        {
            get => _isDropTarget;
            set
            {
                // The drop border uses thickness 2 while a drag hovers, otherwise 1, so both
                // border properties are raised.
                _isDropTarget = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ViewBorder));
                OnPropertyChanged(nameof(ViewBorderThickness));
            }
        }

        public IBrush ViewBorder => _isDropTarget ? _dropBorder : _viewBorder;
        public Thickness ViewBorderThickness => _isDropTarget ? new Thickness(2) : new Thickness(1);

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
} // namespace
