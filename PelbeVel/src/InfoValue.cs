/*
 * A read-only line of a settings page: a fixed label and the value the device last reported.
 */
using System.ComponentModel;

namespace PelbeVel;

public sealed class InfoValue : INotifyPropertyChanged
{
    private string _value = "";

    public InfoValue(string label) => Label = label;

    public string Label { get; }

    public string Value
    {
        get => _value;
        set
        {
            if (_value == value) return;
            _value = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
