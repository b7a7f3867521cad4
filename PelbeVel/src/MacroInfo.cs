/*
 * Holds fixed slot data plus one changeable RunningIndex. Setting RunningIndex raises change
 * notices for itself and for IsRunning, so bound views can mark the slot that is running. All
 * display text uses the 1-based DisplayIndex.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelbeVel;

/// <summary>
/// A macro slot with a Name and Description.
/// Index is the 0-based slot displayed one-based in the UI.
/// </summary>
public sealed class MacroInfo : INotifyPropertyChanged
{
    public int Index { get; }
    public string Name { get; }
    public string Description { get; }
    /// <summary>One-based slot number shown in the UI.</summary>
    public int DisplayIndex => Index + 1;

    private int _runningIndex = -1;
    /// <summary>Slot index currently running; -1 when idle.</summary>
    public int RunningIndex
    {
        get => _runningIndex;
        set
        {
            // Returning early on an unchanged value avoids redundant notifications.
            if (_runningIndex == value) return;
            _runningIndex = value;
            OnPropertyChanged();
            // IsRunning is computed from RunningIndex, so it gets no notice of its own unless it
            // is raised here.
            OnPropertyChanged(nameof(IsRunning));
        }
    }
    public bool IsRunning => Index == RunningIndex;

    public MacroInfo(int index, string name, string description = "")
    {
        Index = index;
        Name = name;
        Description = description;
    }

    /// <summary>Multi-line tooltip shown on hover over a macro slot button.</summary>
    public string ToolTipText =>
        (string.IsNullOrEmpty(Name) ? $"Macro {DisplayIndex}" : $"Macro {DisplayIndex}: {Name}")
        + (string.IsNullOrWhiteSpace(Description) ? "" : "\n" + Description)
        + "\nRight-click: Edit / Delete";

    /// <summary>
    /// Index 0 with an empty Name gives "1".
    /// </summary>
    public override string ToString() =>
        string.IsNullOrEmpty(Name) ? $"{DisplayIndex}" : $"{DisplayIndex}: {Name}";

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName supplies "RunningIndex" when this is called from that setter.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
