/*
 * Creates the controls for the playout window's rundown rows, its wait banner and its item list by
 * hand. Every binding names only a property path, so it reads from the DataContext the control
 * inherits, and each cell shows nothing useful unless its row's data has those property names.
 * Boolean bindings add and remove style classes instead of setting colors, so the look of
 * hard-start, missing and on-air states is left to whatever styles select those classes. The
 * buttons do not act themselves: they hand their clicks to the window's handlers for running a row
 * and for skipping or stopping a wait.
 */
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Collections;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Application = Avalonia.Application;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Controls.ApplicationLifetimes;
using System.IO;
using Avalonia.Platform.Storage;
using IOPath = System.IO.Path;
using Avalonia.Styling;

namespace PelbeVel;

public partial class PlayoutWindow : Window
{
   // Run button at the start of each rundown row.
   private Control BuildRowPlayButton()
   {
    var button = new Button
    {
     Content = "▶",
     Width = 34,
     Height = 24,
     MinHeight = 24,
     Padding = new Thickness(0),
     HorizontalAlignment = HorizontalAlignment.Center,
     VerticalAlignment = VerticalAlignment.Center,
     HorizontalContentAlignment = HorizontalAlignment.Center,
     VerticalContentAlignment = VerticalAlignment.Center
    };
    ToolTip.SetTip(button, "Run this item");
    // Every row's button gets this same handler, so the handler can tell rows apart only through
    // the sender it receives.
    button.Click += OnRowPlayClick;
    return button;
   }

   // Schedule cell; marked with the "hardStart" class for hard-scheduled items.
   private Control BuildScheduleCell()
   {
    var cell = new Border();
    cell.Classes.Add("scheduleCell");
    // BindClass adds "hardStart" while the bound value is true and removes it when it turns false,
    // so the cell's look follows the row's data without rebuilding the cell.
    cell.BindClass("hardStart", new Binding("IsHardScheduled"), null);
    cell.Bind(ToolTip.TipProperty, new Binding("ToolTipText"));
    var text = new TextBlock
    {
     VerticalAlignment = VerticalAlignment.Center,
     Margin = new Thickness(4, 0, 4, 0)
    };
    text.Bind(TextBlock.TextProperty, new Binding("ScheduleText"));
    cell.Child = text;
    return cell;
   }

   // Narrow strip in the item's color.
   private Control BuildColorSwatch()
   {
    var swatch = new Border
    {
     Width = 8,
     Margin = new Thickness(0, 3, 0, 3),
     CornerRadius = new CornerRadius(2)
    };
    // The swatch has a fixed width but no fixed height, so its height comes from the row it sits
    // in, less the 3-unit top and bottom margins.
    swatch.Bind(Border.BackgroundProperty, new Binding("ColorBrush"));
    ToolTip.SetTip(swatch, "The color of the item");
    return swatch;
   }

   // Item name; marked with the "missing" class when the item is missing.
   private Control BuildNameCell()
   {
    var text = new TextBlock
    {
     VerticalAlignment = VerticalAlignment.Center,
     Margin = new Thickness(6, 0, 4, 0),
     TextTrimming = TextTrimming.CharacterEllipsis
    };
    text.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
    // The name and state cells both follow IsMissing, so one style on the "missing" class can mark
    // the whole row.
    text.BindClass("missing", new Binding("IsMissing"), null);
    text.Bind(ToolTip.TipProperty, new Binding("ToolTipText"));
    return text;
   }

   // Item state with "onAir" and "missing" classes.
   private Control BuildStateCell()
   {
    var text = new TextBlock
    {
     VerticalAlignment = VerticalAlignment.Center,
     Margin = new Thickness(6, 0, 4, 0)
    };
    text.Bind(TextBlock.TextProperty, new Binding("StateText"));
    // The fixed "state" class sits beside the two bound classes, so styles can pick out this cell
    // alone or combine it with "onAir" or "missing".
    text.Classes.Add("state");
    text.BindClass("onAir", new Binding("IsOnAir"), null);
    text.BindClass("missing", new Binding("IsMissing"), null);
    return text;
   }

