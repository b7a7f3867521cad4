/*
 * One media player on the settings page: its type (chosen from the types the device lists for it)
 * and, for the Still type, the still it shows. IsStill and IsBrowser follow the chosen type, so the
 * page shows the still picker or the browser URL only where they apply.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace PelbeVel;

public sealed class MediaPlayerSlot : INotifyPropertyChanged
{
    public MediaPlayerSlot(int index, ObservableCollection<DskSourceOption> stills)
    {
        Index = index;
        Type = new KeyChoiceSelector(Types);
        Still = new KeySourceSelector(stills);
        Type.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(KeyChoiceSelector.SelectedItem)) return;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsStill)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsBrowser)));
        };
    }

    public int Index { get; }
    public string Title => $"Media Player {Index + 1}";
    public ObservableCollection<string> Types { get; } = new();
    public KeyChoiceSelector Type { get; }
    public KeySourceSelector Still { get; }
    /// <summary>True once the device has reported this player; changes are sent only then.</summary>
    public bool IsLoaded { get; set; }
    /// <summary>The still last shown, sent again when Still has no selection.</summary>
    public int LastStill { get; set; }
    public bool IsStill => string.Equals(Type.SelectedItem, "Still", StringComparison.OrdinalIgnoreCase);
    public bool IsBrowser => string.Equals(Type.SelectedItem, "Browser", StringComparison.OrdinalIgnoreCase);

    public event PropertyChangedEventHandler? PropertyChanged;
}
