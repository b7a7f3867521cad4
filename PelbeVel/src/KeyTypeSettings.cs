/*
 * Holds the control values for each of the four key types. The abstract base builds what every
 * type shares: a fill source selector over the collection it is given, an optional resize toggle,
 * and mask, size and position parameters grouped into lists. Each subclass adds its own controls.
 * The virtual sample and wipe members return null in the base, and the chroma and pattern types
 * override them, so code holding only the base type finds null wherever a type lacks that control.
 * ChromaKeySettings also keeps a last reported colour that callers push in through
 * SetCurrentColor.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

using Avalonia.Media;

namespace PelbeVel;

// Control values shared by all four key types:
// mask region, fill (and, via LumaKeySettings, key) source, size and position.
public abstract class KeyTypeSettings : IKeyLayout
{
    protected KeyTypeSettings( ObservableCollection<DskSourceOption> fillSources, bool hasResize )
    {
        FillSource = new( fillSources );
        // Resize stays null for types built with hasResize false; among these types only
        // PipKeySettings does so, which makes HasResize false for it.
        Resize = hasResize ? new AudioToggle() : null;
        MaskHStart = new( "H Start", "%", 0, 100 );
        MaskHEnd = new( "H End", "%", 0, 100 );
        MaskVStart = new( "V Start", "%", 0, 100 );
        MaskVEnd = new( "V End", "%", 0, 100 );
        Size = new( "Size", "%", 7, 100 );
        XPosition = new( "X Position", "", -16, 16, 2, 0.1 ) { DefaultValue = 0 };
        YPosition = new( "Y Position", "", -9, 9, 2, 0.1 ) { DefaultValue = 0 };
        // The grouped lists must be built after the parameters are assigned, or they would hold
        // nulls.
        MaskParameters = new[] { MaskHStart, MaskHEnd, MaskVStart, MaskVEnd };
        SizeParameters = new[] { Size, XPosition, YPosition };
    }

    public KeySourceSelector FillSource { get; }
    public AudioToggle? Resize { get; }
    public bool HasResize => Resize != null;

    public AudioToggle MaskEnable { get; } = new();
    public AudioParam MaskHStart { get; }
    public AudioParam MaskHEnd { get; }
    public AudioParam MaskVStart { get; }
    public AudioParam MaskVEnd { get; }
    public AudioParam Size { get; }
    public AudioParam XPosition { get; }
    public AudioParam YPosition { get; }
    public IReadOnlyList<AudioParam> MaskParameters { get; }
    public IReadOnlyList<AudioParam> SizeParameters { get; }
    /// <summary>
    /// The base returns null for all five; ChromaKeySettings overrides the sample members and
    /// PatternKeySettings the wipe members.
    /// </summary>
    public virtual AudioToggle? SampleEnable => null;
    public virtual AudioParam? SampleX => null;
    public virtual AudioParam? SampleY => null;
    public virtual AudioParam? WipeX => null;
    public virtual AudioParam? WipeY => null;
}

public sealed class LumaKeySettings : KeyTypeSettings
{
    public LumaKeySettings( ObservableCollection<DskSourceOption> fillSources, ObservableCollection<DskSourceOption> keySources )
        : base( fillSources, hasResize: true )
    {
        // Luma is the only type with a second, separate key source selector, built over its own
        // collection.
        KeySource = new( keySources );
        PreMultiplied = new();
        Clip = new( "Clip", "%", 0, 100 );
        Gain = new( "Gain", "%", 0, 100 );
        Invert = new();
        // Only Clip and Gain are grouped; PreMultiplied and Invert are toggles exposed on their
        // own.
        ControlParameters = new[] { Clip, Gain };
    }

    public KeySourceSelector KeySource { get; }
    public AudioToggle PreMultiplied { get; }
    public AudioParam Clip { get; }
    public AudioParam Gain { get; }
    public AudioToggle Invert { get; }
    public IReadOnlyList<AudioParam> ControlParameters { get; }
}

public sealed class ChromaKeySettings : KeyTypeSettings, INotifyPropertyChanged
{
    public ChromaKeySettings( ObservableCollection<DskSourceOption> fillSources ) : base( fillSources, hasResize: true )
    {
        SampleXParam = new( "Sample X", "", -16, 16, 2, 0.1 );
        SampleYParam = new( "Sample Y", "", -9, 9, 2, 0.1 );
        Foreground = new( "Foreground", "%", 0, 100 );
        Background = new( "Background", "%", 0, 100 );
        KeyEdge = new( "Key Edge", "%", 0, 100 );
        SampleParameters = new[] { SampleXParam, SampleYParam };
        ChromaParameters = new[] { Foreground, Background, KeyEdge };
    }

    public AudioToggle Sample { get; } = new();
    public AudioParam SampleXParam { get; }
    public AudioParam SampleYParam { get; }
    public AudioParam Foreground { get; }
    public AudioParam Background { get; }
    public AudioParam KeyEdge { get; }
    public IReadOnlyList<AudioParam> SampleParameters { get; }
    public IReadOnlyList<AudioParam> ChromaParameters { get; }
    /// <summary>
    /// These overrides expose the chroma sample controls through the base members, so code holding
    /// a KeyTypeSettings sees them without knowing the subclass.
    /// </summary>
    public override AudioToggle? SampleEnable => Sample;
    public override AudioParam? SampleX => SampleXParam;
    public override AudioParam? SampleY => SampleYParam;

    /// <summary>
    /// Until SetCurrentColor is first called the colour is transparent and the text is empty.
    /// </summary>
    private IBrush _currentColor = Brushes.Transparent;
    private string _currentColorText = "";
    public IBrush CurrentColor => _currentColor;
    public string CurrentColorText => _currentColorText;

    public void SetCurrentColor( double red, double green, double blue )
    {
        // Channel values are clamped to 0-255 and rounded, so 12.6 becomes 13 and 300 becomes 255.
        static byte ToByte( double value ) => (byte)Math.Round( Math.Clamp( value, 0.0, 255.0 ) );

        _currentColor = new SolidColorBrush( Color.FromRgb( ToByte( red ), ToByte( green ), ToByte( blue ) ) );
        // Invariant formatting with no decimals keeps the text the same under every culture; a red
        // of 12.6 shows as "R 13".
        _currentColorText = FormattableString.Invariant( $"R {red:0}  G {green:0}  B {blue:0}" );
        // Both notifications are raised only after both fields are updated, so a listener for
        // either reads a matching brush and text.
        PropertyChanged?.Invoke( this, new( nameof( CurrentColor ) ) );
        PropertyChanged?.Invoke( this, new( nameof( CurrentColorText ) ) );
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed class PatternKeySettings : KeyTypeSettings
{
    private readonly bool _hasWipePosition;

    public PatternKeySettings( ObservableCollection<DskSourceOption> fillSources, ObservableCollection<string> wipePatterns, bool hasWipePosition )
        : base( fillSources, hasResize: true )
    {
        // The wipe position parameters are always created, but WipeX and WipeY hand them out only
        // when this flag was set.
        _hasWipePosition = hasWipePosition;
        WipePattern = new( wipePatterns );
        WipeSize = new( "Wipe Size", "%", 1, 100 );
        WipeXParam = new( "Wipe X", "", -16, 16 );
        WipeYParam = new( "Wipe Y", "", -9, 9 );
        Symmetry = new( "Symmetry", "%", 0, 100 );
        Softness = new( "Softness", "%", 0, 100 );
        BorderWidth = new( "Border Width", "", 0, 31 );
        // Only the hue parameter turns on ShowHueScale; saturation and brightness are plain
        // percentages matching the KeyColors scales.
        BorderColor = new( new( "Hue", "°", 0, 359 ) { ShowHueScale = true }, new( "Saturation", "%", 0, 100 ), new( "Brightness", "%", 0, 100 ) );
    }

    public AudioToggle BorderEnable { get; } = new();
    public KeyChoiceSelector WipePattern { get; }
    public AudioParam WipeSize { get; }
    public AudioParam WipeXParam { get; }
    public AudioParam WipeYParam { get; }
    public AudioParam Symmetry { get; }
    public AudioParam Softness { get; }
    public AudioParam BorderWidth { get; }
    public KeyBorderColor BorderColor { get; }
    public override AudioParam? WipeX => _hasWipePosition ? WipeXParam : null;
    public override AudioParam? WipeY => _hasWipePosition ? WipeYParam : null;
}

public sealed class PipKeySettings : KeyTypeSettings
{
    public PipKeySettings( ObservableCollection<DskSourceOption> fillSources ) : base( fillSources, hasResize: false )
    {
        BorderWidth = new( "Border Width", "", 0, 31 );
        // Same border colour construction as the pattern key; PIP has border settings but no wipe
        // controls and no resize toggle.
        BorderColor = new( new( "Hue", "°", 0, 359 ) { ShowHueScale = true }, new( "Saturation", "%", 0, 100 ), new( "Brightness", "%", 0, 100 ) );
    }

    public AudioToggle BorderEnable { get; } = new();
    public AudioParam BorderWidth { get; }
    public KeyBorderColor BorderColor { get; }
}
