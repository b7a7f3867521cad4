/*
 * Models which source each physical fader is assigned to. It has fixed choice records and one
 * bindable row per fader that holds the current choice. Every row keeps the panel's collection of
 * choices by reference. Setting a row's choice raises change notices for both the choice and its
 * numeric ID. The ID is null for no choice or the not-assigned entry.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelbeVel;

/// <summary>
/// A single choice the operator can slot a fader onto.
///
/// Carries both the friendly name (rendered in the combo) AND the typed identity
/// (SourceId + Kind). The combo box shows DisplayName; on selection the panel reads
/// SourceId & Kind.
/// </summary>
public sealed class FaderSourceItem
{
    /// <summary>
    /// Reserved numeric ID that means "this fader isn't mapped to anything."
    /// </summary>
    public const int NotAssignedSentinel = -1;

    public int            SourceId    { get; }
    public string         DisplayName { get; }
    public FaderSourceKind Kind       { get; }

    public FaderSourceItem(int sourceId, string displayName, FaderSourceKind kind)
    {
        SourceId    = sourceId;
        DisplayName = displayName;
        Kind        = kind;
    }

    /// <summary>
    /// Not-assigned is decided by Kind alone, never by SourceId.
    /// </summary>
    public bool IsNotAssigned => Kind == FaderSourceKind.NotAssigned;

    /// <summary>
    /// A combo without an item template shows the friendly name through this.
    /// </summary>
    public override string ToString() => DisplayName;
}

/// <summary>
/// One fader row in the mapping panel. Surfaces:
///   • Label           — what to render for the fader ("Fader 1", "Fader 2", ...)
///   • AvailableSources — the list to populate the dropdown with (shared reference to
///                        the panel's list)
///   • SelectedSource  — the operator's choice for this fader.
/// </summary>
public sealed class FaderMappingItem : INotifyPropertyChanged
{
    /// <summary>
    /// Stays null until a choice is first set, and SelectedSourceId and SelectedKind both handle
    /// that null.
    /// </summary>
    private FaderSourceItem _selectedSource = null!;

    public int    FaderNumber { get; }
    public string Label       => $"Fader {FaderNumber}";

    public ObservableCollection<FaderSourceItem> AvailableSources { get; }

    public FaderSourceItem SelectedSource
    {
        get => _selectedSource;
        set
        {
            // Comparison is by reference, so a different instance with identical values still
            // counts as a change, while setting the same instance again raises nothing.
            if (!ReferenceEquals(_selectedSource, value))
            {
                _selectedSource = value;
                OnPropertyChanged();
                // SelectedSourceId is computed from the field and has no notice of its own, so
                // bindings to it refresh only through this call.
                OnPropertyChanged(nameof(SelectedSourceId));
            }
        }
    }

    /// <summary>
    /// The numeric SourceId of the current choice. Null when there is no choice or the
    /// choice is the "(not assigned)" entry.
    /// </summary>
    public int? SelectedSourceId =>
        _selectedSource is { IsNotAssigned: false } s ? s.SourceId : null;

    /// <summary>The kind of the selected option; NotAssigned when nothing is selected.</summary>
    public FaderSourceKind SelectedKind => _selectedSource?.Kind ?? FaderSourceKind.NotAssigned;

    public FaderMappingItem(int faderNumber, ObservableCollection<FaderSourceItem> sharedSources)
    {
        FaderNumber      = faderNumber;
        // Kept as the same reference, so edits to the panel's list appear in every row's dropdown.
        AvailableSources = sharedSources;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
