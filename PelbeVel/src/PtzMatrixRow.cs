/*
 * The preset matrix of the PTZ window: one row per camera, one cell per preset slot. PtzViewModel
 * builds the rows once and refreshes every cell through Update; the cell buttons (PtzTemplates in
 * PtzWindow.CameraRow.cs) bind the flags and name, and their clicks read Camera and Preset back.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace PelbeVel;

public sealed class PtzMatrixRow
{
    public PtzMatrixRow(PtzCameraButton camera, int presetCount)
    {
        Camera = camera;
        Cells = Enumerable.Range(0, presetCount).Select(p => new PtzMatrixCell(camera.Index, p)).ToList();
    }

    /// <summary>The row's camera button (label, name, active state).</summary>
    public PtzCameraButton Camera { get; }

    public IReadOnlyList<PtzMatrixCell> Cells { get; }
}

public sealed class PtzMatrixCell : INotifyPropertyChanged
{
    public PtzMatrixCell(int camera, int preset)
    {
        Camera = camera;
        Preset = preset;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Zero-based camera and preset of the cell.</summary>
    public int Camera { get; }
    public int Preset { get; }

    public string Name { get; private set; } = "";
    public bool IsVuSaved { get; private set; }
    public bool IsEmpty => !IsVuSaved;
    /// <summary>The active camera's last preset.</summary>
    public bool IsCurrent { get; private set; }
    /// <summary>The last preset of a camera that is not the active one.</summary>
    public bool IsLast { get; private set; }
    public bool IsApplied { get; private set; }

    /// <summary>The name, or the one-based preset number for an unnamed slot.</summary>
    public string DisplayName => Name.Length > 0 ? Name : (Preset + 1).ToString();

    /// <summary>E.g. "Cam 2 · Preset 4 (Door)"; an empty slot says it can only be recorded.</summary>
    public string Tooltip => $"Cam {Camera + 1} · Preset {Preset + 1}"
        + (Name.Length > 0 ? $" ({Name})" : "") + (IsVuSaved ? "" : " · empty: arm Store to record");

    /// <summary>Sets every value at once and notifies only when something changed.</summary>
    public void Update(string name, bool saved, bool active, bool lastActive, bool applied)
    {
        if (Name == name && IsVuSaved == saved && IsCurrent == active && IsLast == lastActive && IsApplied == applied)
            return;
        Name = name;
        IsVuSaved = saved;
        IsCurrent = active;
        IsLast = lastActive;
        IsApplied = applied;
        // An empty name notifies every property, so bindings re-read them all.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}
