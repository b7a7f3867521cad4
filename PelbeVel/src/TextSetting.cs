/*
 * One text value of a settings page, such as a device name, a stream URL or a port. The box edits
 * Text; the device's value is kept apart, so IsDirty tells an unsent edit and Revert drops it.
 * Commit accepts the text and raises UserChanged, which a ProtocolBinder turns into a "set";
 * SetFromRemote takes the device's value and never raises it. A shown prefix (rtmp://) is stripped
 * from what comes in and, with SendsPrefix, put back in front of what goes out.
 */
using System.ComponentModel;
using System.Globalization;

namespace PelbeVel;

public sealed class TextSetting : INotifyPropertyChanged
{
    private string _text = "";
    /// <summary>The value last reported by the device or last committed.</summary>
    private string _accepted = "";

    public TextSetting(string label, bool editable)
    {
        Label = label;
        Editable = editable;
    }

    public string Label { get; }
    /// <summary>The flag the creator passes; the binding does not depend on it.</summary>
    public bool Editable { get; }
    /// <summary>Protocol id of the value, for owners that bind a list of fields.</summary>
    public string Id { get; init; } = "";
    public string Placeholder { get; init; } = "";
    /// <summary>Longest text allowed; 0 means no limit.</summary>
    public int MaxLength { get; init; }
    public string Prefix { get; init; } = "";
    public bool HasPrefix => Prefix.Length > 0;
    public bool SendsPrefix { get; init; }
    /// <summary>The device accepts an empty value for it.</summary>
    public bool Clearable { get; init; }
    public bool Required { get; init; }
    /// <summary>When set, the text must be a whole number in this range and goes out as a number.</summary>
    public (int Min, int Max)? NumericRange { get; init; }
    /// <summary>When true, a device value arriving during an unsent edit does not replace the edit.</summary>
    public bool HoldsLocalEdits { get; set; }

    public event Action? UserChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

    public string Text
    {
        get => _text;
        set
        {
            value ??= "";
            if (_text == value) return;
            _text = value;
            Raise(nameof(Text));
            Raise(nameof(IsDirty));
            Raise(nameof(IsInvalid));
        }
    }

    public bool IsDirty => _text != _accepted;

    public bool IsInvalid
    {
        get
        {
            string text = _text.Trim();
            if (text.Length == 0) return Required;
            if (MaxLength > 0 && _text.Length > MaxLength) return true;
            return NumericRange is { } range &&
                   !(int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n >= range.Min && n <= range.Max);
        }
    }

    /// <summary>
    /// Accepts the text and raises UserChanged. Without force, an unchanged or invalid text is not
    /// committed; force commits it anyway (used to send an empty value).
    /// </summary>
    public void Commit(bool force)
    {
        if (!force && (!IsDirty || IsInvalid)) return;
        _accepted = _text;
        Raise(nameof(IsDirty));
        UserChanged?.Invoke();
    }

    /// <summary>Commits the setting held in the Tag of the control that raised an event.</summary>
    public static void CommitFrom(object sender)
    {
        if (sender is Avalonia.Controls.Control { Tag: TextSetting setting })
            setting.Commit(false);
    }

    public void Revert() => Text = _accepted;

    /// <summary>Takes the device's value; an unsent edit stays when HoldsLocalEdits is set.</summary>
    public void SetFromRemote(string text)
    {
        if (HasPrefix && text.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            text = text.Substring(Prefix.Length);
        bool keepEdit = HoldsLocalEdits && IsDirty;
        _accepted = text;
        if (!keepEdit) Text = text;
        Raise(nameof(IsDirty));
    }

    /// <summary>The value as a JSON token: a number for a numeric setting, else a string.</summary>
    public string ToProtocolValue()
    {
        string text = _text.Trim();
        if (NumericRange != null && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
            return n.ToString(CultureInfo.InvariantCulture);
        return ProtocolBinder.QuoteJson(SendsPrefix && text.Length > 0 ? Prefix + text : text);
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
