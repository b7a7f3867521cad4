/*
 * Builds the whole window in code: styles first, then a four-row grid holding the status line, the
 * new-button and add-step panels, the button list beside the step grid, and the footer with the
 * preset and close buttons. Each named control is kept in a field, registered in one NameScope,
 * and has its events attached to handlers of this partial class. The NameScope is set on the
 * window and completed only after every control is registered.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace PelbeVel
{
    /// <summary>
    /// The window where every button gets its steps: functions captured from
    /// the device, picked commands, scripts and waits, each with a delay and
    /// an optional condition.
    /// </summary>
    public partial class ButtonActionsWindow : Window
    {
        /// <summary>
        /// Every field below stays null until InitializeComponent assigns it.
        /// </summary>
        private TextBlock StatusText;
        private ComboBox ComboBox_Trigger;
        private ComboBox ComboBox_Input;
        private ComboBox ComboBox_Phase;
        private Button Button_AddGroup;
        private Button Button_DeleteGroup;
        private Button Button_WaitGoStream;
        private Button Button_AddScript;
        private ComboBox ComboBox_DirectCommand;
        private TextBlock DirectIndexLabel;
        private NumericUpDown DirectIndexBox;
        private TextBlock EventText;
        private Border Step2Border;
        private Button Button_ModeFixed;
        private Button Button_ModeDecrease;
        private Button Button_ModeIncrease;
        private Button Button_ModeToggle;
        private TextBlock StepLabel;
        private TextBox StepBox;
        private NumericUpDown DelayBox;
        private ComboBox ComboBox_CondKind;
        private ComboBox ComboBox_CondOperator;
        private ComboBox ComboBox_CondInput;
        private Button Button_Add;
        private Button Button_AddWait;
        private Button Button_Cancel;
        private ListBox GroupList;
        private Button Button_CopyGroup;
        private Button Button_PasteGroup;
        private TextBlock ClipboardText;
        private TextBlock GroupTitle;
        private TextBlock GroupRunsOn;
        private HeaderedContentControl StepsSection;
        private Button Button_MoveUp;
        private Button Button_MoveDown;
        private Button Button_EditStep;
        private Button Button_CopySteps;
        private Button Button_PasteSteps;
        private Button Button_DeleteSelected;
        /// <summary>
        /// The "StepGrid" and "GroupList" names are also used by the header and item padding
        /// styles, so renaming either control drops its style. Only the Value and Delay ms columns
        /// edit data, through TwoWay bindings to ValueText and DelayText.
        /// </summary>
        private DataGrid StepGrid;
        private TextBlock NoSelectionText;
        private Button Button_SavePreset;
        private Button Button_LoadPreset;
        private Button Button_Close;

        private void InitializeComponent()
        {
            var nameScope = new NameScope();

            Title = "Button Actions";
            Width = 1340;
            Height = 720;
            MinWidth = 1340;
            MinHeight = 620;

            // Styles
            var modeSelectedStyle = new Style(x => x.OfType<Button>().Class("modeSelected"));
            modeSelectedStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SwitchPVWActiveBg")));
            modeSelectedStyle.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("SwitchPVWActiveBorder")));
            modeSelectedStyle.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)));
            Styles.Add(modeSelectedStyle);

            var modeSelectedTextStyle = new Style(x => x.OfType<Button>().Class("modeSelected").Descendant().OfType<TextBlock>());
            modeSelectedTextStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("SwitchPVWActiveBorder")));
            Styles.Add(modeSelectedTextStyle);

            var stepGridHeaderStyle = new Style(x => x.OfType<DataGrid>().Name("StepGrid").Descendant().OfType<DataGridColumnHeader>());
            stepGridHeaderStyle.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 0, 2, 0)));
            Styles.Add(stepGridHeaderStyle);

            var groupListItemStyle = new Style(x => x.OfType<ListBox>().Name("GroupList").Descendant().OfType<ListBoxItem>());
            groupListItemStyle.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 5, 6, 5)));
            Styles.Add(groupListItemStyle);

            var compactStyle = new Style(x => x.OfType<NumericUpDown>().Class("compact"));
            compactStyle.Setters.Add(new Setter(Layoutable.MinHeightProperty, 0d));
            compactStyle.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0)));
            compactStyle.Setters.Add(new Setter(NumericUpDown.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            compactStyle.Setters.Add(new Setter(NumericUpDown.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
            Styles.Add(compactStyle);

            var compactSpinnerStyle = new Style(x => x.OfType<NumericUpDown>().Class("compact").Template().OfType<ButtonSpinner>());
            compactSpinnerStyle.Setters.Add(new Setter(Layoutable.MinHeightProperty, 0d));
            compactSpinnerStyle.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0)));
            compactSpinnerStyle.Setters.Add(new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            compactSpinnerStyle.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
            Styles.Add(compactSpinnerStyle);

            var compactTextBoxStyle = new Style(x => x.OfType<NumericUpDown>().Class("compact").Template().OfType<TextBox>());
            compactTextBoxStyle.Setters.Add(new Setter(Layoutable.MinHeightProperty, 0d));
            compactTextBoxStyle.Setters.Add(new Setter(Layoutable.HeightProperty, 24d));
            compactTextBoxStyle.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0)));
            compactTextBoxStyle.Setters.Add(new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            compactTextBoxStyle.Setters.Add(new Setter(TextBox.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
            compactTextBoxStyle.Setters.Add(new Setter(TextBox.TextAlignmentProperty, TextAlignment.Center));
            Styles.Add(compactTextBoxStyle);

            var compactDockStyle = new Style(x => x.OfType<NumericUpDown>().Class("compact").Template().OfType<TextBox>().Template().OfType<DockPanel>());
            compactDockStyle.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(0)));
            Styles.Add(compactDockStyle);

            // Root
            var root = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF0F131E),
                Padding = new Thickness(12)
            };
            DragDrop.SetAllowDrop(root, true);
            Content = root;

            var layout = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
                RowSpacing = 10
            };
            root.Child = layout;

            // Row 0: status
            StatusText = new TextBlock
            {
                Name = "StatusText",
                Text = "Select a button in the list, or add a new one above. Add its steps with steps 1–3; they appear in the list on the right.",
                Foreground = new ImmutableSolidColorBrush(0xFFD8DEE9),
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap
            };
            nameScope.Register("StatusText", StatusText);
            var statusBorder = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF0A0D14),
                BorderBrush = new ImmutableSolidColorBrush(0xFF2A2F3F),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10),
                MinHeight = 64,
                Child = StatusText
            };
            Grid.SetRow(statusBorder, 0);
            layout.Children.Add(statusBorder);

            // Row 1: new button and add step
            var topGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("352,*"),
                ColumnSpacing = 12
            };
            Grid.SetRow(topGrid, 1);
            layout.Children.Add(topGrid);

            var newButtonSection = new HeaderedContentControl { Header = "NEW BUTTON" };
            newButtonSection.Classes.Add("section");
            newButtonSection.Classes.Add("neutral");
            Grid.SetColumn(newButtonSection, 0);
            topGrid.Children.Add(newButtonSection);

            var newButtonPanel = new StackPanel { Spacing = 6 };
            newButtonSection.Content = newButtonPanel;

            var triggerRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            newButtonPanel.Children.Add(triggerRow);

            ComboBox_Trigger = new ComboBox
            {
                Name = "ComboBox_Trigger",
                Width = 76,
                Height = 24,
                MinHeight = 24,
                FontSize = 13,
                Padding = new Thickness(5, 2, 0, 0),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            nameScope.Register("ComboBox_Trigger", ComboBox_Trigger);
            ToolTip.SetTip(ComboBox_Trigger, "The button the steps belong to.");
            ToolTip.SetShowDelay(ComboBox_Trigger, 2000);
            ComboBox_Trigger.SelectionChanged += OnTriggerChanged;
            triggerRow.Children.Add(ComboBox_Trigger);

            ComboBox_Input = new ComboBox
            {
                Name = "ComboBox_Input",
                Width = 140,
                Height = 24,
                MinHeight = 24,
                FontSize = 13,
                Padding = new Thickness(5, 2, 0, 0),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            nameScope.Register("ComboBox_Input", ComboBox_Input);
            ToolTip.SetTip(ComboBox_Input, "Run only for this input, or for any input.");
            ToolTip.SetShowDelay(ComboBox_Input, 2000);
            triggerRow.Children.Add(ComboBox_Input);

            ComboBox_Phase = new ComboBox
            {
                Name = "ComboBox_Phase",
                Width = 80,
                Height = 24,
                MinHeight = 24,
                FontSize = 13,
                Padding = new Thickness(5, 2, 0, 0),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            nameScope.Register("ComboBox_Phase", ComboBox_Phase);
            ToolTip.SetTip(ComboBox_Phase, "PRE runs before the button's own function — only when the button is pressed in this app or on a connected controller. POST runs after it.");
            ToolTip.SetShowDelay(ComboBox_Phase, 2000);
            triggerRow.Children.Add(ComboBox_Phase);

            var groupButtonsRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            newButtonPanel.Children.Add(groupButtonsRow);

            Button_AddGroup = new Button
            {
                Name = "Button_AddGroup",
                Content = "Add button",
                Width = 110,
                Height = 26,
                MinHeight = 26
            };
            nameScope.Register("Button_AddGroup", Button_AddGroup);
            ToolTip.SetTip(Button_AddGroup, "Add the button to the list (or select it, if it is already there), then add its steps with steps 1–3.");
            ToolTip.SetShowDelay(Button_AddGroup, 2000);
            Button_AddGroup.Click += OnAddGroupClick;
            groupButtonsRow.Children.Add(Button_AddGroup);

            Button_DeleteGroup = new Button
            {
                Name = "Button_DeleteGroup",
                Content = "Delete button",
                Width = 110,
                Height = 26,
                MinHeight = 26
            };
            nameScope.Register("Button_DeleteGroup", Button_DeleteGroup);
            ToolTip.SetTip(Button_DeleteGroup, "Delete the selected button with all of its steps.");
            ToolTip.SetShowDelay(Button_DeleteGroup, 2000);
            Button_DeleteGroup.Click += OnDeleteGroupClick;
            groupButtonsRow.Children.Add(Button_DeleteGroup);

            var addStepSection = new HeaderedContentControl { Header = "ADD A STEP TO THE SELECTED BUTTON" };
            addStepSection.Classes.Add("section");
            Grid.SetColumn(addStepSection, 1);
            topGrid.Children.Add(addStepSection);

            var addStepGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 10
            };
            addStepSection.Content = addStepGrid;

            var stepsPanel = new StackPanel { Spacing = 6 };
            Grid.SetColumn(stepsPanel, 0);
            addStepGrid.Children.Add(stepsPanel);

            // Step 1
            var step1Border = new Border
            {
                BorderBrush = new ImmutableSolidColorBrush(0xFF2A2F3F),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8)
            };
            stepsPanel.Children.Add(step1Border);

            var step1Panel = new StackPanel { Spacing = 6 };
            step1Border.Child = step1Panel;

            var step1Row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            step1Panel.Children.Add(step1Row);

            step1Row.Children.Add(new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF1B2233),
                CornerRadius = new CornerRadius(3),
                Width = 22,
                Height = 22,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "1",
                    Foreground = new ImmutableSolidColorBrush(0xFF8FA0C0),
                    FontWeight = FontWeight.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            });

            Button_WaitGoStream = new Button
            {
                Name = "Button_WaitGoStream",
                Content = "Listen for GoStream event",
                Width = 190,
                Height = 28,
                MinHeight = 28
            };
            nameScope.Register("Button_WaitGoStream", Button_WaitGoStream);
            ToolTip.SetTip(Button_WaitGoStream, "Start listening, then change the setting on the GoStream device or in this app that the button should also do.");
            ToolTip.SetShowDelay(Button_WaitGoStream, 2000);
            Button_WaitGoStream.Click += OnWaitGoStreamClick;
            step1Row.Children.Add(Button_WaitGoStream);

            step1Row.Children.Add(new TextBlock
            {
                Text = "or",
                Foreground = new ImmutableSolidColorBrush(0xFF6E7789),
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            });

            Button_AddScript = new Button
            {
                Name = "Button_AddScript",
                Content = "Add script…",
                Width = 100,
                Height = 28,
                MinHeight = 28
            };
            nameScope.Register("Button_AddScript", Button_AddScript);
            ToolTip.SetTip(Button_AddScript, "Write a script: several commands for the GoStream, FENVONEX Titler and Playout, one per line. 'Save and close' adds it to the list with the Delay and 'Only if' set below. Double-click a script step in the list to edit it.");
            ToolTip.SetShowDelay(Button_AddScript, 2000);
            Button_AddScript.Click += OnAddScriptClick;
            step1Row.Children.Add(Button_AddScript);

            step1Row.Children.Add(new TextBlock
            {
                Text = "or",
                Foreground = new ImmutableSolidColorBrush(0xFF6E7789),
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            });

            ComboBox_DirectCommand = new ComboBox
            {
                Name = "ComboBox_DirectCommand",
                Width = 170,
                Height = 24,
                MinHeight = 24,
                FontSize = 13,
                Padding = new Thickness(5, 2, 0, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                PlaceholderText = "pick a command…"
            };
            nameScope.Register("ComboBox_DirectCommand", ComboBox_DirectCommand);
            ToolTip.SetTip(ComboBox_DirectCommand, "Commands the device never reports back, so they cannot be captured by listening. They are always sent as a fixed action.");
            ToolTip.SetShowDelay(ComboBox_DirectCommand, 2000);
            ComboBox_DirectCommand.SelectionChanged += OnDirectCommandSelected;
            step1Row.Children.Add(ComboBox_DirectCommand);

            var eventGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
                ColumnSpacing = 8,
                Margin = new Thickness(30, 0, 0, 0),
                MinHeight = 24
            };
            step1Panel.Children.Add(eventGrid);

            DirectIndexLabel = new TextBlock
            {
                Name = "DirectIndexLabel",
                Text = "Index:",
                Foreground = new ImmutableSolidColorBrush(0xFF9AA4B8),
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                IsVisible = false
            };
            nameScope.Register("DirectIndexLabel", DirectIndexLabel);
            Grid.SetColumn(DirectIndexLabel, 0);
            eventGrid.Children.Add(DirectIndexLabel);

            DirectIndexBox = new NumericUpDown
            {
                Name = "DirectIndexBox",
                Value = 0m,
                Minimum = 0m,
                Maximum = 99m,
                Increment = 1m,
                FormatString = "0",
                ShowButtonSpinner = false,
                Height = 24,
                Width = 30,
                MinWidth = 30,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                IsVisible = false
            };
            DirectIndexBox.Classes.Add("compact");
            nameScope.Register("DirectIndexBox", DirectIndexBox);
            ToolTip.SetTip(DirectIndexBox, "Which scene / macro / player the command applies to. Mouse wheel: 1, Ctrl: 5, Shift: 10.");
            ToolTip.SetShowDelay(DirectIndexBox, 2000);
            DirectIndexBox.ValueChanged += OnDirectIndexChanged;
            Grid.SetColumn(DirectIndexBox, 1);
            eventGrid.Children.Add(DirectIndexBox);

            EventText = new TextBlock
            {
                Name = "EventText",
                Text = "No function captured.",
                Foreground = new ImmutableSolidColorBrush(0xFF9AA4B8),
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            nameScope.Register("EventText", EventText);
            Grid.SetColumn(EventText, 2);
            eventGrid.Children.Add(EventText);

            // Step 2
            Step2Border = new Border
            {
                Name = "Step2Border",
                BorderBrush = new ImmutableSolidColorBrush(0xFF2A2F3F),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8)
            };
            nameScope.Register("Step2Border", Step2Border);
            stepsPanel.Children.Add(Step2Border);

            var step2Row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            Step2Border.Child = step2Row;

            step2Row.Children.Add(new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF1B2233),
                CornerRadius = new CornerRadius(3),
                Width = 22,
                Height = 22,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "2",
                    Foreground = new ImmutableSolidColorBrush(0xFF8FA0C0),
                    FontWeight = FontWeight.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            });

            Button_ModeFixed = new Button
            {
                Name = "Button_ModeFixed",
                Content = "Assign fixed value",
                Width = 130,
                Height = 28,
                MinHeight = 28,
                IsEnabled = false
            };
            nameScope.Register("Button_ModeFixed", Button_ModeFixed);
            ToolTip.SetTip(Button_ModeFixed, "Always send the captured value unchanged.");
            ToolTip.SetShowDelay(Button_ModeFixed, 2000);
            Button_ModeFixed.Click += OnModeFixedClick;
            step2Row.Children.Add(Button_ModeFixed);

            Button_ModeDecrease = new Button
            {
                Name = "Button_ModeDecrease",
                Content = "Decrease value",
                Width = 110,
                Height = 28,
                MinHeight = 28,
                IsEnabled = false
            };
            nameScope.Register("Button_ModeDecrease", Button_ModeDecrease);
            ToolTip.SetTip(Button_ModeDecrease, "Decrease the value by one step, down to the minimum.");
            ToolTip.SetShowDelay(Button_ModeDecrease, 2000);
            Button_ModeDecrease.Click += OnModeDecreaseClick;
            step2Row.Children.Add(Button_ModeDecrease);

            Button_ModeIncrease = new Button
            {
                Name = "Button_ModeIncrease",
                Content = "Increase value",
                Width = 110,
                Height = 28,
                MinHeight = 28,
                IsEnabled = false
            };
            nameScope.Register("Button_ModeIncrease", Button_ModeIncrease);
            ToolTip.SetTip(Button_ModeIncrease, "Increase the value by one step, up to the maximum.");
            ToolTip.SetShowDelay(Button_ModeIncrease, 2000);
            Button_ModeIncrease.Click += OnModeIncreaseClick;
            step2Row.Children.Add(Button_ModeIncrease);

            Button_ModeToggle = new Button
            {
                Name = "Button_ModeToggle",
                Content = "Toggle",
                Width = 80,
                Height = 28,
                MinHeight = 28,
                IsEnabled = false
            };
            nameScope.Register("Button_ModeToggle", Button_ModeToggle);
            ToolTip.SetTip(Button_ModeToggle, "Read the current state and switch it: 0 becomes 1, 1 becomes 0. Available for on/off switches.");
            ToolTip.SetShowDelay(Button_ModeToggle, 2000);
            Button_ModeToggle.Click += OnModeToggleClick;
            step2Row.Children.Add(Button_ModeToggle);

            StepLabel = new TextBlock
            {
                Name = "StepLabel",
                Text = "Step:",
                Foreground = new ImmutableSolidColorBrush(0xFF9AA4B8),
                Opacity = 0.4,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
            nameScope.Register("StepLabel", StepLabel);
            step2Row.Children.Add(StepLabel);

            StepBox = new TextBox
            {
                Name = "StepBox",
                Text = "1",
                IsEnabled = false,
                Width = 60,
                Height = 24,
                MinHeight = 24,
                FontSize = 13,
                Padding = new Thickness(5, 2, 0, 0),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            nameScope.Register("StepBox", StepBox);
            ToolTip.SetTip(StepBox, "Step size for the Increase / Decrease modes. A comma is converted to a dot automatically.");
            ToolTip.SetShowDelay(StepBox, 2000);
            StepBox.TextChanged += OnStepBoxTextChanged;
            step2Row.Children.Add(StepBox);

            // Step 3
            var step3Border = new Border
            {
                BorderBrush = new ImmutableSolidColorBrush(0xFF2A2F3F),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8)
            };
            stepsPanel.Children.Add(step3Border);

            var step3Row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            step3Border.Child = step3Row;

            step3Row.Children.Add(new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF1B2233),
                CornerRadius = new CornerRadius(3),
                Width = 22,
                Height = 22,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "3",
                    Foreground = new ImmutableSolidColorBrush(0xFF8FA0C0),
                    FontWeight = FontWeight.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            });

            step3Row.Children.Add(new TextBlock
            {
                Text = "Delay (ms):",
                Foreground = new ImmutableSolidColorBrush(0xFF9AA4B8),
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            });

            DelayBox = new NumericUpDown
            {
                Name = "DelayBox",
                Value = 0m,
                Minimum = 0m,
                Maximum = 30000m,
                Increment = 10m,
                FormatString = "0",
                ShowButtonSpinner = false,
                Height = 24,
                Width = 60,
                MinWidth = 60,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            };
            DelayBox.Classes.Add("compact");
            nameScope.Register("DelayBox", DelayBox);
            ToolTip.SetTip(DelayBox, "PRE: wait this long after the function, before the next step. POST: wait this long before the function. For a wait step this is the length of the wait. Mouse wheel: 10 ms, Ctrl: 50 ms, Shift: 100 ms.");
            ToolTip.SetShowDelay(DelayBox, 2000);
            step3Row.Children.Add(DelayBox);

            step3Row.Children.Add(new TextBlock
            {
                Text = "Only if:",
                Foreground = new ImmutableSolidColorBrush(0xFF9AA4B8),
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            });

            ComboBox_CondKind = new ComboBox
            {
                Name = "ComboBox_CondKind",
                Width = 115,
                Height = 24,
                MinHeight = 24,
                FontSize = 13,
                Padding = new Thickness(5, 2, 0, 0),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            nameScope.Register("ComboBox_CondKind", ComboBox_CondKind);
            ToolTip.SetTip(ComboBox_CondKind, "Run the step only when this is true at the moment the step comes. More conditions can be added in the list with 'Edit…'.");
            ToolTip.SetShowDelay(ComboBox_CondKind, 2000);
            ComboBox_CondKind.SelectionChanged += OnCondKindChanged;
            step3Row.Children.Add(ComboBox_CondKind);

            ComboBox_CondOperator = new ComboBox
            {
                Name = "ComboBox_CondOperator",
                Width = 120,
                Height = 24,
                MinHeight = 24,
                FontSize = 13,
                Padding = new Thickness(5, 2, 0, 0),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            nameScope.Register("ComboBox_CondOperator", ComboBox_CondOperator);
            step3Row.Children.Add(ComboBox_CondOperator);

            ComboBox_CondInput = new ComboBox
            {
                Name = "ComboBox_CondInput",
                Width = 130,
                Height = 24,
                MinHeight = 24,
                FontSize = 13,
                Padding = new Thickness(5, 2, 0, 0),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            nameScope.Register("ComboBox_CondInput", ComboBox_CondInput);
            step3Row.Children.Add(ComboBox_CondInput);

            Button_Add = new Button
            {
                Name = "Button_Add",
                Content = "Add to list",
                Width = 100,
                Height = 28,
                MinHeight = 28,
                Margin = new Thickness(6, 0, 0, 0),
                IsEnabled = false
            };
            nameScope.Register("Button_Add", Button_Add);
            ToolTip.SetTip(Button_Add, "Add the captured function, the picked command or the written script as a step of the selected button.");
            ToolTip.SetShowDelay(Button_Add, 2000);
            Button_Add.Click += OnAddClick;
            step3Row.Children.Add(Button_Add);

            Button_AddWait = new Button
            {
                Name = "Button_AddWait",
                Content = "Add wait",
                Width = 85,
                Height = 28,
                MinHeight = 28
            };
            nameScope.Register("Button_AddWait", Button_AddWait);
            ToolTip.SetTip(Button_AddWait, "Add a wait step to the selected button. Its length is the Delay. No function is needed.");
            ToolTip.SetShowDelay(Button_AddWait, 2000);
            Button_AddWait.Click += OnAddWaitClick;
            step3Row.Children.Add(Button_AddWait);

            Button_Cancel = new Button
            {
                Name = "Button_Cancel",
                Content = "Cancel",
                Width = 80,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            nameScope.Register("Button_Cancel", Button_Cancel);
            ToolTip.SetTip(Button_Cancel, "Stop listening and discard the captured function.");
            ToolTip.SetShowDelay(Button_Cancel, 2000);
            Button_Cancel.Click += OnCancelClick;
            Grid.SetColumn(Button_Cancel, 1);
            addStepGrid.Children.Add(Button_Cancel);

            // Row 2: buttons and steps
            var mainGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("352,*"),
                ColumnSpacing = 12
            };
            Grid.SetRow(mainGrid, 2);
            layout.Children.Add(mainGrid);

            var buttonsSection = new HeaderedContentControl { Header = "BUTTONS" };
            buttonsSection.Classes.Add("section");
            buttonsSection.Classes.Add("neutral");
            Grid.SetColumn(buttonsSection, 0);
            mainGrid.Children.Add(buttonsSection);

            var buttonsGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                RowSpacing = 6
            };
            buttonsSection.Content = buttonsGrid;

            GroupList = new ListBox
            {
                Name = "GroupList",
                Background = new ImmutableSolidColorBrush(0xFF0A0D14),
                BorderBrush = new ImmutableSolidColorBrush(0xFF2A2F3F),
                BorderThickness = new Thickness(1),
                Foreground = new ImmutableSolidColorBrush(0xFFD3D3D3),
                FontSize = 13,
                ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildGroupCell())
            };
            nameScope.Register("GroupList", GroupList);
            GroupList.SelectionChanged += OnGroupSelectionChanged;
            Grid.SetRow(GroupList, 1);
            buttonsGrid.Children.Add(GroupList);

            var clipboardPanel = new StackPanel { Spacing = 4 };
            Grid.SetRow(clipboardPanel, 2);
            buttonsGrid.Children.Add(clipboardPanel);

            var clipboardButtonsRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            clipboardPanel.Children.Add(clipboardButtonsRow);

            Button_CopyGroup = new Button
            {
                Name = "Button_CopyGroup",
                Content = "Copy steps",
                Width = 110,
                Height = 26,
                MinHeight = 26
            };
            nameScope.Register("Button_CopyGroup", Button_CopyGroup);
            ToolTip.SetTip(Button_CopyGroup, "Copy all steps of the selected button (Ctrl+C in this list).");
            ToolTip.SetShowDelay(Button_CopyGroup, 2000);
            Button_CopyGroup.Click += OnCopyGroupClick;
            clipboardButtonsRow.Children.Add(Button_CopyGroup);

            Button_PasteGroup = new Button
            {
                Name = "Button_PasteGroup",
                Content = "Paste steps",
                Width = 110,
                Height = 26,
                MinHeight = 26
            };
            nameScope.Register("Button_PasteGroup", Button_PasteGroup);
            ToolTip.SetTip(Button_PasteGroup, "Paste the copied steps to the end of the selected button (Ctrl+V).");
            ToolTip.SetShowDelay(Button_PasteGroup, 2000);
            Button_PasteGroup.Click += OnPasteClick;
            clipboardButtonsRow.Children.Add(Button_PasteGroup);

            ClipboardText = new TextBlock
            {
                Name = "ClipboardText",
                Text = "Clipboard is empty.",
                Foreground = new ImmutableSolidColorBrush(0xFF6E7789),
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameScope.Register("ClipboardText", ClipboardText);
            clipboardPanel.Children.Add(ClipboardText);

            var selectedGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                RowSpacing = 8
            };
            Grid.SetColumn(selectedGrid, 1);
            mainGrid.Children.Add(selectedGrid);

            var selectedRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                MinHeight = 22
            };
            Grid.SetRow(selectedRow, 0);
            selectedGrid.Children.Add(selectedRow);

            var selectedTitle = new TextBlock { Text = "Selected button:" };
            selectedTitle.Classes.Add("selectedTitle");
            selectedRow.Children.Add(selectedTitle);

            GroupTitle = new TextBlock
            {
                Name = "GroupTitle",
                Text = "none",
                MaxWidth = 420
            };
            GroupTitle.Classes.Add("selectedName");
            nameScope.Register("GroupTitle", GroupTitle);
            selectedRow.Children.Add(GroupTitle);

            GroupRunsOn = new TextBlock
            {
                Name = "GroupRunsOn",
                Foreground = new ImmutableSolidColorBrush(0xFF6E7789),
                FontSize = 13,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            nameScope.Register("GroupRunsOn", GroupRunsOn);
            selectedRow.Children.Add(GroupRunsOn);

            var stepsHost = new Panel();
            Grid.SetRow(stepsHost, 1);
            selectedGrid.Children.Add(stepsHost);

            StepsSection = new HeaderedContentControl
            {
                Name = "StepsSection",
                Header = "STEPS — RUN FROM TOP TO BOTTOM"
            };
            StepsSection.Classes.Add("section");
            nameScope.Register("StepsSection", StepsSection);
            stepsHost.Children.Add(StepsSection);

            var stepsGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                RowSpacing = 6
            };
            StepsSection.Content = stepsGrid;

            var stepToolsRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            Grid.SetRow(stepToolsRow, 0);
            stepsGrid.Children.Add(stepToolsRow);

            Button_MoveUp = new Button
            {
                Name = "Button_MoveUp",
                Content = "▲ Up",
                Width = 70,
                Height = 24,
                MinHeight = 24
            };
            nameScope.Register("Button_MoveUp", Button_MoveUp);
            ToolTip.SetTip(Button_MoveUp, "Move the selected step up — it runs earlier.");
            ToolTip.SetShowDelay(Button_MoveUp, 2000);
            Button_MoveUp.Click += OnMoveUpClick;
            stepToolsRow.Children.Add(Button_MoveUp);

            Button_MoveDown = new Button
            {
                Name = "Button_MoveDown",
                Content = "▼ Down",
                Width = 70,
                Height = 24,
                MinHeight = 24
            };
            nameScope.Register("Button_MoveDown", Button_MoveDown);
            ToolTip.SetTip(Button_MoveDown, "Move the selected step down — it runs later.");
            ToolTip.SetShowDelay(Button_MoveDown, 2000);
            Button_MoveDown.Click += OnMoveDownClick;
            stepToolsRow.Children.Add(Button_MoveDown);

            stepToolsRow.Children.Add(new Border
            {
                Width = 1,
                Background = new ImmutableSolidColorBrush(0xFF2A2F3F),
                Margin = new Thickness(4, 0, 4, 0)
            });

            Button_EditStep = new Button
            {
                Name = "Button_EditStep",
                Content = "Edit step",
                Width = 80,
                Height = 24,
                MinHeight = 24
            };
            nameScope.Register("Button_EditStep", Button_EditStep);
            ToolTip.SetTip(Button_EditStep, "Load the selected step into steps 1–3 above to change it (or double-click its function).");
            ToolTip.SetShowDelay(Button_EditStep, 2000);
            Button_EditStep.Click += OnEditStepClick;
            stepToolsRow.Children.Add(Button_EditStep);

            Button_CopySteps = new Button
            {
                Name = "Button_CopySteps",
                Content = "Copy",
                Width = 70,
                Height = 24,
                MinHeight = 24
            };
            nameScope.Register("Button_CopySteps", Button_CopySteps);
            ToolTip.SetTip(Button_CopySteps, "Copy the selected steps (Ctrl+C in this list).");
            ToolTip.SetShowDelay(Button_CopySteps, 2000);
            Button_CopySteps.Click += OnCopyStepsClick;
            stepToolsRow.Children.Add(Button_CopySteps);

            Button_PasteSteps = new Button
            {
                Name = "Button_PasteSteps",
                Content = "Paste",
                Width = 70,
                Height = 24,
                MinHeight = 24
            };
            nameScope.Register("Button_PasteSteps", Button_PasteSteps);
            ToolTip.SetTip(Button_PasteSteps, "Paste the copied steps after the selected step, or to the end if none is selected (Ctrl+V).");
            ToolTip.SetShowDelay(Button_PasteSteps, 2000);
            Button_PasteSteps.Click += OnPasteClick;
            stepToolsRow.Children.Add(Button_PasteSteps);

            stepToolsRow.Children.Add(new Border
            {
                Width = 1,
                Background = new ImmutableSolidColorBrush(0xFF2A2F3F),
                Margin = new Thickness(4, 0, 4, 0)
            });

            Button_DeleteSelected = new Button
            {
                Name = "Button_DeleteSelected",
                Content = "Delete selected",
                Width = 130,
                Height = 24,
                MinHeight = 24
            };
            nameScope.Register("Button_DeleteSelected", Button_DeleteSelected);
            ToolTip.SetTip(Button_DeleteSelected, "Delete the selected steps.");
            ToolTip.SetShowDelay(Button_DeleteSelected, 2000);
            Button_DeleteSelected.Click += OnDeleteSelectedClick;
            stepToolsRow.Children.Add(Button_DeleteSelected);

            StepGrid = new DataGrid
            {
                Name = "StepGrid",
                AutoGenerateColumns = false,
                IsReadOnly = false,
                SelectionMode = DataGridSelectionMode.Extended,
                CanUserResizeColumns = true,
                CanUserSortColumns = false,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                Background = new ImmutableSolidColorBrush(0xFF0A0D14),
                Foreground = new ImmutableSolidColorBrush(0xFFD3D3D3),
                FontSize = 13
            };
            nameScope.Register("StepGrid", StepGrid);
            StepGrid.BeginningEdit += OnStepBeginningEdit;
            StepGrid.CellEditEnded += OnStepCellEditEnded;

            StepGrid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "On",
                Width = new DataGridLength(40),
                CanUserResize = false,
                CellTemplate = new FuncDataTemplate<object>((_, _) => BuildEnabledCell())
            });
            StepGrid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "Function",
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                MinWidth = 80,
                IsReadOnly = true,
                CellTemplate = new FuncDataTemplate<object>((_, _) => BuildFunctionCell())
            });
            StepGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Value",
                Binding = new Binding("ValueText") { Mode = BindingMode.TwoWay },
                Width = new DataGridLength(75),
                CanUserResize = false
            });
            StepGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Action",
                Binding = new Binding("ModeLabel"),
                Width = new DataGridLength(100),
                IsReadOnly = true
            });
            StepGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Delay ms",
                Binding = new Binding("DelayText") { Mode = BindingMode.TwoWay },
                Width = new DataGridLength(75),
                CanUserResize = false
            });
            StepGrid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "Only if",
                Width = new DataGridLength(220),
                MinWidth = 100,
                CellTemplate = new FuncDataTemplate<object>((_, _) => BuildConditionRow())
            });
            Grid.SetRow(StepGrid, 1);
            stepsGrid.Children.Add(StepGrid);

            NoSelectionText = new TextBlock
            {
                Name = "NoSelectionText",
                IsVisible = false,
                MaxWidth = 460,
                Text = "Select a button on the left, or add one with 'Add button' above."
            };
            NoSelectionText.Classes.Add("emptyHint");
            nameScope.Register("NoSelectionText", NoSelectionText);
            stepsHost.Children.Add(NoSelectionText);

            // Row 3: footer
            var footerGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
                ColumnSpacing = 8
            };
            Grid.SetRow(footerGrid, 3);
            layout.Children.Add(footerGrid);

            var footerNote = new TextBlock
            {
                Text = "PRE runs only for presses in this app or on a connected controller. On the GoStream device only PGM / PVW presses are detected, after the switch. While a button's steps run, pressing it again is ignored; a press on the GoStream device stops all running steps.",
                Foreground = new ImmutableSolidColorBrush(0xFF6E7789),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(footerNote, 0);
            footerGrid.Children.Add(footerNote);

            Button_SavePreset = new Button
            {
                Name = "Button_SavePreset",
                Content = "Save preset…",
                Width = 120,
                Height = 28,
                MinHeight = 28
            };
            nameScope.Register("Button_SavePreset", Button_SavePreset);
            ToolTip.SetTip(Button_SavePreset, "Save every setting of every button to a .vubuttonactions file.");
            ToolTip.SetShowDelay(Button_SavePreset, 2000);
            Button_SavePreset.Click += OnSavePresetClick;
            Grid.SetColumn(Button_SavePreset, 1);
            footerGrid.Children.Add(Button_SavePreset);

            Button_LoadPreset = new Button
            {
                Name = "Button_LoadPreset",
                Content = "Load preset…",
                Width = 120,
                Height = 28,
                MinHeight = 28
            };
            nameScope.Register("Button_LoadPreset", Button_LoadPreset);
            ToolTip.SetTip(Button_LoadPreset, "Load a .vubuttonactions file, replacing every button setting. A file can also be dragged onto this window.");
            ToolTip.SetShowDelay(Button_LoadPreset, 2000);
            Button_LoadPreset.Click += OnLoadPresetClick;
            Grid.SetColumn(Button_LoadPreset, 2);
            footerGrid.Children.Add(Button_LoadPreset);

            Button_Close = new Button
            {
                Name = "Button_Close",
                Content = "Close",
                Width = 100,
                Height = 28,
                MinHeight = 28
            };
            nameScope.Register("Button_Close", Button_Close);
            ToolTip.SetTip(Button_Close, "Close this window. The list is saved automatically.");
            ToolTip.SetShowDelay(Button_Close, 2000);
            Button_Close.Click += OnCloseClick;
            Grid.SetColumn(Button_Close, 3);
            footerGrid.Children.Add(Button_Close);

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }
    }
}
