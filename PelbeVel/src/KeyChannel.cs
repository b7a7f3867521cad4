/*
 * Represents one key's channel: its four per-type settings objects, built from the owner's shared
 * source and pattern collections, plus its selected type and selection flag. A type chosen through
 * TypeIndex is queued back to the owner with QueueKeyType. SetTypeFromRemote sets the same
 * property with a flag raised, so nothing is queued for a change that came from outside.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelbeVel;

public sealed class KeyChannel : INotifyPropertyChanged
{
    public KeyChannel( KeySettingsViewModel owner, int index, bool hasWipePosition )
    {
        _owner = owner;
        Index = index;
        // Index is zero-based and the label one-based, so index 0 reads "KEY 1".
        Label = $"KEY {index + 1}";
        Luma = new( owner.LumaFillSources, owner.LumaKeySources );
        Chroma = new( owner.ChromaFillSources );
        Pattern = new( owner.PatternFillSources, owner.WipePatterns, hasWipePosition );
        Pip = new( owner.PipFillSources );
    }

    public int Index { get; }
    public string Label { get; }
    public LumaKeySettings Luma { get; }
    public ChromaKeySettings Chroma { get; }
    public PatternKeySettings Pattern { get; }
    public PipKeySettings Pip { get; }

    public static readonly string[] TypeNames = { "Luma", "Chroma", "Pattern", "PIP" };
    public IReadOnlyList<string> TypeOptions => TypeNames;

    // The editor's type tabs: the current type is marked "●"; selecting another
    // tab queues it as the new type to send.
    public int TypeIndex
    {
        get => _typeIndex;
        set
        {
            // Out-of-range and unchanged values are ignored, so picking the current tab again
            // neither notifies nor queues.
            if( value < 0 || value >= TypeNames.Length || value == _typeIndex ) return;
            _typeIndex = value;
            OnTypeChanged();
            if( !_suppressTypeEvent ) _owner.QueueKeyType( this );
        }
    }

    /// <summary>
    /// Starts at -1, so until a type is set TypeName is empty, no header carries the marker, and
    /// any valid first value counts as a change.
    /// </summary>
    private int _typeIndex = -1;

    public string TypeName => _typeIndex < 0 ? "" : TypeNames[_typeIndex];
    public string LumaHeader => Header( 0 );
    public string ChromaHeader => Header( 1 );
    public string PatternHeader => Header( 2 );
    public string PipHeader => Header( 3 );
    private string Header( int type ) => (type == _typeIndex ? "● " : "") + TypeNames[type];

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if( _isSelected == value ) return;
            _isSelected = value;
            OnPropertyChanged();
        }
    }

    // Set TypeIndex from a remote change, without queueing a command back.
    public void SetTypeFromRemote( string typeName )
    {
        // Matching ignores case, so "pip" selects index 3; an unknown name leaves the type as it
        // was.
        var typeIndex = Array.FindIndex( TypeNames, t => string.Equals( t, typeName, StringComparison.OrdinalIgnoreCase ) );
        if( typeIndex < 0 ) return;
        _suppressTypeEvent = true;
        try
        {
            TypeIndex = typeIndex;
        }
        finally
        {
            // The finally clears the flag even if a handler throws, so later user changes still
            // queue.
            _suppressTypeEvent = false;
        }
    }

    private void OnTypeChanged()
    {
        // Every header is re-announced because the marker moves from the old type's header to the
        // new one's.
        OnPropertyChanged( nameof( TypeIndex ) );
        OnPropertyChanged( nameof( TypeName ) );
        OnPropertyChanged( nameof( LumaHeader ) );
        OnPropertyChanged( nameof( ChromaHeader ) );
        OnPropertyChanged( nameof( PatternHeader ) );
        OnPropertyChanged( nameof( PipHeader ) );
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged( [CallerMemberName] string name = null ) => PropertyChanged?.Invoke( this, new( name ) );

    private readonly KeySettingsViewModel _owner;

    private bool _isSelected;
    private bool _suppressTypeEvent;
}
