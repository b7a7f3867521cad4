/*
 * One camera of the PTZ window (0..9 on the wire; 7..9 are the HDMI-scaling windows). PtzViewModel
 * sets Name from ptzInfo, IsActive from the device's ptzSelect and IsSelected from the panel's own
 * choice; the camera buttons of the panel, matrix and classic views bind the labels derived here.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelbeVel;

public sealed class PtzCameraButton : INotifyPropertyChanged
{
    private string _name = "";
    private bool _isActive;
    private bool _isSelected;

    public PtzCameraButton(int index) => Index = index;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Zero-based camera index, as sent in ptzSelect.</summary>
    public int Index { get; }

    /// <summary>Cameras from PtzViewModel.FirstScalingCamera on are HDMI-scaling windows.</summary>
    public bool IsScaling => Index >= PtzViewModel.FirstScalingCamera;

    /// <summary>One-based label, e.g. index 2 gives "Cam 3".</summary>
    public string Label => $"Cam {Index + 1}";

    /// <summary>Second line under a scaling window's label, e.g. index 8 gives "Scaling 2".</summary>
    public string SubLabel => IsScaling ? $"Scaling {Index - PtzViewModel.FirstScalingCamera + 1}" : "";

    /// <summary>Camera name reported by ptzInfo; "" when the device has none.</summary>
    public string Name
    {
        get => _name;
        set
        {
            if (_name == (value ?? "")) return;
            _name = value ?? "";
            Changed();
            Changed(nameof(Caption));
            Changed(nameof(HasCaption));
            Changed(nameof(VuTooltip));
            Changed(nameof(Tooltip));
        }
    }

    /// <summary>The line shown under the label: the camera name.</summary>
    public string Caption => _name;
    public bool HasCaption => _name.Length > 0;

    /// <summary>The device's selected camera (ptzSelect).</summary>
    public bool IsActive
    {
        get => _isActive;
        set { if (_isActive != value) { _isActive = value; Changed(); } }
    }

    /// <summary>The panel's target camera; the classic view shows it as "preview" until Connect.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set { if (_isSelected != value) { _isSelected = value; Changed(); Changed(nameof(IsPreview)); } }
    }

    public bool IsPreview => _isSelected;

    /// <summary>E.g. "Cam 1 · Studio left", or "Cam 8 · Scaling 1" for a scaling window.</summary>
    public string VuTooltip => IsScaling ? $"{Label} · {SubLabel}" : HasCaption ? $"{Label} · {Caption}" : Label;
    public string Tooltip => VuTooltip;

    private void Changed([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
