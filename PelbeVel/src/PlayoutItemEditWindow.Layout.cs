/*
 * Builds the playout item editor window entirely in code: InitializeComponent creates each
 * control, stores it in a field, registers it by name in one NameScope and wires its events to the
 * window's handlers. The scope is attached to the window and completed only after every named
 * control is registered, so name lookups resolve against the finished tree. addStyles runs before
 * any content is built and adds the window-level styles that the "label", "compact" and
 * "modeSelected" classes and the StepGrid name select on. The static helpers (makeLabel,
 * makeButton, makeNumberBox and the rest) give repeated controls one size, font and tooltip.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace PelbeVel;

public partial class PlayoutItemEditWindow : Window
{
    /// <summary>
    /// These control fields are declared null! and only InitializeComponent assigns them, so a
    /// handler or method that reads one before that call sees null.
    /// </summary>
    private TextBlock StatusText = null!;
    private TextBlock ItemTitle = null!;
    private ComboBox KindBox = null!;
    private TextBox LabelBox = null!;
    private Button Button_Color = null!;
    private Border ColorSwatch = null!;
    private Button Button_NoColor = null!;
    private ComboBox FollowBox = null!;
    private CheckBox ShowOnWebBox = null!;
    private CheckBox ScheduledBox = null!;
    private StackPanel TimePanel = null!;
    /// <summary>
    /// HourBox, MinuteBox and SecondBox come from makeNumberBox, so each has a minimum of 0 and
    /// shows two digits: a value of 7 reads "07".
    /// </summary>
    private NumericUpDown HourBox = null!;
    private NumericUpDown MinuteBox = null!;
    private NumericUpDown SecondBox = null!;
    private TextBlock NextDayHint = null!;
    private Button Button_TimeNow = null!;
    private Button Button_TimePlus1 = null!;
    private Button Button_TimePlus5 = null!;
    private ComboBox StartModeBox = null!;
    private TextBlock StartModeHint = null!;
    private StackPanel VideoPanel = null!;
    private ComboBox VideoBox = null!;
    private ComboBox ModeBox = null!;
    private TextBlock EndActionLabel = null!;
    private ComboBox EndActionBox = null!;
    private ComboBox PgmBox = null!;
    private StackPanel StepListPanel = null!;
    private Button Button_PreSteps = null!;
    private Button Button_StartSteps = null!;
    private Button Button_PostSteps = null!;
    private HeaderedContentControl StepsSection = null!;
    private Button Button_EditStep = null!;
    /// <summary>
    /// StepGrid shows its columns through reflection bindings (ValueText, ModeLabel, DelayText), so
    /// only the row objects' properties with those names fill the cells.
    /// </summary>
    private DataGrid StepGrid = null!;
    private HeaderedContentControl AddStepSection = null!;
    private Button Button_WaitGoStream = null!;
    private Button Button_AddScript = null!;
    private ComboBox ComboBox_DirectCommand = null!;
    private TextBlock DirectIndexLabel = null!;
    private NumericUpDown DirectIndexBox = null!;
    private TextBlock EventText = null!;
    private Border Step2Border = null!;
    private Button Button_ModeFixed = null!;
    private Button Button_ModeDecrease = null!;
    private Button Button_ModeIncrease = null!;
    private Button Button_ModeToggle = null!;
    private TextBlock StepLabel = null!;
    private TextBox StepBox = null!;
    private NumericUpDown DelayBox = null!;
    private ComboBox ComboBox_CondKind = null!;
    private ComboBox ComboBox_CondOperator = null!;
    private ComboBox ComboBox_CondInput = null!;
    private Button Button_Add = null!;
    private Button Button_AddWait = null!;
    private Button Button_Ok = null!;

    /// <summary>Builds the window: the item settings, the step list and the block that adds a step.</summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();
        Title = "Playout item";
        Width = 1135;
        Height = 860;
        MinWidth = 1135;
        MinHeight = 740;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        addStyles();

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,*,Auto"), RowSpacing = 8 };
        Content = new Border { Background = makeBrush(0xFF0F131E), Padding = new Thickness(12), Child = root };

        // Status line
        StatusText = named(scope, "StatusText", new TextBlock
        {
            Foreground = makeBrush(0xFFD8DEE9),
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 2
        });
        StatusText.Bind(ToolTip.TipProperty, new ReflectionBinding("Text") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
        StatusText.Text = "Set the item, then add its steps.";
        var statusBorder = new Border
        {
            Background = makeBrush(0xFF0A0D14),
            BorderBrush = makeBrush(0xFF2A2F3F),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10),
            Height = 62,
            Child = StatusText
        };
        Grid.SetRow(statusBorder, 0);
        root.Children.Add(statusBorder);

        // Title of the edited item
        ItemTitle = named(scope, "ItemTitle", new TextBlock { Classes = { "selectedName" }, MaxWidth = 700 });
        var titlePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            MinHeight = 22,
            Children = { new TextBlock { Classes = { "selectedTitle" }, Text = "Editing item:" }, ItemTitle }
        };
        Grid.SetRow(titlePanel, 1);
        root.Children.Add(titlePanel);

        // ITEM section
        KindBox = named(scope, "KindBox", makeComboBox(100, "Video: plays a video of the GoStream. Action: no video, only steps."));
        KindBox.SelectionChanged += OnKindChanged;
        LabelBox = named(scope, "LabelBox", new TextBox
        {
            Width = 260,
            Height = 24,
            MinHeight = 24,
            FontSize = 13,
            Padding = new Thickness(5, 2, 0, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            PlaceholderText = "the video name when empty"
        });
        ToolTip.SetTip(LabelBox, "The name shown on the button and in the list. Empty: the name of the video.");
        ColorSwatch = named(scope, "ColorSwatch", new Border
        {
            Width = 48,
            Height = 16,
            CornerRadius = new CornerRadius(2),
            Background = makeBrush(0xFF3A4560)
        });
        Button_Color = named(scope, "Button_Color", makeButton(ColorSwatch, 60, 24, "Choose the color of the item", OnColorClick));
        Button_Color.Padding = new Thickness(2);
        Button_NoColor = named(scope, "Button_NoColor", makeButton("No color", 80, 24, "Use the default color", OnNoColorClick));
        FollowBox = named(scope, "FollowBox", makeComboBox(150, "Cue next: the next item is only marked (NEXT runs it). Play next: the next item starts at once."));
        ShowOnWebBox = named(scope, "ShowOnWebBox", new CheckBox
        {
            Content = "Show on web panel",
            Margin = new Thickness(8, 0, 0, 0),
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        });
        ToolTip.SetTip(ShowOnWebBox, "Show this item on the Playout page of the web panel, so it can be started from a phone or tablet. Off: the item does not appear there.");
        var itemRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                makeLabel("Type:"),
                KindBox,
                makeLabel("Label:", 8),
                LabelBox,
                makeLabel("Color:", 8),
                Button_Color,
                Button_NoColor,
                makeLabel("After it ends:", 8),
                FollowBox,
                ShowOnWebBox
            }
        };

        ScheduledBox = named(scope, "ScheduledBox", new CheckBox
        {
            Content = "Start at:",
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        });
        ToolTip.SetTip(ScheduledBox, "Start this item by itself at this time of day (by the clock of this computer). Switched off, the time is kept but the item does not start by itself.");
        ScheduledBox.IsCheckedChanged += OnScheduledChanged;
        HourBox = named(scope, "HourBox", makeNumberBox(23, 1, "00", 36, "Hour (0–23). Mouse wheel: 1, Ctrl: 5, Shift: 10."));
        MinuteBox = named(scope, "MinuteBox", makeNumberBox(59, 1, "00", 36, "Minute (0–59). Mouse wheel: 1, Ctrl: 5, Shift: 10 — past 59 the hour steps too."));
        SecondBox = named(scope, "SecondBox", makeNumberBox(59, 1, "00", 36, "Second (0–59). Mouse wheel: 1, Ctrl: 5, Shift: 10 — past 59 the minute steps too."));
        TimePanel = named(scope, "TimePanel", new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { HourBox, makeLabel(":"), MinuteBox, makeLabel(":"), SecondBox }
        });
        NextDayHint = named(scope, "NextDayHint", new TextBlock
        {
            Text = "+1",
            Classes = { "label" },
            Foreground = makeBrush(0xFF9AB0D0),
            FontWeight = FontWeight.SemiBold,
            IsVisible = false
        });
        ToolTip.SetTip(NextDayHint, "This time is before the start of the broadcast day of the list, so it belongs to the end of the broadcast day: the next calendar day, after midnight.");
        Button_TimeNow = named(scope, "Button_TimeNow", makeButton("Now", 50, 24, "Set the start time to the time now", OnTimeNowClick));
        Button_TimePlus1 = named(scope, "Button_TimePlus1", makeButton("+1 min", 60, 24, "Add 1 minute to the start time", OnTimePlus1Click));
        Button_TimePlus5 = named(scope, "Button_TimePlus5", makeButton("+5 min", 60, 24, "Add 5 minutes to the start time", OnTimePlus5Click));
        StartModeBox = named(scope, "StartModeBox", makeComboBox(120, "Soft start: waits until the running item has ended, then starts. Hard start: starts exactly on time and interrupts the running item."));
        StartModeHint = named(scope, "StartModeHint", new TextBlock
        {
            Classes = { "label" },
            Foreground = makeBrush(0xFF6E7789),
            Text = "Soft start waits for the running item to end."
        });
        var scheduleRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                ScheduledBox,
                TimePanel,
                NextDayHint,
                Button_TimeNow,
                Button_TimePlus1,
                Button_TimePlus5,
                StartModeBox,
                StartModeHint
            }
        };

        VideoBox = named(scope, "VideoBox", makeComboBox(380, "The videos of the GoStream, by player and group. Where a video is, is decided by the GoStream.", "pick a video…"));
        VideoBox.SelectionChanged += OnVideoChanged;
        ModeBox = named(scope, "ModeBox", makeComboBox(140, "The play mode of the player for this video. Keep current: the player setting does not change."));
        ModeBox.SelectionChanged += OnModeChanged;
        EndActionLabel = named(scope, "EndActionLabel", makeLabel("End action:", 8));
        EndActionBox = named(scope, "EndActionBox", makeComboBox(130, "What the player does at the end of the video. The choices depend on the mode."));
        PgmBox = named(scope, "PgmBox", makeComboBox(80, "No: the video only plays. Cut: the player goes to Program at once. Auto: the player goes to Preview, then the selected transition runs."));
        VideoPanel = named(scope, "VideoPanel", new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                makeLabel("Video:"),
                VideoBox,
                makeLabel("Mode:", 8),
                ModeBox,
                EndActionLabel,
                EndActionBox,
                makeLabel("Send to PGM:", 8),
                PgmBox
            }
        });

        var itemSection = new HeaderedContentControl
        {
            Classes = { "section", "neutral" },
            Header = "ITEM",
            Content = new StackPanel { Spacing = 8, Children = { itemRow, scheduleRow, VideoPanel } }
        };
        Grid.SetRow(itemSection, 2);
        root.Children.Add(itemSection);

        // Which step list is edited
        Button_PreSteps = named(scope, "Button_PreSteps", makeButton("Before the video (Pre)", 180, 28,
            "Work on the steps that run before the video starts: new steps are added here, and the list below shows them", OnPreStepsClick));
        Button_StartSteps = named(scope, "Button_StartSteps", makeButton("After start", 110, 28,
            "Work on the steps that run once the video has really started playing (the delay counts from the start) — also in loop mode", OnStartStepsClick));
        Button_PostSteps = named(scope, "Button_PostSteps", makeButton("At the end (Post)", 150, 28,
            "Work on the steps that run when the video ends by itself (not after STOP or when another item starts)", OnPostStepsClick));
        StepListPanel = named(scope, "StepListPanel", new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    Text = "Steps for:",
                    Classes = { "label" },
                    FontWeight = FontWeight.SemiBold,
                    Foreground = makeBrush(0xFFC9D1E0)
                },
                Button_PreSteps,
                Button_StartSteps,
                Button_PostSteps
            }
        });
        Grid.SetRow(StepListPanel, 3);
        root.Children.Add(StepListPanel);

        // STEPS section
        Button_EditStep = named(scope, "Button_EditStep", makeButton("Edit step", 80, 24,
            "Load the selected step into blocks 1–3 above to change it (or double-click its function).", OnEditStepClick));
        var stepButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                makeButton("▲ Up", 70, 24, "Move the selected step up — it runs earlier.", OnMoveUpClick),
                makeButton("▼ Down", 70, 24, "Move the selected step down — it runs later.", OnMoveDownClick),
                Button_EditStep,
                makeButton("Copy", 65, 24, "Copy the selected steps (Ctrl+C). They can be pasted here, in the Button Actions or in the Triggers window.", OnCopyStepsClick),
                makeButton("Paste", 65, 24, "Paste copied steps — also those copied in the Button Actions or Triggers window (Ctrl+V).", OnPasteClick),
                makeButton("Delete selected", 120, 24, "Delete the selected steps (Del). Shift+Del deletes them without asking.", OnDeleteStepsClick),
                makeButton("Test steps", 90, 24, "Run the steps of this list now, to try them (the video does not start).", OnTestStepsClick)
            }
        };
        Grid.SetRow(stepButtons, 0);

        StepGrid = named(scope, "StepGrid", new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = false,
            SelectionMode = DataGridSelectionMode.Extended,
            CanUserResizeColumns = true,
            CanUserSortColumns = false,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            Background = makeBrush(0xFF0A0D14),
            Foreground = makeBrush(0xFFD3D3D3),
            FontSize = 13
        });
        Grid.SetRow(StepGrid, 1);
        StepGrid.BeginningEdit += OnStepBeginningEdit;
        StepGrid.CellEditEnded += OnStepCellEditEnded;
        StepGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "On",
            Width = new DataGridLength(40),
            CanUserResize = false,
            CellTemplate = new FuncDataTemplate<object>((_, _) => buildOnCell())
        });
        StepGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Function",
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            MinWidth = 80,
            IsReadOnly = true,
            CellTemplate = new FuncDataTemplate<object>((_, _) => buildFunctionCell())
        });
        StepGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Value",
            Binding = new ReflectionBinding("ValueText") { Mode = BindingMode.TwoWay },
            Width = new DataGridLength(75),
            CanUserResize = false
        });
        StepGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Action",
            Binding = new ReflectionBinding("ModeLabel"),
            Width = new DataGridLength(100),
            IsReadOnly = true
        });
        StepGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Delay ms",
            Binding = new ReflectionBinding("DelayText") { Mode = BindingMode.TwoWay },
            Width = new DataGridLength(75),
            CanUserResize = false
        });
        StepGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Only if",
            Width = new DataGridLength(220),
            MinWidth = 100,
            CellTemplate = new FuncDataTemplate<object>((_, _) => buildOnlyIfCell())
        });

        StepsSection = named(scope, "StepsSection", new HeaderedContentControl
        {
            Classes = { "section" },
            Header = "STEPS — RUN FROM TOP TO BOTTOM",
            Content = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                RowSpacing = 6,
                Children = { stepButtons, StepGrid }
            }
        });
        Grid.SetRow(StepsSection, 5);
        root.Children.Add(StepsSection);

        // ADD A STEP section, block 1: the function
        Button_WaitGoStream = named(scope, "Button_WaitGoStream", makeButton("Listen for GoStream event", 190, 28,
            "Start listening, then change the setting on the GoStream device or in this app that the step should do.", OnWaitGoStreamClick));
        Button_AddScript = named(scope, "Button_AddScript", makeButton("Add script…", 100, 28,
            "Write a script: several commands for the GoStream, FENVONEX Titler and Playout, one per line. 'Save and close' adds it to the list with the Delay and 'Only if' set below.", OnCaptureScriptClick));
        ComboBox_DirectCommand = named(scope, "ComboBox_DirectCommand", makeComboBox(190,
            "Commands the device never reports back, so they cannot be captured by listening.", "pick a command…"));
        ComboBox_DirectCommand.SelectionChanged += OnDirectCommandSelected;
        DirectIndexLabel = named(scope, "DirectIndexLabel", makeLabel("Index:"));
        DirectIndexLabel.IsVisible = false;
        Grid.SetColumn(DirectIndexLabel, 0);
        DirectIndexBox = named(scope, "DirectIndexBox", makeNumberBox(99, 1, "0", 40, "The index the command needs (scene, macro, player, item…)"));
        DirectIndexBox.Value = 0;
        DirectIndexBox.IsVisible = false;
        DirectIndexBox.ValueChanged += OnDirectIndexChanged;
        Grid.SetColumn(DirectIndexBox, 1);
        EventText = named(scope, "EventText", new TextBlock
        {
            Text = "No function captured.",
            Classes = { "label" },
            TextWrapping = TextWrapping.Wrap
        });
        Grid.SetColumn(EventText, 2);
        var block1 = makeBlock(new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { makeBadge("1"), Button_WaitGoStream, makeOr(), Button_AddScript, makeOr(), ComboBox_DirectCommand }
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
                    ColumnSpacing = 8,
                    Margin = new Thickness(30, 0, 0, 0),
                    MinHeight = 24,
                    Children = { DirectIndexLabel, DirectIndexBox, EventText }
                }
            }
        });

        // Block 2: what the step does with the value
        Button_ModeFixed = named(scope, "Button_ModeFixed", makeButton("Assign fixed value", 130, 28, "The step sets the captured value.", OnModeFixedClick));
        Button_ModeFixed.IsEnabled = false;
        Button_ModeDecrease = named(scope, "Button_ModeDecrease", makeButton("Decrease value", 110, 28, "The step decreases the value by the Step.", OnModeDecreaseClick));
        Button_ModeDecrease.IsEnabled = false;
        Button_ModeIncrease = named(scope, "Button_ModeIncrease", makeButton("Increase value", 110, 28, "The step increases the value by the Step.", OnModeIncreaseClick));
        Button_ModeIncrease.IsEnabled = false;
        Button_ModeToggle = named(scope, "Button_ModeToggle", makeButton("Toggle", 80, 28, "The step switches the setting on / off.", OnModeToggleClick));
        Button_ModeToggle.IsEnabled = false;
        StepLabel = named(scope, "StepLabel", makeLabel("Step:", 6));
        StepLabel.Opacity = 0.4;
        StepBox = named(scope, "StepBox", new TextBox
        {
            Text = "1",
            IsEnabled = false,
            Width = 60,
            Height = 24,
            MinHeight = 24,
            FontSize = 13,
            Padding = new Thickness(5, 2, 0, 0),
            VerticalContentAlignment = VerticalAlignment.Center
        });
        ToolTip.SetTip(StepBox, "How much a Decrease / Increase step changes the value.");
        Step2Border = named(scope, "Step2Border", makeBlock(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { makeBadge("2"), Button_ModeFixed, Button_ModeDecrease, Button_ModeIncrease, Button_ModeToggle, StepLabel, StepBox }
        }));

        // Block 3: delay, condition and adding
        DelayBox = named(scope, "DelayBox", makeNumberBox(9999999, 10, "0", 75,
            "Wait this long before the function, at most 9999999 ms. For a wait step this is the length of the wait."));
        DelayBox.Value = 0;
        ComboBox_CondKind = named(scope, "ComboBox_CondKind", makeComboBox(115, "The step runs only when this condition is true."));
        ComboBox_CondKind.SelectionChanged += OnCondKindChanged;
        ComboBox_CondOperator = named(scope, "ComboBox_CondOperator", makeComboBox(120, "Is or is not"));
        ComboBox_CondInput = named(scope, "ComboBox_CondInput", makeComboBox(130, "The input of the condition"));
        Button_Add = named(scope, "Button_Add", makeButton("Add to list", 140, 28,
            "Add the captured function, the picked command or the written script as a step.", OnAddClick));
        Button_Add.Margin = new Thickness(6, 0, 0, 0);
        Button_Add.IsEnabled = false;
        Button_AddWait = named(scope, "Button_AddWait", makeButton("Add wait", 85, 28, "Add a step that only waits, for the Delay.", OnAddWaitClick));
        var block3 = makeBlock(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                makeBadge("3"),
                makeLabel("Delay (ms):"),
                DelayBox,
                makeLabel("Only if:", 6),
                ComboBox_CondKind,
                ComboBox_CondOperator,
                ComboBox_CondInput,
                Button_Add,
                Button_AddWait
            }
        });

        var blocks = new StackPanel { Spacing = 6, Children = { block1, Step2Border, block3 } };
        Grid.SetColumn(blocks, 0);
        var cancelCapture = new Button
        {
            Content = "Cancel",
            Width = 80,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        Grid.SetColumn(cancelCapture, 1);
        cancelCapture.Click += OnCancelCaptureClick;
        ToolTip.SetTip(cancelCapture, "Stop listening and discard the captured function.");

        AddStepSection = named(scope, "AddStepSection", new HeaderedContentControl
        {
            Classes = { "section" },
            Header = "ADD A STEP",
            Content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 10,
                Children = { blocks, cancelCapture }
            }
        });
        Grid.SetRow(AddStepSection, 4);
        root.Children.Add(AddStepSection);

        // OK / Cancel
        var hint = new TextBlock
        {
            Text = "Steps run from top to bottom. If the video of the item is missing on the GoStream, none of its steps run.",
            Foreground = makeBrush(0xFF6E7789),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(hint, 0);
        Button_Ok = named(scope, "Button_Ok", makeButton("OK", 100, 30, "Keep the changes and close", OnOkClick));
        Button_Ok.HorizontalContentAlignment = HorizontalAlignment.Center;
        Button_Ok.VerticalContentAlignment = VerticalAlignment.Center;
        Grid.SetColumn(Button_Ok, 1);
        var cancelButton = makeButton("Cancel", 100, 30, "Discard the changes and close", OnCloseCancelClick);
        cancelButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        cancelButton.VerticalContentAlignment = VerticalAlignment.Center;
        Grid.SetColumn(cancelButton, 2);
        var bottomRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 8,
            Children = { hint, Button_Ok, cancelButton }
        };
        Grid.SetRow(bottomRow, 6);
        root.Children.Add(bottomRow);

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Styles are added to the window itself, so they reach every control built later in
    /// InitializeComponent, including the DataGrid's headers and the NumericUpDown template parts.
    /// </summary>
    private void addStyles()
    {
        // A Button with the "modeSelected" class takes its background and border from the
        // resources SwitchPVWActiveBg and SwitchPVWActiveBorder, looked up when the style is
        // applied.
        Styles.Add(new Style(x => x.OfType<Button>().Class("modeSelected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SwitchPVWActiveBg")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("SwitchPVWActiveBorder")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1))
            }
        });
        // Text inside a selected button takes the border color, so the label matches the
        // highlighted frame.
        Styles.Add(new Style(x => x.OfType<Button>().Class("modeSelected").Descendant().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("SwitchPVWActiveBorder")) }
        });
        // This selector matches by Name, which works only because named sets Name to "StepGrid" on
        // the grid.
        Styles.Add(new Style(x => x.OfType<DataGrid>().Name("StepGrid").Descendant().OfType<DataGridColumnHeader>())
        {
            Setters = { new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 0, 2, 0)) }
        });
        // The "label" class is the one makeLabel and several TextBlocks in InitializeComponent
        // add; it centers them vertically next to 24-pixel inputs.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("label"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, makeBrush(0xFF9AA4B8)),
                new Setter(TextBlock.FontSizeProperty, 13d),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });
        // The "compact" class is added by makeNumberBox to every number box, so these four styles
        // apply to all of them.
        Styles.Add(new Style(x => x.OfType<NumericUpDown>().Class("compact"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(NumericUpDown.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(NumericUpDown.HorizontalContentAlignmentProperty, HorizontalAlignment.Center)
            }
        });
        // Template() reaches into the NumericUpDown's own template, so the spinner part loses its
        // minimum height and padding too.
        Styles.Add(new Style(x => x.OfType<NumericUpDown>().Class("compact").Template().OfType<ButtonSpinner>())
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center)
            }
        });
        // The inner TextBox is fixed at 24 pixels high, the same as the Height makeNumberBox gives
        // the box, and centers its text.
        Styles.Add(new Style(x => x.OfType<NumericUpDown>().Class("compact").Template().OfType<TextBox>())
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(Layoutable.HeightProperty, 24d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(TextBox.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(TextBox.TextAlignmentProperty, TextAlignment.Center)
            }
        });
        // The DockPanel inside the inner TextBox's template also loses its margin; without this
        // the text could sit off center in the short box.
        Styles.Add(new Style(x => x.OfType<NumericUpDown>().Class("compact").Template().OfType<TextBox>().Template().OfType<DockPanel>())
        {
            Setters = { new Setter(Layoutable.MarginProperty, new Thickness(0)) }
        });
    }

    /// <summary>
    /// Sets Name and registers the element under the same string, then hands it back so one
    /// expression can assign the field. Every call has to come before scope.Complete() in
    /// InitializeComponent, since a completed scope takes no more registrations.
    /// </summary>
    private static T named<T>(INameScope scope, string name, T element) where T : StyledElement
    {
        element.Name = name;
        scope.Register(name, element);
        return element;
    }

    /// <summary>
    /// The value is read as alpha, red, green, blue: 0xFF0F131E is fully opaque with red 0x0F,
    /// green 0x13 and blue 0x1E.
    /// </summary>
    private static IBrush makeBrush(uint argb) => new ImmutableSolidColorBrush(argb);

    /// <summary>
    /// leftMargin adds space only on the left, spacing a label from the control before it in a
    /// horizontal row.
    /// </summary>
    private static TextBlock makeLabel(string text, double leftMargin = 0) =>
        new TextBlock { Text = text, Classes = { "label" }, Margin = new Thickness(leftMargin, 0, 0, 0) };

    private static TextBlock makeOr() =>
        new TextBlock
        {
            Text = "or",
            Foreground = makeBrush(0xFF6E7789),
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        };

    /// <summary>
    /// Every combo box is 24 pixels high to line up with the buttons and number boxes in the same
    /// rows.
    /// </summary>
    private static ComboBox makeComboBox(double width, string tip, string? placeholder = null)
    {
        var box = new ComboBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            Width = width,
            Height = 24,
            MinHeight = 24,
            FontSize = 13,
            Padding = new Thickness(5, 2, 0, 0),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // A null placeholder leaves the ComboBox's own default in place.
        if ( placeholder != null )
            box.PlaceholderText = placeholder;
        ToolTip.SetTip(box, tip);
        return box;
    }

    /// <summary>
    /// content may be a string or a control; Button_Color passes the ColorSwatch border, so the
    /// button shows the chosen color.
    /// </summary>
    private static Button makeButton(object content, double width, double height, string tip, EventHandler<RoutedEventArgs> click)
    {
        // MinHeight is set equal to Height so the button keeps that height even where the theme
        // asks for a larger minimum.
        var button = new Button { Content = content, Width = width, Height = height, MinHeight = height };
        ToolTip.SetTip(button, tip);
        // The handler is attached once, here, so each button built by this helper runs exactly one
        // click handler.
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Minimum is always 0, so no number box built here accepts a negative value; maximum sets the
    /// upper bound, such as 23 for the hour or 9999999 for the delay.
    /// </summary>
    private static NumericUpDown makeNumberBox(decimal maximum, decimal increment, string format, double width, string tip)
    {
        // With ShowButtonSpinner off, the value changes only by typing, the keyboard or the mouse
        // wheel.
        var box = new NumericUpDown
        {
            Classes = { "compact" },
            Minimum = 0,
            Maximum = maximum,
            Increment = increment,
            FormatString = format,
            ShowButtonSpinner = false,
            Height = 24,
            Width = width,
            MinWidth = width,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(box, tip);
        return box;
    }

    /// <summary>
    /// Draws the small numbered square in front of each of the three blocks of the add-step
    /// section.
    /// </summary>
    private static Border makeBadge(string number) =>
        new Border
        {
            Background = makeBrush(0xFF1B2233),
            CornerRadius = new CornerRadius(3),
            Width = 22,
            Height = 22,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = number,
                Foreground = makeBrush(0xFF8FA0C0),
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

    /// <summary>
    /// Wraps a block of the add-step section in the same thin rounded frame; Step2Border keeps a
    /// reference to one of them.
    /// </summary>
    private static Border makeBlock(Control child) =>
        new Border
        {
            BorderBrush = makeBrush(0xFF2A2F3F),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8),
            Child = child
        };
}
