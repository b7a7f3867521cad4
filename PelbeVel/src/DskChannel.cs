/*
 * One downstream key: the fill and key sources, premultiply, invert, clip and gain of a luma key,
 * plus the mask, size and position every key layout has. The source selectors are also offered as
 * the option lists and selected options the DSK window's combo boxes bind to.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace PelbeVel;

public sealed class DskChannel : KeyTypeSettings, INotifyPropertyChanged
{
    public DskChannel( int index, ObservableCollection<DskSourceOption> fillSources, ObservableCollection<DskSourceOption> keySources )
        : base( fillSources, hasResize: true )
    {
        Index = index;
        // Index is zero-based and the label one-based, so index 0 reads "DSK 1".
        Label = $"DSK {index + 1}";
        KeySource = new( keySources );
        Clip = new( "Clip", "%", 0, 100 );
        Gain = new( "Gain", "%", 0, 100 );
        ControlParameters = new[] { Clip, Gain };
        FillSource.PropertyChanged += ( _, _ ) => PropertyChanged?.Invoke( this, new( nameof( FillSourceOption ) ) );
        KeySource.PropertyChanged += ( _, _ ) => PropertyChanged?.Invoke( this, new( nameof( KeySourceOption ) ) );
    }

    public int Index { get; }
    public string Label { get; }
    public KeySourceSelector KeySource { get; }
    public AudioToggle PreMultiplied { get; } = new();
    public AudioToggle Invert { get; } = new();
    public AudioParam Clip { get; }
    public AudioParam Gain { get; }
    public IReadOnlyList<AudioParam> ControlParameters { get; }

    public ObservableCollection<DskSourceOption> FillSources => FillSource.Options;
    public ObservableCollection<DskSourceOption> KeySources => KeySource.Options;

    public DskSourceOption? FillSourceOption
    {
        get => FillSource.SelectedOption;
        set => FillSource.SelectedOption = value;
    }

    public DskSourceOption? KeySourceOption
    {
        get => KeySource.SelectedOption;
        set => KeySource.SelectedOption = value;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
