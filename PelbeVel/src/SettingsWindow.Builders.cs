/*
 * Builds four detached control trees for the settings window: a bound title, the source-selection
 * panel, a four-column grid, and a switch-with-label row. Each factory returns a new instance on
 * every call, typed as object. All text and state come through ReflectionBinding by property name,
 * resolved at runtime against the DataContext each control inherits, so a misspelled property
 * yields an empty or unchanged value instead of a build error. Only the source panel needs the
 * window instance, to attach its event handlers.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Immutable;
using PelbeVel.Controls;

namespace PelbeVel
{
    public partial class SettingsWindow : Window
    {
        private partial class NdiAndIsoTemplates
        {
            public static object BuildNdiTitle(IServiceProvider param)
            {
                var title = new TextBlock();
                title.Bind(TextBlock.TextProperty, new ReflectionBinding("Title"));
                title.FontSize = 14d;
                return title;
            }

            public static object BuildNdiSlot(IServiceProvider param)
            {
                // The provider must supply an IRootObjectProvider whose root is a SettingsWindow,
                // or this cast throws; the handlers wired below run on that window instance.
                var root = (SettingsWindow)((IRootObjectProvider)param.GetService(typeof(IRootObjectProvider))).RootObject;

                var panel = new StackPanel { Spacing = 8d };

                var row = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(GridLength.Auto),
                        new ColumnDefinition(1d, GridUnitType.Star)
                    },
                    ColumnSpacing = 10d
                };
                panel.Children.Add(row);

                var label = new TextBlock { Text = "Connected source" };
                label.Classes.Add("rowLabel");
                row.Children.Add(label);

                var value = new TextBlock();
                row.Children.Add(value);
                // Column 1 is the star column, so the value takes all width left after the label's
                // own width.
                Grid.SetColumn(value, 1);
                value.Bind(TextBlock.TextProperty, new ReflectionBinding("Current.Value"));
                value.Classes.Add("rowValue");

                var sources = new ListBox { Height = 250d };
                panel.Children.Add(sources);
                sources.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Sources"));
                // TwoWay, so picking a row writes that item back to Selected as well as showing
                // Selected's current item.
                sources.Bind(SelectingItemsControl.SelectedItemProperty,
                    new ReflectionBinding("Selected") { Mode = BindingMode.TwoWay });
                sources.Background = new ImmutableSolidColorBrush(0xFF0A0D14u);
                ScrollViewer.SetVerticalScrollBarVisibility(sources, ScrollBarVisibility.Auto);
                // Double-tapping a row and clicking Connect are both handled by methods on the
                // window, not in this builder.
                sources.DoubleTapped += root.OnNdiSourceDoubleTapped;

                var connect = new Button();
                panel.Children.Add(connect);
                connect.Content = "Connect";
                connect.Width = 110d;
                connect.HorizontalAlignment = HorizontalAlignment.Right;
                ToolTip.SetTip(connect, "Connect the selected NDI source to this input");
                connect.Click += root.OnNdiConnectClick;

                return panel;
            }

            public static object BuildIsoChannelsPanel(IServiceProvider param)
            {
                var grid = new UniformGrid();
                // Set at Template priority, so a local value on the grid still overrides these.
                // With 4 columns, 9 children fill 3 rows, the last holding one item.
                grid.SetValue(UniformGrid.ColumnsProperty, 4, BindingPriority.Template);
                grid.SetValue(UniformGrid.ColumnSpacingProperty, 20d, BindingPriority.Template);
                grid.SetValue(UniformGrid.RowSpacingProperty, 15d, BindingPriority.Template);
                return grid;
            }

            public static object BuildIsoChannel(IServiceProvider param)
            {
                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 5d
                };

                var toggle = new CustomToggle();
                panel.Children.Add(toggle);
                toggle.Focusable = true;
                // Binds the data item's IsEnabled, not the toggle's own enabled state; TwoWay so
                // flipping the switch writes the new value back.
                toggle.Bind(CustomToggle.IsCheckedProperty,
                    new ReflectionBinding("IsEnabled") { Mode = BindingMode.TwoWay });

                var label = new TextBlock();
                panel.Children.Add(label);
                label.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));
                label.Foreground = new ImmutableSolidColorBrush(0xFFD3D3D3u);
                label.VerticalAlignment = VerticalAlignment.Center;

                return panel;
            }
        }
    }
}
