/*
 * Small modal colour picker built in code: hue, saturation and brightness sliders, a swatch, a
 * #RRGGBB box and OK/Cancel. The caller reads DialogResultOk and the picked colour once the dialog
 * has closed; ColorPickerDialog.Show wraps that for callers that only want the colour back.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace PelbeVel;

/// <summary>
/// Modal hue/saturation/brightness colour picker.
/// </summary>
public class ColorPickerWindow : Window
{
    /// <summary>Hue in degrees (0–359), saturation and brightness as fractions (0–1).</summary>
    public readonly record struct PickedHue(double Degrees, double Saturation, double Brightness);

    private readonly Slider _hue = new() { Minimum = 0, Maximum = 359 };
    private readonly Slider _saturation = new() { Minimum = 0, Maximum = 100 };
    private readonly Slider _brightness = new() { Minimum = 0, Maximum = 100 };
    private readonly Border _swatch = new() { Height = 40, CornerRadius = new CornerRadius(4), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };
    private readonly TextBox _hex = new() { Width = 100 };
    /// <summary>Set while the controls are written from code, so their change events do nothing.</summary>
    private bool _updating;

    /// <summary>True once the user closed the dialog with OK.</summary>
    public bool DialogResultOk { get; private set; }

    /// <summary>The picked colour as hue, saturation and brightness.</summary>
    public PickedHue Hue => new(_hue.Value, _saturation.Value / 100.0, _brightness.Value / 100.0);

    /// <summary>The picked colour, fully opaque.</summary>
    public Color SelectedColor => ((ISolidColorBrush)KeyColors.FromHsb(_hue.Value, _saturation.Value, _brightness.Value)).Color;

    public ColorPickerWindow(Window owner) : this(owner, Colors.White)
    {
    }

    public ColorPickerWindow(Window owner, Color initial)
    {
        Title = "Color";
        Width = 320;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // An always-on-top owner would otherwise cover its own dialog.
        Topmost = owner.Topmost;

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("80,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto"),
            Margin = new Thickness(12),
            RowSpacing = 8,
            ColumnSpacing = 8
        };
        AddRow(grid, 0, "Hue", _hue);
        AddRow(grid, 1, "Saturation", _saturation);
        AddRow(grid, 2, "Brightness", _brightness);
        AddRow(grid, 3, "Hex", _hex);
        _hex.HorizontalAlignment = HorizontalAlignment.Left;
        Grid.SetRow(_swatch, 4);
        Grid.SetColumnSpan(_swatch, 2);
        grid.Children.Add(_swatch);

        var ok = new Button { Content = "OK", Width = 80, IsDefault = true };
        var cancel = new Button { Content = "Cancel", Width = 80, IsCancel = true };
        ok.Click += (_, _) => { DialogResultOk = true; Close(); };
        cancel.Click += (_, _) => Close();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } };
        Grid.SetRow(buttons, 5);
        Grid.SetColumnSpan(buttons, 2);
        grid.Children.Add(buttons);
        Content = grid;

        SetColor(initial);
        foreach (var slider in new[] { _hue, _saturation, _brightness })
            slider.ValueChanged += (_, _) => { if (!_updating) ShowColor(updateHex: true); };
        _hex.TextChanged += (_, _) =>
        {
            // Only a complete colour such as #FF8000 moves the sliders; partial text is left alone.
            if (!_updating && Color.TryParse(_hex.Text, out var typed))
                SetColor(typed, updateHex: false);
        };
    }

    private static void AddRow(Grid grid, int row, string label, Control control)
    {
        var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(text, row);
        Grid.SetRow(control, row);
        Grid.SetColumn(control, 1);
        grid.Children.Add(text);
        grid.Children.Add(control);
    }

    private void SetColor(Color color, bool updateHex = true)
    {
        var (hue, saturation, brightness) = KeyColors.ToHsb(color);
        _updating = true;
        try
        {
            _hue.Value = hue;
            _saturation.Value = saturation;
            _brightness.Value = brightness;
        }
        finally
        {
            _updating = false;
        }
        ShowColor(updateHex);
    }

    private void ShowColor(bool updateHex)
    {
        var color = SelectedColor;
        _swatch.Background = new SolidColorBrush(color);
        if (!updateHex) return;
        _updating = true;
        try { _hex.Text = $"#{color.R:X2}{color.G:X2}{color.B:X2}"; }
        finally { _updating = false; }
    }
}

/// <summary>
/// Opens ColorPickerWindow as a dialog of the owner and hands the colour to the callback when the
/// user confirms; Cancel calls nothing.
/// </summary>
public static class ColorPickerDialog
{
    public static async void Show(Window owner, Color initial, Action<Color> onPicked)
    {
        var picker = new ColorPickerWindow(owner, initial);
        await picker.ShowDialog(owner);
        if (picker.DialogResultOk)
            onPicked(picker.SelectedColor);
    }
}