   // Banner shown while a wait step is running.
   private Control BuildWaitBanner()
   {
    var banner = new Border
    {
     Background = new ImmutableSolidColorBrush(0xFF2A2210),
     BorderBrush = new ImmutableSolidColorBrush(0xFFE0B000),
     BorderThickness = new Thickness(1),
     CornerRadius = new CornerRadius(4),
     Padding = new Thickness(10, 6, 10, 6),
     Margin = new Thickness(0, 4, 0, 0)
    };

    // Only the first column is star-sized, so the info text takes whatever width is left and is
    // cut with an ellipsis. At 580 units inside the padding, with the time text 70 wide, the info
    // column gets 580 − 70 − 85 − 60 − 3×8 = 341.
    var grid = new Grid
    {
     ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
     ColumnSpacing = 8
    };
    banner.Child = grid;

    var info = new StackPanel
    {
     VerticalAlignment = VerticalAlignment.Center,
     Spacing = 1
    };
    Grid.SetColumn(info, 0);
    grid.Children.Add(info);

    var title = new TextBlock
    {
     Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
     FontWeight = FontWeight.SemiBold,
     TextTrimming = TextTrimming.CharacterEllipsis
    };
    title.Bind(TextBlock.TextProperty, new Binding("Title"));
    info.Children.Add(title);

    var next = new TextBlock
    {
     Foreground = new ImmutableSolidColorBrush(0xFFC8B070),
     FontSize = 12,
     TextTrimming = TextTrimming.CharacterEllipsis
    };
    next.Bind(TextBlock.TextProperty, new Binding("NextText"));
    info.Children.Add(next);

    var remaining = new TextBlock
    {
     Foreground = new ImmutableSolidColorBrush(0xFFF0C020),
     FontSize = 22,
     FontWeight = FontWeight.Bold,
     VerticalAlignment = VerticalAlignment.Center
    };
    Grid.SetColumn(remaining, 1);
    remaining.Bind(TextBlock.TextProperty, new Binding("RemainingText"));
    ToolTip.SetTip(remaining, "Time left of this wait.");
    // Tooltips in the banner wait 2000 ms of hover before they appear.
    ToolTip.SetShowDelay(remaining, 2000);
    grid.Children.Add(remaining);

    // With Focusable false, clicking Skip or Stop does not move keyboard focus onto the banner.
    var skip = new Button
    {
     Content = "Skip wait",
     Width = 85,
     Height = 32,
     MinHeight = 32,
     Focusable = false
    };
    Grid.SetColumn(skip, 2);
    skip.Click += OnWaitSkipClick;
    ToolTip.SetTip(skip, "End this wait now. The remaining steps run at once, so check 'Next' first.");
    ToolTip.SetShowDelay(skip, 2000);
    grid.Children.Add(skip);

    var stop = new Button
    {
     Content = "Stop",
     Width = 60,
     Height = 32,
     MinHeight = 32,
     Focusable = false
    };
    Grid.SetColumn(stop, 3);
    stop.Click += OnWaitStopClick;
    // The Stop and Skip handlers are separate methods, so either button can be changed without
    // touching the other.
    ToolTip.SetTip(stop, "Stop this list of steps here: nothing more is sent. A running video keeps playing, what already ran stays as it is, and the next item does not start by itself.");
    ToolTip.SetShowDelay(stop, 2000);
    grid.Children.Add(stop);

    return banner;
   }

   // Horizontal wrapping panel for item lists.
   private Control BuildItemsPanel()
   {
    // ItemSpacing sets the 5-unit gap between items on one line, and LineSpacing sets the gap
    // between wrapped lines.
    return new WrapPanel
    {
     Orientation = Orientation.Horizontal,
     ItemSpacing = 5,
     LineSpacing = 5
    };
   }
}
