/*
 * A check box view model with a fixed index, a checked state and an enabled state. Both states
 * raise PropertyChanged only when the value actually changes.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Media;

namespace PelbeVel;

/// <summary>A check box that can be disabled.</summary>
public class ToggleViewModel : INotifyPropertyChanged
{
    private bool _isChecked;
    public ToggleViewModel(int index) => Index = index;
    public int Index { get; }
    public bool IsChecked { get => _isChecked;
        set { if (_isChecked != value) { _isChecked = value; OnPropertyChanged(nameof(IsChecked)); } }
    }
    /// <summary>
    /// Toggles start enabled and are disabled only by setting this to false.
    /// </summary>
    private bool _isEnabled = true;
    public bool IsEnabled { get => _isEnabled;
        set { if (_isEnabled != value) { _isEnabled = value; OnPropertyChanged(nameof(IsEnabled)); } }
    }
    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string name = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
