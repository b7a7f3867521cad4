/*
 * Holds one source's color space choice. The given option names are copied into Options once and
 * the selector picks among them. IsVisible raises a change notice only when its value actually
 * changes, so the view can show or hide the row.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace PelbeVel;

/// <summary>
/// Color space choice for one source; the row can be shown or hidden.
/// </summary>
public sealed class ColorSpaceRow : INotifyPropertyChanged
{
    private bool _isVisible;

    public int SourceId { get; }
    public string Name { get; }
    public ObservableCollection<string> Options { get; } = new();
    public KeyChoiceSelector Choice { get; }

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            // Assigning the current value raises no notice.
            if (_isVisible == value)
                return;
            _isVisible = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
        }
    }

    public ColorSpaceRow(int sourceId, string name, IEnumerable<string> options)
    {
        SourceId = sourceId;
        Name = name;
        foreach (var option in options)
            Options.Add(option);
        Choice = new KeyChoiceSelector(Options);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
