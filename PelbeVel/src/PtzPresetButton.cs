/*
 * One preset slot of the active camera in the PTZ window. PtzViewModel sets Name (the local name
 * kept in PtzSettingsStore), IsSaved (bit set in the camera's ptzPreset mask), IsApplied, IsLastRun
 * and IsSelected; the preset buttons of the panel and classic views bind the values derived here.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelbeVel;

public sealed class PtzPresetButton : INotifyPropertyChanged
{
    private string _name = "";
    private bool _isSaved;
    private bool _isApplied;
    private bool _isLastRun;
    private bool _isSelected;

    public PtzPresetButton(int index) => Index = index;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Zero-based preset index, as sent in ptzPresetRun and ptzPresetRecord.</summary>
    public int Index { get; }

    /// <summary>One-based label, e.g. index 0 gives "Preset 1".</summary>
    public string Label => $"Preset {Index + 1}";

    public string Name
    {
        get => _name;
        set
        {
            if (_name == (value ?? "")) return;
            _name = value ?? "";
            Changed();
            Changed(nameof(HasName));
            Changed(nameof(VuName));
            Changed(nameof(VuTooltip));
            Changed(nameof(Tooltip));
        }
    }

    public bool HasName => _name.Length > 0;

    /// <summary>The name line of a panel button: the name, or a dash for an unnamed slot.</summary>
    public string VuName => HasName ? _name : "—";

    /// <summary>The camera has a stored position in this slot.</summary>
    public bool IsSaved
    {
        get => _isSaved;
        set
        {
            if (_isSaved == value) return;
            _isSaved = value;
            Changed();
            Changed(nameof(IsVuSaved));
            Changed(nameof(IsEmpty));
            Changed(nameof(VuTooltip));
            Changed(nameof(Tooltip));
        }
    }

    public bool IsVuSaved => _isSaved;
    public bool IsEmpty => !_isSaved;

    /// <summary>A scaling window's applied preset.</summary>
    public bool IsApplied
    {
        get => _isApplied;
        set { if (_isApplied != value) { _isApplied = value; Changed(); } }
    }

    /// <summary>The preset last run or stored on the active camera.</summary>
    public bool IsLastRun
    {
        get => _isLastRun;
        set { if (_isLastRun != value) { _isLastRun = value; Changed(); } }
    }

    /// <summary>The classic view's target slot for Add, Save and Run.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set { if (_isSelected != value) { _isSelected = value; Changed(); } }
    }

    /// <summary>E.g. "Run Preset 2 (Door)" or "Preset 3 is empty: arm Store, then click to record".</summary>
    public string VuTooltip => !_isSaved ? $"{Label} is empty: arm Store, then click to record"
        : HasName ? $"Run {Label} ({_name})" : $"Run {Label}";
    public string Tooltip => VuTooltip;

    private void Changed([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
