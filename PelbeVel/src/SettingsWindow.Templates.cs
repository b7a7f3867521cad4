/*
 * Builds the settings window's visual trees in code: a two-column label/value row template, hotkey
 * rows and groups, and a horizontal wrapping panel. Every binding is resolved by property name
 * against the item's data context, so bound objects must expose the properties named here. A
 * hotkey group lists its Items through an items control that builds one hotkey item per entry.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace PelbeVel;

public partial class SettingsWindow : Window
{
    #region UI Helpers
    private static IDataTemplate Row()
    {
        // Both template arguments are ignored. Each row reads Label and Value from whatever object
        // it is given.
        return new FuncDataTemplate<object>((_, _) =>
        {
            // The label column is fixed at 130 units so labels line up across rows. The value
            // column takes the rest of the width.
            var g = new Grid
            {
                ColumnDefinitions = new("130,*"),
                Margin = new(0, 3, 0, 3)
            };
            var l = new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Label") };
            l.Classes.Add("rowLabel");
            var v = new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Value") };
            v.Classes.Add("rowValue");
            // Without this, the value would sit in column 0 and overlap the label.
            Grid.SetColumn(v, 1);
            g.Children.Add(l);
            g.Children.Add(v);
            return g;
        });
    }

    private static Control HotkeyRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new("*,Auto"),
            Margin = new(0, 3, 0, 3),
            [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding("IsAvailable")
        };

        grid.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Title"),
            Foreground = new ImmutableSolidColorBrush(0xFFE6E8EC),
            VerticalAlignment = VerticalAlignment.Center
        });

        // The two-way binding makes flipping the switch write back to IsShown, not just display
        // it.
        var toggle = new PelbeVel.Controls.CustomToggle { [!PelbeVel.Controls.CustomToggle.IsCheckedProperty] = new Avalonia.Data.Binding("IsShown") { Mode = Avalonia.Data.BindingMode.TwoWay } };
        Grid.SetColumn(toggle, 1);
        grid.Children.Add(toggle);
        return grid;
    }

    private static Control HotkeyGroup()
    {
        var panel = new StackPanel
        {
            Spacing = 2,
            Margin = new(0, 0, 0, 6)
        };

        panel.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Title"),
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(0xFF8A8F9C),
            Margin = new(0, 4, 0, 2)
        });

        panel.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Avalonia.Data.Binding("Items"),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => HotkeyItem())
        });
        return panel;
    }

    /// <summary>
    /// This matches the hotkey row but has no IsAvailable binding, so grouped items are always
    /// shown.
    /// </summary>
    private static Control HotkeyItem()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new("*,Auto"),
            Margin = new(0, 3, 0, 3)
        };

        grid.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Title"),
            Foreground = new ImmutableSolidColorBrush(0xFFE6E8EC),
            VerticalAlignment = VerticalAlignment.Center
        });

        var toggle = new PelbeVel.Controls.CustomToggle { [!PelbeVel.Controls.CustomToggle.IsCheckedProperty] = new Avalonia.Data.Binding("IsShown") { Mode = Avalonia.Data.BindingMode.TwoWay } };
        Grid.SetColumn(toggle, 1);
        grid.Children.Add(toggle);
        return grid;
    }

    private static Panel WrapItemsPanel()
    {
        // Items flow left to right and wrap onto new lines, with 3 units of spacing both between
        // items and between lines.
        return new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemSpacing = 3,
            LineSpacing = 3
        };
    }
    #endregion
}
