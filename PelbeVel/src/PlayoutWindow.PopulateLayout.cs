/*
 * Builds the whole playout window in code: its styles, a five-row layout (toolbar, on-air panel,
 * item area, program bar, status line) and the named controls that the rest of the window class
 * works with. PopulateLayout creates each control and wires its events to handler methods on the
 * window. It registers each named control in one name scope, which is completed only at the very
 * end. Rule turns selector and property pairs into styles. Deferred wraps static builder functions
 * as template content, so tiles, grid cells and program buttons are built only when their
 * templates are applied. Visual states such as on air, next, missing, blocked or warning come from
 * the style classes defined here; the code that sets those classes on controls lives elsewhere.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Path = Avalonia.Controls.Shapes.Path;

namespace PelbeVel;

partial class PlayoutWindow
{
    /// <summary>
    /// Fills the given window with content, styles and a name scope. The local helpers below all
    /// share one name scope, so every named control has to pass through Reg before the scope is
    /// completed at the end of the method.
    /// </summary>
    private static void PopulateLayout(PlayoutWindow window)
    {
        // Every name registered below goes into this single scope; it is attached to the window
        // and sealed only after the last Reg call.
        INameScope names = new NameScope();

        // Registers an element under its Name and returns it, so building and registering fit into
        // one expression. The Name must already be set in the initializer; an element without one
        // would hand a null key to Register.
        T Reg<T>(T element) where T : StyledElement
        {
            names.Register(element.Name!, element);
            return element;
        }

        // Sizes a toolbar control, centers its content, sets its tooltip and registers it.
        // MinHeight is set to the same value as Height so a larger theme minimum cannot stretch
        // the control; a 28-high Lists button stays 28. Because it ends in Reg, every control
        // passed in needs a Name.
        T Tool<T>(T control, double width, double height, string tip) where T : ContentControl
        {
            control.Width = width;
            control.Height = height;
            control.MinHeight = height;
            control.HorizontalContentAlignment = HorizontalAlignment.Center;
            control.VerticalContentAlignment = VerticalAlignment.Center;
            ToolTip.SetTip(control, tip);
            return Reg(control);
        }

        // Makes a one-pixel vertical separator between toolbar groups. A new Border is made on
        // each call because a control can have only one parent.
        Border Divider() => new Border
        {
            Width = 1,
            Background = new ImmutableSolidColorBrush(0xFF2A2F3F),
            Margin = new Thickness(2)
        };

        // Places path data drawn on a 24 by 24 canvas into a 16 by 16 Viewbox, so the shape scales
        // uniformly by two thirds. For example, a point at (18, 18) lands at (12, 12).
        Viewbox Glyph(string data) => new Viewbox
        {
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
            Child = new Canvas
            {
                Width = 24,
                Height = 24,
                Children =
                {
                    new Path
                    {
                        Fill = new ImmutableSolidColorBrush(0xFFF8F8FF),
                        Data = Geometry.Parse(data)
                    }
                }
            }
        };

        // Builds a menu entry with a click handler and a tooltip. Only entries given a name are
        // registered, so unnamed ones, such as Copy all URLs and every entry of the grid's context
        // menu, cannot be looked up by name.
        MenuItem Item(string header, string tip, EventHandler<RoutedEventArgs> click, string? name = null)
        {
            var item = new MenuItem { Header = header };
            if (name != null)
            {
                item.Name = name;
                Reg(item);
            }
            item.Click += click;
            ToolTip.SetTip(item, tip);
            return item;
        }

        // The window itself is registered as Root so it can be found in the same scope as its
        // children.
        window.Name = "Root";
        Reg(window);
        window.Title = "VU GoStream Controller - Playout";
        window.Width = 1180;
        window.Height = 760;
        window.MinWidth = 640;
        window.MinHeight = 420;

        // Styles
        window.Styles.Add(Rule(s => s.OfType<TextBlock>().Class("label"),
            (TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFF9AA4B8)),
            (TextBlock.FontSizeProperty, 12d),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));
        // Styles are added in order, and when two matching styles set the same property, the later
        // one wins. That is why each combined-class rule comes after the base rule it overrides.
        // The tile template is a deferred builder, so every tile button gets its own freshly built
        // content.
        window.Styles.Add(Rule(s => s.OfType<Button>().Class("tile"),
            (TemplatedControl.PaddingProperty, new Thickness(0)),
            (Layoutable.MarginProperty, new Thickness(5)),
            (TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF1A2030)),
            (TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF2A2F3F)),
            (TemplatedControl.BorderThicknessProperty, new Thickness(2)),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            (ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Stretch),
            (TemplatedControl.TemplateProperty, new ControlTemplate { Content = Deferred(BuildTileFrame) })));
        // Every schedule cell keeps a two-pixel transparent border and background. Adding
        // hardStart therefore only recolors the border, and the cell neither shifts nor resizes.
        window.Styles.Add(Rule(s => s.OfType<Border>().Class("scheduleCell"),
            (Layoutable.MarginProperty, new Thickness(2)),
            (Border.CornerRadiusProperty, new CornerRadius(3)),
            (Border.BorderThicknessProperty, new Thickness(2)),
            (Border.BorderBrushProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
            (Border.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF))));
        // The border brush comes from the SwitchPGMActiveBorder resource and is looked up at
        // runtime, so it follows whatever that resource currently holds.
        window.Styles.Add(Rule(s => s.OfType<Border>().Class("scheduleCell").Class("hardStart"),
            (Border.BorderBrushProperty, new DynamicResourceExtension("SwitchPGMActiveBorder"))));
        window.Styles.Add(Rule(s => s.OfType<Button>().Class("tile").Class("hardStart"),
            (TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("SwitchPGMActiveBorder"))));
        window.Styles.Add(Rule(s => s.OfType<Button>().Class("tile").Class("next"),
            (TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0xFFE0B000))));
        // This rule comes after the next rule, so a tile that has both the next and onAir classes
        // shows the red on-air border and background.
        window.Styles.Add(Rule(s => s.OfType<Button>().Class("tile").Class("onAir"),
            (TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0xFFE02020)),
            (TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF3A1414))));
        window.Styles.Add(Rule(s => s.OfType<Button>().Class("tile").Class("missing"),
            (Visual.OpacityProperty, 0.5)));
        // Applies to any button with playActive, not only tiles. The rule after it also turns
        // every Path inside such a button white, which covers the toolbar glyphs.
        window.Styles.Add(Rule(s => s.OfType<Button>().Class("playActive"),
            (TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF42272E)),
            (TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0xFFD97777)),
            (TemplatedControl.BorderThicknessProperty, new Thickness(1))));
        window.Styles.Add(Rule(s => s.OfType<Button>().Class("playActive").Descendant().OfType<Path>(),
            (Shape.FillProperty, new ImmutableSolidColorBrush(0xFFFFFFFF))));
        // dropTarget comes after onAir and next, so while something is dragged over a tile, its
        // blue border replaces the state border, and thickness 3 overrides the tile's usual 2.
        window.Styles.Add(Rule(s => s.OfType<Button>().Class("tile").Class("dropTarget"),
            (TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF4FA3FF)),
            (TemplatedControl.BorderThicknessProperty, new Thickness(3))));
        // If a tile carries both missing and blocked, this later rule wins and the tile shows at
        // 0.4 opacity rather than 0.5.
        window.Styles.Add(Rule(s => s.OfType<Button>().Class("tile").Class("blocked"),
            (Visual.OpacityProperty, 0.4)));
        // Strikes through any TextBlock that has the missing class, whichever view it belongs to.
        window.Styles.Add(Rule(s => s.OfType<TextBlock>().Class("missing"),
            (TextBlock.TextDecorationsProperty, TextDecorations.Strikethrough)));
        // State text is bold yellow by default; the onAir, missing and missed rules that follow
        // recolor it.
        window.Styles.Add(Rule(s => s.OfType<TextBlock>().Class("state"),
            (TextBlock.FontWeightProperty, FontWeight.Bold),
            (TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFFE0B000))));
        window.Styles.Add(Rule(s => s.OfType<TextBlock>().Class("state").Class("onAir"),
            (TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFF5050))));
        window.Styles.Add(Rule(s => s.OfType<TextBlock>().Class("state").Class("missing"),
            (TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFF9AA4B8))));
        window.Styles.Add(Rule(s => s.OfType<TextBlock>().Class("state").Class("missed"),
            (TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFFD97777))));
        window.Styles.Add(Rule(s => s.OfType<TextBlock>().Class("state").Class("onAir"),
            (TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFF5050))));
        // The countdown is white by default, yellow with warning and red with critical. Critical
        // comes later, so red wins if both classes are set. blinkOff only dims the text to a
        // quarter opacity and leaves its color alone.
        window.Styles.Add(Rule(s => s.OfType<TextBlock>().Class("countdown"),
            (TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF))));
        window.Styles.Add(Rule(s => s.OfType<TextBlock>().Class("countdown").Class("warning"),
            (TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFFF0C020))));
        window.Styles.Add(Rule(s => s.OfType<TextBlock>().Class("countdown").Class("critical"),
            (TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFF3030))));
        window.Styles.Add(Rule(s => s.OfType<TextBlock>().Class("countdown").Class("blinkOff"),
            (Visual.OpacityProperty, 0.25)));
        // compact removes the minimum height and padding from a NumericUpDown. The following rules
        // reach through templates into its ButtonSpinner, its TextBox and the TextBox's inner
        // DockPanel, so the whole box can fit in 24 pixels.
        window.Styles.Add(Rule(s => s.OfType<NumericUpDown>().Class("compact"),
            (Layoutable.MinHeightProperty, 0d),
            (TemplatedControl.PaddingProperty, new Thickness(0)),
            (NumericUpDown.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            (NumericUpDown.HorizontalContentAlignmentProperty, HorizontalAlignment.Center)));
        window.Styles.Add(Rule(s => s.OfType<NumericUpDown>().Class("compact").Template().OfType<ButtonSpinner>(),
            (Layoutable.MinHeightProperty, 0d),
            (TemplatedControl.PaddingProperty, new Thickness(0)),
            (ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center)));
        // The inner TextBox is fixed at 24 high and centers its text, matching the 24-pixel height
        // set on the compact boxes below.
        window.Styles.Add(Rule(s => s.OfType<NumericUpDown>().Class("compact").Template().OfType<TextBox>(),
            (Layoutable.MinHeightProperty, 0d),
            (Layoutable.HeightProperty, 24d),
            (TemplatedControl.PaddingProperty, new Thickness(0)),
            (TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            (TextBox.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            (TextBox.TextAlignmentProperty, TextAlignment.Center)));
        window.Styles.Add(Rule(s => s.OfType<NumericUpDown>().Class("compact").Template().OfType<TextBox>().Template().OfType<DockPanel>(),
            (Layoutable.MarginProperty, new Thickness(0))));
        // Only the column headers of the grid named ItemGrid get this narrower padding; other
        // grids keep the theme's padding.
        window.Styles.Add(Rule(s => s.OfType<DataGrid>().Name("ItemGrid").Descendant().OfType<DataGridColumnHeader>(),
            (TemplatedControl.PaddingProperty, new Thickness(4, 0, 2, 0))));

        // Root
        var root = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF0F131E),
            Padding = new Thickness(8)
        };
        // The root border accepts drag and drop, so a drop anywhere over the window's content
        // lands on it.
        DragDrop.SetAllowDrop(root, true);
        window.Content = root;

        // Rows hold the toolbar, the on-air panel, the item area, the program bar and the status
        // line. Only the item area takes the star row, so it alone grows or shrinks when the
        // window is resized.
        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto"),
            RowSpacing = 8
        };
        root.Child = layout;

        // Toolbar
        var toolbar = new WrapPanel
        {
            [Grid.RowProperty] = 0,
            Orientation = Orientation.Horizontal,
            ItemSpacing = 8,
            LineSpacing = 6
        };
        // The toolbar wraps onto further lines when the window is narrow. At the 640-pixel minimum
        // width its groups need several lines, which pushes the rows below it down.
        layout.Children.Add(toolbar);

        var listPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        toolbar.Children.Add(listPanel);
        listPanel.Children.Add(new TextBlock { Text = "List:", Classes = { "label" } });

        // Choosing a different list in this box calls OnRundownSelected.
        var rundownBox = Reg(new ComboBox
        {
            Name = "RundownBox",
            Width = 160,
            Height = 28,
            MinHeight = 28,
            FontSize = 13,
            VerticalContentAlignment = VerticalAlignment.Center,
            [ToolTip.TipProperty] = "The active list (rundown). Each list has its own items."
        });
        rundownBox.SelectionChanged += window.OnRundownSelected;
        listPanel.Children.Add(rundownBox);

        var rundownNameBox = Reg(new TextBox
        {
            Name = "RundownNameBox",
            Width = 140,
            Height = 28,
            MinHeight = 28,
            FontSize = 13,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(5, 2, 0, 0),
            [ToolTip.TipProperty] = "The name of the active list. Type a new name and press Enter to rename it."
        });
        // The name is committed through the routed LostFocus event, so leaving the box calls
        // OnRundownNameCommit; key presses go separately to OnRundownNameKeyDown.
        rundownNameBox.AddHandler(InputElement.LostFocusEvent, new EventHandler<RoutedEventArgs>(window.OnRundownNameCommit));
        rundownNameBox.KeyDown += window.OnRundownNameKeyDown;
        listPanel.Children.Add(rundownNameBox);

        var listsButton = Tool(new Button { Name = "Button_Lists", Content = "Lists ▾" }, 70, 28, "New, delete, import or export a list");
        // The list menu's entries are registered under the Menu_ names, except Copy all URLs,
        // which is passed no name.
        listsButton.Flyout = new MenuFlyout
        {
            Items =
            {
                Item("New list", "Add a new, empty list and make it active", window.OnNewListClick, "Menu_NewList"),
                Item("Duplicate list", "Make a copy of the active list with all of its items", window.OnDuplicateListClick, "Menu_DuplicateList"),
                Item("Delete list…", "Delete the active list with all of its items", window.OnDeleteListClick, "Menu_DeleteList"),
                new Separator(),
                Item("Import list…", "Load a .vuplayout file as a new list", window.OnImportListClick, "Menu_ImportList"),
                Item("Export list…", "Save the active list to a .vuplayout file", window.OnExportListClick, "Menu_ExportList"),
                new Separator(),
                Item("Copy all URLs", "Copy the number, name and full web address of every item of the active list, one item per line", window.OnCopyAllUrlsClick)
            }
        };
        listPanel.Children.Add(listsButton);

        toolbar.Children.Add(Divider());

        var addVideoButton = Tool(new Button { Name = "Button_AddVideo", Content = "Add video" }, 90, 32, "Add an item that plays a video of the GoStream");
        addVideoButton.Click += window.OnAddVideoClick;
        toolbar.Children.Add(addVideoButton);

        var addActionButton = Tool(new Button { Name = "Button_AddAction", Content = "Add action" }, 90, 32, "Add an item without a video: only steps (GoStream functions, waits, scripts — e.g. a source switch and a VU Titler title)");
        addActionButton.Click += window.OnAddActionClick;
        toolbar.Children.Add(addActionButton);

        var importItemButton = Tool(new Button { Name = "Button_ImportItem", Content = "Import item" }, 90, 32, "Add items from .vuplayoutitem files. You can also drag these files onto this window.");
        importItemButton.Click += window.OnImportItemClick;
        toolbar.Children.Add(importItemButton);

        toolbar.Children.Add(Divider());

        // The previous, play, pause, next and stop buttons carry only a glyph, so the tooltip is
        // their only text. Each glyph is path data in Glyph's 24 by 24 space.
        var prevButton = Tool(new Button { Name = "Button_Prev" }, 52, 32, "Previous: run the item before the running one (when nothing runs, before the last run item)");
        prevButton.Click += window.OnPrevClick;
        prevButton.Content = Glyph("M 6 5 L 6 19 L 8 19 L 8 5 Z M 20 5 L 9 12 L 20 19 Z");
        toolbar.Children.Add(prevButton);

        var playButton = Tool(new Button { Name = "Button_Play" }, 52, 32, "Play: continue the paused video from where it stopped");
        playButton.Click += window.OnPlayClick;
        playButton.Content = Glyph("M 6 4 L 6 20 L 20 12 Z");
        toolbar.Children.Add(playButton);

        var pauseButton = Tool(new Button { Name = "Button_Pause" }, 52, 32, "Pause the running video. The item stays on air; Play continues it from where it stopped.");
        pauseButton.Click += window.OnPauseClick;
        pauseButton.Content = Glyph("M 6 5 L 6 19 L 10 19 L 10 5 Z M 14 5 L 14 19 L 18 19 L 18 5 Z");
        toolbar.Children.Add(pauseButton);

        var nextButton = Tool(new Button { Name = "Button_Next" }, 52, 32, "Next: run the next item (marked yellow). Shortcut: Space. The switching shortcuts of the main window (1–9, Ctrl+1–9, Num+, Num-, Num*) work in this window too.");
        nextButton.Click += window.OnNextClick;
        nextButton.Content = Glyph("M 4 5 L 4 19 L 15 12 Z M 16 5 L 16 19 L 18 19 L 18 5 Z");
        toolbar.Children.Add(nextButton);

        var stopButton = Tool(new Button { Name = "Button_Stop" }, 52, 32, "Stop the running item: its steps stop and its video pauses. The Post steps do not run.");
        stopButton.Click += window.OnStopClick;
        stopButton.Content = Glyph("M 6 6 L 6 18 L 18 18 L 18 6 Z");
        toolbar.Children.Add(stopButton);

        toolbar.Children.Add(Divider());

        var viewGridButton = Tool(new Button { Name = "Button_ViewGrid", Content = "Grid" }, 60, 32, "Show the items as buttons");
        viewGridButton.Click += window.OnViewGridClick;
        toolbar.Children.Add(viewGridButton);

        var viewListButton = Tool(new Button { Name = "Button_ViewList", Content = "List" }, 60, 32, "Show the items as a list with more details");
        viewListButton.Click += window.OnViewListClick;
        toolbar.Children.Add(viewListButton);

        // IsCheckedChanged fires on both checking and unchecking, so one handler per toggle serves
        // both directions and has to read the current IsChecked state.
        var lockButton = Tool(new ToggleButton { Name = "Button_Lock", Content = "LOCK" }, 70, 32, "Lock the list on air: the items cannot be edited, moved or deleted, and starting an item while another one runs asks for confirmation");
        lockButton.IsCheckedChanged += window.OnLockChanged;
        toolbar.Children.Add(lockButton);

        var scheduleButton = Tool(new ToggleButton { Name = "Button_Schedule", Content = "Schedule" }, 90, 32, "On: the items with a start time start by themselves (soft or hard start). Off: no item starts by itself, and the start times that pass are marked Missed.");
        scheduleButton.IsCheckedChanged += window.OnScheduleChanged;
        toolbar.Children.Add(scheduleButton);

        var webControlButton = Tool(new ToggleButton { Name = "Button_WebControl", Content = "Web control" }, 100, 32, "On: the items can be started from the web panel (Playout page). Off: the web panel only shows the list and the countdown, its buttons do not work.");
        webControlButton.IsCheckedChanged += window.OnWebControlChanged;
        toolbar.Children.Add(webControlButton);

        var countdownButton = Tool(new Button { Name = "Button_Countdown", Content = "Countdown" }, 95, 32, "Open a separate, large countdown window (e.g. for a second monitor; F11 or double-click: full screen)");
        countdownButton.Click += window.OnCountdownClick;
        toolbar.Children.Add(countdownButton);

        // The panel is registered as a whole, so the label and the slider can be reached together
        // as one element.
        var sizePanel = Reg(new StackPanel
        {
            Name = "SizePanel",
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center
        });
        sizePanel.Children.Add(new TextBlock { Text = "Button size", Classes = { "label" } });
        // The scale runs from 0.6 to 3 and snaps to steps of 0.05, so dragging to 1.23 settles on
        // 1.25.
        var scaleSlider = Reg(new Slider
        {
            Name = "ScaleSlider",
            Width = 140,
            Minimum = 0.6,
            Maximum = 3,
            TickFrequency = 0.05,
            IsSnapToTickEnabled = true,
            SmallChange = 0.05,
            LargeChange = 0.2,
            [ToolTip.TipProperty] = "Size of the item buttons"
        });
        scaleSlider.ValueChanged += window.OnScaleChanged;
        sizePanel.Children.Add(scaleSlider);
        toolbar.Children.Add(sizePanel);

        var dayStartPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        dayStartPanel.Children.Add(new TextBlock
        {
            Text = "Day starts at",
            Classes = { "label" },
            Margin = new Thickness(0, 0, 4, 0)
        });
        // The hour box accepts 0 to 23 and formats with two digits, so 7 shows as 07. With the
        // spinner hidden, the value is typed. Both the hour and minute boxes call
        // OnDayStartChanged.
        var dayStartHourBox = Reg(new NumericUpDown
        {
            Name = "DayStartHourBox",
            Classes = { "compact" },
            Minimum = 0m,
            Maximum = 23m,
            Increment = 1m,
            FormatString = "00",
            ShowButtonSpinner = false,
            Height = 24,
            Width = 36,
            MinWidth = 36,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            [ToolTip.TipProperty] = "The broadcast day of this list starts at this time. Start times before it belong to the end of the broadcast day, after midnight (marked +1). The schedule and the Missed marks are reset at this time, not at midnight."
        });
        dayStartHourBox.ValueChanged += window.OnDayStartChanged;
        dayStartPanel.Children.Add(dayStartHourBox);
        dayStartPanel.Children.Add(new TextBlock { Text = ":", Classes = { "label" } });
        var dayStartMinuteBox = Reg(new NumericUpDown
        {
            Name = "DayStartMinuteBox",
            Classes = { "compact" },
            Minimum = 0m,
            Maximum = 59m,
            Increment = 1m,
            FormatString = "00",
            ShowButtonSpinner = false,
            Height = 24,
            Width = 36,
            MinWidth = 36,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            [ToolTip.TipProperty] = "The minute of the start of the broadcast day"
        });
        dayStartMinuteBox.ValueChanged += window.OnDayStartChanged;
        dayStartPanel.Children.Add(dayStartMinuteBox);
        toolbar.Children.Add(dayStartPanel);

        var thresholdPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        thresholdPanel.Children.Add(new TextBlock { Text = "Warn at", Classes = { "label" } });
        // Both threshold boxes take whole seconds from 0 to 3600 and share OnThresholdChanged, so
        // a change to either reaches the same handler.
        var warningBox = Reg(new NumericUpDown
        {
            Name = "WarningBox",
            Classes = { "compact" },
            Width = 50,
            MinWidth = 50,
            Height = 24,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Minimum = 0m,
            Maximum = 3600m,
            Increment = 1m,
            FormatString = "0",
            ShowButtonSpinner = false,
            [ToolTip.TipProperty] = "Below this many seconds the countdown turns yellow"
        });
        warningBox.ValueChanged += window.OnThresholdChanged;
        thresholdPanel.Children.Add(warningBox);
        thresholdPanel.Children.Add(new TextBlock { Text = "s, critical at", Classes = { "label" } });
        var criticalBox = Reg(new NumericUpDown
        {
            Name = "CriticalBox",
            Classes = { "compact" },
            Width = 50,
            MinWidth = 50,
            Height = 24,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Minimum = 0m,
            Maximum = 3600m,
            Increment = 1m,
            FormatString = "0",
            ShowButtonSpinner = false,
            [ToolTip.TipProperty] = "Below this many seconds the countdown turns red and blinks"
        });
        criticalBox.ValueChanged += window.OnThresholdChanged;
        thresholdPanel.Children.Add(criticalBox);
        thresholdPanel.Children.Add(new TextBlock { Text = "s", Classes = { "label" } });
        toolbar.Children.Add(thresholdPanel);

        // On-air panel
        var onAirGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        // In the on-air panel, the name sits left, the countdown in the middle Auto column and the
        // elapsed and next texts right, with a full-width progress bar beneath. The two star
        // columns split the remaining width equally, which keeps the countdown centered.
        layout.Children.Add(new Border
        {
            [Grid.RowProperty] = 1,
            Background = new ImmutableSolidColorBrush(0xFF0A0D14),
            BorderBrush = new ImmutableSolidColorBrush(0xFF2A2F3F),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 6, 12, 6),
            Child = onAirGrid
        });

        // OnAirName trims with an ellipsis instead of wrapping, so a long item name keeps the
        // panel at one line.
        onAirGrid.Children.Add(new StackPanel
        {
            [Grid.ColumnProperty] = 0,
            [Grid.RowProperty] = 0,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
            Children =
            {
                Reg(new TextBlock
                {
                    Name = "OnAirLabel",
                    Text = "ON AIR",
                    FontSize = 12,
                    FontWeight = FontWeight.Bold,
                    Foreground = new ImmutableSolidColorBrush(0xFF6E7789)
                }),
                Reg(new TextBlock
                {
                    Name = "OnAirName",
                    Text = "—",
                    FontSize = 20,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    [ToolTip.TipProperty] = "The running item"
                })
            }
        });
        // The font list is tried in order, and the first installed family is used. Fixed-width
        // digits keep the countdown from shifting sideways as its digits change. The countdown
        // class lets the warning, critical and blinkOff styles apply.
        onAirGrid.Children.Add(Reg(new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            [Grid.RowProperty] = 0,
            Name = "RemainingText",
            Text = "--:--",
            Classes = { "countdown" },
            FontSize = 56,
            FontWeight = FontWeight.Bold,
            FontFamily = new FontFamily("Consolas,Menlo,monospace"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20, 0, 20, 0),
            [ToolTip.TipProperty] = "Remaining time of the running video"
        }));
        // NextScheduledText starts empty and trims with an ellipsis like NextName, so long texts
        // never widen the right column.
        onAirGrid.Children.Add(new StackPanel
        {
            [Grid.ColumnProperty] = 2,
            [Grid.RowProperty] = 0,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 2,
            Children =
            {
                Reg(new TextBlock
                {
                    Name = "ElapsedText",
                    Text = "Elapsed --:-- / --:--",
                    FontSize = 14,
                    Foreground = new ImmutableSolidColorBrush(0xFFA0A8B5),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    [ToolTip.TipProperty] = "Elapsed time and the length of the running video"
                }),
                Reg(new TextBlock
                {
                    Name = "NextName",
                    Text = "Next: —",
                    FontSize = 16,
                    Foreground = new ImmutableSolidColorBrush(0xFFE0B000),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    [ToolTip.TipProperty] = "The next item — NEXT or Space runs it"
                }),
                Reg(new TextBlock
                {
                    Name = "NextScheduledText",
                    Text = "",
                    FontSize = 13,
                    Foreground = new ImmutableSolidColorBrush(0xFF9AB0D0),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    [ToolTip.TipProperty] = "The next item with a start time, and the time left until it starts"
                })
            }
        });
        // The bar runs from 0 to 1, so its Value is the fraction of the video already played; 30
        // seconds into a 120-second video gives 0.25.
        onAirGrid.Children.Add(Reg(new ProgressBar
        {
            [Grid.RowProperty] = 1,
            [Grid.ColumnSpanProperty] = 3,
            Name = "ProgressBar",
            Height = 6,
            MinHeight = 6,
            Minimum = 0,
            Maximum = 1,
            Value = 0,
            Margin = new Thickness(0, 6, 0, 0),
            Foreground = new ImmutableSolidColorBrush(0xFFE02020),
            Background = new ImmutableSolidColorBrush(0xFF1B2233),
            [ToolTip.TipProperty] = "Progress of the running video"
        }));

        // Items area
        var itemsArea = new Grid { [Grid.RowProperty] = 2 };
        // This grid has no row or column definitions, so all of its children share one cell and
        // overlap; IsVisible decides which one is seen. At start only GridView is visible.
        layout.Children.Add(itemsArea);

        // In the tile view, both the wrapping panel and the per-item template come from deferred
        // builders, so each item gets its own tile controls.
        itemsArea.Children.Add(Reg(new ScrollViewer
        {
            Name = "GridView",
            Content = Reg(new ItemsControl
            {
                Name = "TileList",
                ItemsPanel = new ItemsPanelTemplate { Content = Deferred(window.BuildItemsPanel) },
                ItemTemplate = new DataTemplate { Content = Deferred(window.BuildItemTile) }
            })
        }));

        // The list view is hidden at start. Columns are declared by hand, in-place editing and
        // sorting are off, and only one row can be selected, so rows keep the order of their
        // source.
        var itemGrid = Reg(new DataGrid
        {
            Name = "ItemGrid",
            IsVisible = false,
            AutoGenerateColumns = false,
            IsReadOnly = true,
            SelectionMode = DataGridSelectionMode.Single,
            CanUserResizeColumns = true,
            CanUserSortColumns = false,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            Background = new ImmutableSolidColorBrush(0xFF0A0D14),
            Foreground = new ImmutableSolidColorBrush(0xFFD3D3D3),
            FontSize = 13
        });
        // A double tap anywhere on the grid goes to OnGridDoubleTapped, the same gesture the Edit
        // entry's tooltip names.
        itemGrid.DoubleTapped += window.OnGridDoubleTapped;

        var itemMenu = new ContextMenu();
        // OnItemMenuOpening runs each time before the context menu appears.
        itemMenu.Opening += window.OnItemMenuOpening;
        itemMenu.Items.Add(Item("Run", "Run the selected item", window.OnMenuRunClick));
        itemMenu.Items.Add(Item("Set as next", "Mark the selected item as the next one (NEXT / Space runs it)", window.OnMenuSetNextClick));
        itemMenu.Items.Add(new Separator());
        itemMenu.Items.Add(Item("Copy URL", "Copy the full web address that runs the selected item (for the Stream Deck Website action or a browser)", window.OnMenuCopyUrlClick));
        itemMenu.Items.Add(Item("Copy for Companion", "Copy only the /control?cmd=… part, for the URI field of the Companion GET action", window.OnMenuCopyCompanionClick));
        itemMenu.Items.Add(new Separator());
        itemMenu.Items.Add(Item("Edit…", "Edit the selected item (or double-click it)", window.OnMenuEditClick));
        itemMenu.Items.Add(Item("Duplicate", "Make a copy of the selected item after it", window.OnMenuDuplicateClick));
        itemMenu.Items.Add(Item("Move earlier", "Move the selected item one place earlier", window.OnMenuMoveUpClick));
        itemMenu.Items.Add(Item("Move later", "Move the selected item one place later", window.OnMenuMoveDownClick));
        itemMenu.Items.Add(new Separator());
        itemMenu.Items.Add(Item("Export Item…", "Save the selected item to a .vuplayoutitem file", window.OnMenuExportItemClick));
        itemMenu.Items.Add(new Separator());
        itemMenu.Items.Add(Item("Delete…", "Delete the selected item (Del). Shift+Del deletes it without asking.", window.OnMenuDeleteClick));
        // This context menu is attached to the grid only.
        itemGrid.ContextMenu = itemMenu;

        // A narrow, unlabeled, fixed-width column whose cells come from a deferred builder.
        itemGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "",
            Width = new DataGridLength(44),
            CanUserResize = false,
            CellTemplate = new DataTemplate { Content = Deferred(window.BuildRowPlayButton) }
        });
        itemGrid.Columns.Add(new DataGridTextColumn { Header = "#", Binding = new ReflectionBinding("Number"), Width = new DataGridLength(55) });
        // The Start at column exists but is hidden at start.
        itemGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Start at",
            Width = new DataGridLength(130),
            IsVisible = false,
            CellTemplate = new DataTemplate { Content = Deferred(window.BuildScheduleCell) }
        });
        // A 14-pixel unlabeled column, fixed in width, with its own deferred cell builder.
        itemGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "",
            Width = new DataGridLength(14),
            CanUserResize = false,
            CellTemplate = new DataTemplate { Content = Deferred(window.BuildColorSwatch) }
        });
        // Name and Video are both 2-star columns, so they split the leftover width equally, each
        // at least 100 pixels; 600 spare pixels give 300 to each.
        itemGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Name",
            Width = new DataGridLength(2, DataGridLengthUnitType.Star),
            MinWidth = 100,
            CellTemplate = new DataTemplate { Content = Deferred(window.BuildNameCell) }
        });
        // Text columns bind by reflection to the named properties of each row's item, and these
        // are resolved by name at runtime rather than checked when the grid is built.
        itemGrid.Columns.Add(new DataGridTextColumn { Header = "Video", Binding = new ReflectionBinding("FileName"), Width = new DataGridLength(2, DataGridLengthUnitType.Star), MinWidth = 100 });
        itemGrid.Columns.Add(new DataGridTextColumn { Header = "Player", Binding = new ReflectionBinding("PlayerText"), Width = new DataGridLength(80) });
        itemGrid.Columns.Add(new DataGridTextColumn { Header = "Mode", Binding = new ReflectionBinding("ModeText"), Width = new DataGridLength(110) });
        itemGrid.Columns.Add(new DataGridTextColumn { Header = "End action", Binding = new ReflectionBinding("EndActionText"), Width = new DataGridLength(105) });
        itemGrid.Columns.Add(new DataGridTextColumn { Header = "PGM", Binding = new ReflectionBinding("PgmText"), Width = new DataGridLength(75) });
        itemGrid.Columns.Add(new DataGridTextColumn { Header = "After end", Binding = new ReflectionBinding("FollowText"), Width = new DataGridLength(110) });
        itemGrid.Columns.Add(new DataGridTextColumn { Header = "Web", Binding = new ReflectionBinding("WebText"), Width = new DataGridLength(70) });
        itemGrid.Columns.Add(new DataGridTextColumn { Header = "Steps", Binding = new ReflectionBinding("StepsText"), Width = new DataGridLength(110) });
        // The State cell is a deferred template, so the state styles defined above can apply to
        // the TextBlocks it builds.
        itemGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "State",
            Width = new DataGridLength(140),
            CellTemplate = new DataTemplate { Content = Deferred(window.BuildStateCell) }
        });
        itemsArea.Children.Add(itemGrid);

        // The empty-list message is hidden at start and centered over the shared cell.
        itemsArea.Children.Add(Reg(new TextBlock
        {
            Name = "EmptyText",
            IsVisible = false,
            Text = "This list is empty. Add a video or an action with the buttons above.",
            Foreground = new ImmutableSolidColorBrush(0xFF6E7789),
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        }));
        // WaitList is aligned to the bottom of the shared cell, so when shown it overlays the
        // lower edge of whichever view is visible. It starts hidden.
        itemsArea.Children.Add(Reg(new ItemsControl
        {
            Name = "WaitList",
            VerticalAlignment = VerticalAlignment.Bottom,
            IsVisible = false,
            ItemTemplate = new DataTemplate { Content = Deferred(window.BuildWaitBanner) }
        }));

        // Program bar
        layout.Children.Add(new Border
        {
            [Grid.RowProperty] = 3,
            Background = new ImmutableSolidColorBrush(0xFF0A0D14),
            BorderBrush = new ImmutableSolidColorBrush(0xFF2A2F3F),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 6, 8, 6),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 10,
                Children =
                {
                    new TextBlock
                    {
                        // The fixed Program label takes the Auto column. ProgramButtonList fills
                        // the rest, and its panel and per-button templates are deferred builders.
                        [Grid.ColumnProperty] = 0,
                        Text = "Program",
                        Classes = { "label" },
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    Reg(new ItemsControl
                    {
                        [Grid.ColumnProperty] = 1,
                        Name = "ProgramButtonList",
                        ItemsPanel = new ItemsPanelTemplate { Content = Deferred(window.BuildItemsPanel) },
                        ItemTemplate = new DataTemplate { Content = Deferred(BuildPlayoutButton) }
                    })
                }
            }
        });

        // The status line wraps, so a long message makes the last row taller and shrinks the item
        // area by the same amount.
        layout.Children.Add(Reg(new TextBlock
        {
            [Grid.RowProperty] = 4,
            Name = "StatusText",
            Foreground = new ImmutableSolidColorBrush(0xFFA0A8B5),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Text = "Click an item to run it. Right-click it to edit. Ctrl + drag an item to move it."
        }));

        // The scope is attached to the window and then completed, after which no more names can be
        // registered. Every Reg call therefore has to happen before this point.
        NameScope.SetNameScope(window, names);
        names.Complete();
    }

    /// <summary>
    /// Builds one style from a selector function and setters kept in the given order. A value may
    /// be a plain object or a DynamicResourceExtension, and each pair becomes one Setter.
    /// </summary>
    private static Style Rule(Func<Selector?, Selector> selector, params (AvaloniaProperty Property, object Value)[] setters)
    {
        var style = new Style(selector);
        foreach (var (property, value) in setters)
        {
            style.Setters.Add(new Setter(property, value));
        }
        return style;
    }

    /// <summary>
    /// Wraps a builder as deferred template content, so the builder runs, in a name scope of its
    /// own, when the template is applied, not now.
    /// </summary>
    private static object Deferred(Func<Control> build)
        => new Func<IServiceProvider?, object?>(_ => new TemplateResult<Control>(build(), new NameScope()));
}
