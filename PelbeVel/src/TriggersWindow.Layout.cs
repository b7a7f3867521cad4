/*
 * Builds the whole triggers window in code rather than from markup. InitializeComponent creates
 * one name scope and adds the window-level styles. It then assembles a status bar, a two-column
 * main area and a footer: the trigger list sits on the left and the selected trigger's details on
 * the right. Each named control is made through Register, which puts it both in its field and in
 * the scope, and its event handlers are attached as it is created. The detail side stacks the
 * start settings, the three add-a-step blocks and the step grid. Small static factories keep
 * sizes, padding and style classes consistent, and several style selectors depend on the names and
 * classes given here.
 */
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
using PelbeVel.Controls;

namespace PelbeVel
{
	/// <summary>
	/// The window for editing the triggers: the list of triggers on the left with the master switch; on the right, when the selected trigger starts,
	/// its steps (run from top to bottom) and the blocks for adding a step; at the bottom, saving and loading a preset.
	/// </summary>
	public partial class TriggersWindow : Window
	{
		#region Controls

		/// <summary>
		/// Every control field is nullable because it is assigned in InitializeComponent, not in a
		/// constructor, so it stays null until that method has run. Each field is registered in the
		/// name scope under the same name as the field.
		/// </summary>
		private TextBlock? StatusText;
		private CustomToggle? Toggle_Master;
		private ListBox? TriggerList;
		private Button? Button_AddTrigger;
		private Button? Button_DuplicateTrigger;
		private Button? Button_DeleteTrigger;
		private Button? Button_RunNow;
		private Button? Button_TriggerUp;
		private Button? Button_TriggerDown;
		private ToggleButton? Toggle_SortAz;

		private TextBlock? SelectedTriggerName;
		private Grid? DetailsPanel;
		private TextBox? NameBox;
		private ComboBox? KindBox;
		private NumericUpDown? MinIntervalBox;
		private StackPanel? GoStreamPanel;
		private Button? Button_ListenTrigger;
		private TextBlock? TriggerSettingText;
		private ComboBox? MatchBox;
		private TextBlock? FromLabel;
		private TextBox? FromBox;
		private TextBlock? ToLabel;
		private TextBox? ToBox;
		private StackPanel? TimePanel;
		private ComboBox? TimeModeBox;
		private TextBox? AtBox;
		private NumericUpDown? EveryBox;
		private ComboBox? EveryUnitBox;
		private TextBlock? WindowLabel;
		private TextBox? ActiveFromBox;
		private TextBlock? WindowAndLabel;
		private TextBox? ActiveToBox;
		private StackPanel? AppPanel;
		private ComboBox? AppEventBox;

		private Button? Button_EditStep;
		private DataGrid? StepGrid;

		private Button? Button_WaitGoStream;
		private Button? Button_AddScript;
		private ComboBox? ComboBox_DirectCommand;
		private TextBlock? DirectIndexLabel;
		private NumericUpDown? DirectIndexBox;
		private TextBlock? EventText;
		private Border? Step2Border;
		private Button? Button_ModeFixed;
		private Button? Button_ModeDecrease;
		private Button? Button_ModeIncrease;
		private Button? Button_ModeToggle;
		private TextBlock? StepLabel;
		private TextBox? StepBox;
		private NumericUpDown? DelayBox;
		private ComboBox? ComboBox_CondKind;
		private ComboBox? ComboBox_CondOperator;
		private ComboBox? ComboBox_CondInput;
		private Button? Button_Add;
		private Button? Button_AddWait;
		private TextBlock? NoSelectionText;

		private Button? Button_SavePreset;
		private Button? Button_LoadPreset;

		#endregion Controls

		#region Brushes

		/// <summary>
		/// Static and immutable, so a single brush instance is shared by every window and control
		/// that uses it.
		/// </summary>
		private static readonly IBrush PanelBrush = new ImmutableSolidColorBrush(0xFF0A0D14);
		private static readonly IBrush LineBrush = new ImmutableSolidColorBrush(0xFF2A2F3F);
		private static readonly IBrush ListTextBrush = new ImmutableSolidColorBrush(0xFFD3D3D3);
		private static readonly IBrush HintBrush = new ImmutableSolidColorBrush(0xFF6E7789);

		#endregion Brushes

		#region Layout

		/// <summary>
		/// The order matters: styles are added to the window first, then the sections are built,
		/// and only at the end is the scope attached and completed. Completing a NameScope makes
		/// any later Register call on it throw, so every named control must be created before the
		/// final line. The root border allows drops, so a dragged file can land anywhere in the
		/// window.
		/// </summary>
		private void InitializeComponent()
		{
			NameScope scope = new NameScope();

			Title = "Triggers";
			Width = 1340;
			Height = 780;
			MinWidth = 1140;
			MinHeight = 660;

			AddStyles();

			StatusText = Register(scope, "StatusText", new TextBlock
			{
				Text = "Add a trigger on the left, choose when it should start, then add its steps.",
				Foreground = new ImmutableSolidColorBrush(0xFFD8DEE9),
				FontSize = 14,
				TextWrapping = TextWrapping.Wrap
			});
			Border statusBorder = new Border
			{
				Background = PanelBrush,
				BorderBrush = LineBrush,
				BorderThickness = new Thickness(1),
				CornerRadius = new CornerRadius(4),
				Padding = new Thickness(10),
				MinHeight = 56,
				Child = StatusText
			};
			Grid.SetRow(statusBorder, 0);

			Control triggerSection = BuildTriggerSection(scope);
			Grid.SetColumn(triggerSection, 0);

			Control detailSection = BuildDetailSection(scope);
			Grid.SetColumn(detailSection, 1);

			Grid mainGrid = new Grid
			{
				ColumnDefinitions = new ColumnDefinitions("352,*"),
				ColumnSpacing = 12
			};
			Grid.SetRow(mainGrid, 1);
			mainGrid.Children.Add(triggerSection);
			mainGrid.Children.Add(detailSection);

			Control footer = BuildFooter(scope);
			Grid.SetRow(footer, 2);

			Grid rootGrid = new Grid
			{
				RowDefinitions = new RowDefinitions("Auto,*,Auto"),
				RowSpacing = 10
			};
			rootGrid.Children.Add(statusBorder);
			rootGrid.Children.Add(mainGrid);
			rootGrid.Children.Add(footer);

			Border root = new Border
			{
				Background = new ImmutableSolidColorBrush(0xFF0F131E),
				Padding = new Thickness(12),
				Child = rootGrid
			};
			DragDrop.SetAllowDrop(root, true);

			Content = root;

			NameScope.SetNameScope(this, scope);
			scope.Complete();
		}

		/// <summary>
		/// Every style here is added to the window's own Styles, so it applies only to controls
		/// inside this window. Two selectors match by element name ("StepGrid", "TriggerList"), so
		/// they depend on Register having set Name before the control is styled.
		/// </summary>
		private void AddStyles()
		{
			// Applies to any Button that carries the "modeSelected" class. The brushes come
			// through DynamicResourceExtension, so they are looked up by key in the resource tree
			// at runtime and follow changes to those resources.
			Style modeSelected = new Style(x => x.OfType<Button>().Class("modeSelected"));
			modeSelected.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SwitchPVWActiveBg")));
			modeSelected.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("SwitchPVWActiveBorder")));
			modeSelected.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)));
			Styles.Add(modeSelected);

			// Recolours the TextBlock inside a selected mode button's content. It reuses the
			// border resource for the text so the text and the outline match.
			Style modeSelectedText = new Style(x => x.OfType<Button>().Class("modeSelected").Descendant().OfType<TextBlock>());
			modeSelectedText.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("SwitchPVWActiveBorder")));
			Styles.Add(modeSelectedText);

			// Tightens the column header padding of the step grid only, because the selector is
			// restricted to the DataGrid named "StepGrid".
			Style stepHeader = new Style(x => x.OfType<DataGrid>().Name("StepGrid").Descendant().OfType<DataGridColumnHeader>());
			stepHeader.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 0, 2, 0)));
			Styles.Add(stepHeader);

			// Gives each item in the trigger list a fixed padding of 6 horizontally and 5
			// vertically. Like the header style above, it matches by name.
			Style triggerItem = new Style(x => x.OfType<ListBox>().Name("TriggerList").Descendant().OfType<ListBoxItem>());
			triggerItem.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 5, 6, 5)));
			Styles.Add(triggerItem);

			// The "label" class is what MakeLabel and a few text blocks add. Vertical centring
			// keeps labels aligned with the 24-pixel inputs next to them in horizontal rows.
			Style label = new Style(x => x.OfType<TextBlock>().Class("label"));
			label.Setters.Add(new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFF9AA4B8)));
			label.Setters.Add(new Setter(TextBlock.FontSizeProperty, 13d));
			label.Setters.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
			Styles.Add(label);

			// The "compact" styles exist so a NumericUpDown fits the 24-pixel row height.
			// MinHeight and padding from the theme would otherwise make it taller than its
			// neighbours. MakeCompactNumeric adds this class to every numeric box.
			Style compact = new Style(x => x.OfType<NumericUpDown>().Class("compact"));
			compact.Setters.Add(new Setter(Layoutable.MinHeightProperty, 0d));
			compact.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0)));
			compact.Setters.Add(new Setter(NumericUpDown.VerticalContentAlignmentProperty, VerticalAlignment.Center));
			compact.Setters.Add(new Setter(NumericUpDown.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
			Styles.Add(compact);

			// Template() reaches into the NumericUpDown's control template, so this targets the
			// ButtonSpinner the template contains rather than any spinner in the window.
			Style compactSpinner = new Style(x => x.OfType<NumericUpDown>().Class("compact").Template().OfType<ButtonSpinner>());
			compactSpinner.Setters.Add(new Setter(Layoutable.MinHeightProperty, 0d));
			compactSpinner.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0)));
			compactSpinner.Setters.Add(new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
			compactSpinner.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
			Styles.Add(compactSpinner);

			// The inner TextBox is fixed at 24 high with zero padding and centred text. Together
			// with FormatString "0", short whole numbers sit in the middle of the narrow boxes.
			Style compactText = new Style(x => x.OfType<NumericUpDown>().Class("compact").Template().OfType<TextBox>());
			compactText.Setters.Add(new Setter(Layoutable.MinHeightProperty, 0d));
			compactText.Setters.Add(new Setter(Layoutable.HeightProperty, 24d));
			compactText.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0)));
			compactText.Setters.Add(new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center));
			compactText.Setters.Add(new Setter(TextBox.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
			compactText.Setters.Add(new Setter(TextBox.TextAlignmentProperty, TextAlignment.Center));
			Styles.Add(compactText);

			// Goes two templates deep, into the NumericUpDown's TextBox and then into that
			// TextBox's DockPanel, to drop the margin that the steps above still leave.
			Style compactDock = new Style(x => x.OfType<NumericUpDown>().Class("compact").Template().OfType<TextBox>().Template().OfType<DockPanel>());
			compactDock.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(0)));
			Styles.Add(compactDock);
		}

		/// <summary>
		/// Builds the left column as a grid with four rows. Row 0 holds the header with the master
		/// switch, row 1 the trigger list, which takes all spare height, and rows 2 and 3 hold the
		/// edit buttons and the order controls.
		/// </summary>
		private Control BuildTriggerSection(NameScope scope)
		{
			TextBlock allLabel = MakeLabel("All triggers");
			Grid.SetColumn(allLabel, 0);
			TextBlock onLabel = MakeLabel("On");
			Grid.SetColumn(onLabel, 1);

			Toggle_Master = Register(scope, "Toggle_Master", new CustomToggle());
			// The Viewbox scales the toggle uniformly to 18 pixels high, whatever its natural
			// size. The tooltip is set on the Viewbox, so hovering anywhere on the scaled area
			// shows it.
			Viewbox masterBox = new Viewbox
			{
				Height = 18,
				Stretch = Stretch.Uniform,
				Child = Toggle_Master
			};
			Grid.SetColumn(masterBox, 2);
			SetTip(masterBox, "All triggers on / off. Switched off, no trigger starts, and running ones stop.");

			Grid headerRow = new Grid
			{
				ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
				ColumnSpacing = 6
			};
			Grid.SetRow(headerRow, 0);
			headerRow.Children.Add(allLabel);
			headerRow.Children.Add(onLabel);
			headerRow.Children.Add(masterBox);

			// The item template builds a fresh control for each item through BuildTriggerItem
			// and ignores both the item and the name scope arguments. Whatever an item displays
			// must therefore come from bindings inside that control.
			TriggerList = Register(scope, "TriggerList", new ListBox
			{
				Background = PanelBrush,
				BorderBrush = LineBrush,
				BorderThickness = new Thickness(1),
				Foreground = ListTextBrush,
				FontSize = 13,
				ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildTriggerItem())
			});
			Grid.SetRow(TriggerList, 1);
			TriggerList.SelectionChanged += OnTriggerSelectionChanged;

			// MakeButton fixes each width, so the four edit buttons need 90 + 80 + 65 + 75 pixels
			// plus three gaps of 6, which is 328. That fits inside the 352-pixel left column.
			Button_AddTrigger = Register(scope, "Button_AddTrigger", MakeButton("Add trigger", 90, 26, "Add a new trigger"));
			Button_AddTrigger.Click += OnAddTriggerClick;
			Button_DuplicateTrigger = Register(scope, "Button_DuplicateTrigger", MakeButton("Duplicate", 80, 26, "Make a copy of the selected trigger with its steps. The copy is switched off."));
			Button_DuplicateTrigger.Click += OnDuplicateTriggerClick;
			Button_DeleteTrigger = Register(scope, "Button_DeleteTrigger", MakeButton("Delete", 65, 26, "Delete the selected trigger with its steps"));
			Button_DeleteTrigger.Click += OnDeleteTriggerClick;
			Button_RunNow = Register(scope, "Button_RunNow", MakeButton("Run now", 75, 26, "Run the steps of the selected trigger now, to try them (also when the trigger is switched off)"));
			Button_RunNow.Click += OnRunNowClick;

			StackPanel editRow = MakeRow(6, Button_AddTrigger, Button_DuplicateTrigger, Button_DeleteTrigger, Button_RunNow);
			Grid.SetRow(editRow, 2);

			Button_TriggerUp = Register(scope, "Button_TriggerUp", MakeButton("▲ Up", 70, 26, "Move the selected trigger up in the list. The order can also be changed by dragging a trigger."));
			Button_TriggerUp.Click += OnTriggerUpClick;
			Button_TriggerDown = Register(scope, "Button_TriggerDown", MakeButton("▼ Down", 70, 26, "Move the selected trigger down in the list. The order can also be changed by dragging a trigger."));
			Button_TriggerDown.Click += OnTriggerDownClick;

			// A ToggleButton, not a Button, because Auto A–Z is a state that stays on. Its change
			// handler is attached to IsCheckedChanged rather than to Click, so it also fires when
			// IsChecked is set from code.
			Toggle_SortAz = Register(scope, "Toggle_SortAz", new ToggleButton
			{
				Content = "Auto A–Z",
				Width = 90,
				Height = 26,
				MinHeight = 26,
				HorizontalContentAlignment = HorizontalAlignment.Center,
				VerticalContentAlignment = VerticalAlignment.Center
			});
			SetTip(Toggle_SortAz, "Auto order: keep the triggers sorted by name (A–Z), also after adding or renaming one. Switched on, Up / Down and dragging do not work.");
			Toggle_SortAz.IsCheckedChanged += OnSortAzChanged;

			StackPanel orderRow = MakeRow(6, Button_TriggerUp, Button_TriggerDown, Toggle_SortAz);
			Grid.SetRow(orderRow, 3);

			Grid listGrid = new Grid
			{
				RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto"),
				RowSpacing = 6
			};
			listGrid.Children.Add(headerRow);
			listGrid.Children.Add(TriggerList);
			listGrid.Children.Add(editRow);
			listGrid.Children.Add(orderRow);

			// The "section" and "neutral" classes are the only styling hooks this header gets
			// here. Its look comes from styles matched by those class names.
			HeaderedContentControl section = new HeaderedContentControl
			{
				Header = "TRIGGERS",
				Content = listGrid
			};
			section.Classes.Add("section");
			section.Classes.Add("neutral");
			return section;
		}

		/// <summary>
		/// The right column has a title row and, beneath it, a host panel. In that panel the
		/// details grid and the no-selection hint lie in the same cell, one over the other.
		/// </summary>
		private Control BuildDetailSection(NameScope scope)
		{
			TextBlock selectedTitle = new TextBlock { Text = "Selected trigger:" };
			selectedTitle.Classes.Add("selectedTitle");

			SelectedTriggerName = Register(scope, "SelectedTriggerName", new TextBlock { MaxWidth = 600 });
			SelectedTriggerName.Classes.Add("selectedName");

			StackPanel titleRow = MakeRow(6, selectedTitle, SelectedTriggerName);
			titleRow.MinHeight = 22;
			Grid.SetRow(titleRow, 0);

			// The add-step blocks are placed in row 1 and the step grid in row 2, so the blocks
			// appear above the steps. A Grid places children by their row, not by the order in
			// which they are added to Children. The star height of row 2 gives the step grid all
			// remaining height.
			Control whenSection = BuildWhenItStartsSection(scope);
			Grid.SetRow(whenSection, 0);
			Control addSection = BuildAddStepSection(scope);
			Grid.SetRow(addSection, 1);
			Control stepsSection = BuildStepsSection(scope);
			Grid.SetRow(stepsSection, 2);

			DetailsPanel = Register(scope, "DetailsPanel", new Grid
			{
				RowDefinitions = new RowDefinitions("Auto,Auto,*"),
				RowSpacing = 8
			});
			DetailsPanel.Children.Add(whenSection);
			DetailsPanel.Children.Add(stepsSection);
			DetailsPanel.Children.Add(addSection);

			// Starts hidden, so at first only the details panel shows. Both share the host cell,
			// so showing one and hiding the other swaps the right side between details and hint.
			NoSelectionText = Register(scope, "NoSelectionText", new TextBlock
			{
				IsVisible = false,
				MaxWidth = 420,
				Text = "Select a trigger on the left, or add one with 'Add trigger'."
			});
			NoSelectionText.Classes.Add("emptyHint");

			// A plain Panel stacks all its children in the same space. That is what lets the hint
			// and the details replace each other without any change in layout.
			Panel detailsHost = new Panel();
			Grid.SetRow(detailsHost, 1);
			detailsHost.Children.Add(DetailsPanel);
			detailsHost.Children.Add(NoSelectionText);

			Grid detailGrid = new Grid
			{
				RowDefinitions = new RowDefinitions("Auto,*"),
				RowSpacing = 8
			};
			detailGrid.Children.Add(titleRow);
			detailGrid.Children.Add(detailsHost);
			return detailGrid;
		}

		/// <summary>
		/// Builds the start settings. There are three alternative panels, one for device settings,
		/// one for time of day and one for app events, and they are all built up front. Only the
		/// device panel is visible at first; the time and app panels start hidden.
		/// </summary>
		private Control BuildWhenItStartsSection(NameScope scope)
		{
			NameBox = Register(scope, "NameBox", MakeTextBox(220));
			// The name is committed both when the box loses focus and on key presses. An edit
			// therefore ends up handled whether the user tabs away or presses a key.
			NameBox.LostFocus += OnNameCommit;
			NameBox.KeyDown += OnNameKeyDown;

			KindBox = Register(scope, "KindBox", MakeComboBox(200));
			KindBox.SelectionChanged += OnKindChanged;

			// Range 0 to 600000 ms in steps of 100, so the limit can be set anywhere from none up
			// to ten minutes.
			MinIntervalBox = Register(scope, "MinIntervalBox", MakeCompactNumeric(0, 600000, 100, 60));
			SetTip(MinIntervalBox, "The trigger starts at most this often (ms), so a fast-changing setting does not start it many times a second.");
			MinIntervalBox.ValueChanged += OnMinIntervalChanged;

			// MakeRow adds its children left to right in the order given, so the labels sit
			// directly before the inputs they describe.
			StackPanel nameRow = MakeRow(8,
				MakeLabel("Name:"),
				NameBox,
				MakeLabel("Starts:", new Thickness(8, 0, 0, 0)),
				KindBox,
				MakeLabel("At most every", new Thickness(8, 0, 0, 0)),
				MinIntervalBox,
				MakeLabel("ms"));

			Button_ListenTrigger = Register(scope, "Button_ListenTrigger", MakeButton("Listen for GoStream setting", 210, 26, "Start listening, then change the setting on the GoStream device or in this app that should start the trigger."));
			Button_ListenTrigger.Click += OnListenTriggerClick;

			TriggerSettingText = Register(scope, "TriggerSettingText", new TextBlock
			{
				TextWrapping = TextWrapping.Wrap,
				MaxWidth = 560
			});
			TriggerSettingText.Classes.Add("label");

			StackPanel listenRow = MakeRow(8, Button_ListenTrigger, TriggerSettingText);

			MatchBox = Register(scope, "MatchBox", MakeComboBox(170));
			MatchBox.SelectionChanged += OnMatchChanged;
			FromLabel = Register(scope, "FromLabel", MakeLabel("from"));
			FromBox = Register(scope, "FromBox", MakeTextBox(90));
			// From and to share one commit handler, so both bounds go through the same path when
			// either box loses focus.
			FromBox.LostFocus += OnValueCommit;
			ToLabel = Register(scope, "ToLabel", MakeLabel("to"));
			ToBox = Register(scope, "ToBox", MakeTextBox(90));
			ToBox.LostFocus += OnValueCommit;

			StackPanel matchRow = MakeRow(8, MakeLabel("Start when it"), MatchBox, FromLabel, FromBox, ToLabel, ToBox);

			// Only the listen row and the match row belong to this panel. Hiding it removes both
			// at once, leaving the time or app panel in their place.
			GoStreamPanel = Register(scope, "GoStreamPanel", new StackPanel { Spacing = 6 });
			GoStreamPanel.Children.Add(listenRow);
			GoStreamPanel.Children.Add(matchRow);

			TimeModeBox = Register(scope, "TimeModeBox", MakeComboBox(140));
			TimeModeBox.SelectionChanged += OnTimeModeChanged;

			// These three time boxes get a plain tooltip through ToolTip.SetTip, not through the
			// SetTip helper, so they keep the default show delay rather than the 2000 ms one. All
			// three share OnTimeCommit.
			AtBox = Register(scope, "AtBox", MakeTextBox(80));
			AtBox.PlaceholderText = "HH:mm:ss";
			ToolTip.SetTip(AtBox, "The time of day, HH:mm:ss");
			AtBox.LostFocus += OnTimeCommit;

			// Range 1 to 86400. Zero is excluded, so an interval can never be empty.
			EveryBox = Register(scope, "EveryBox", MakeCompactNumeric(1, 86400, 1, 50));
			EveryBox.ValueChanged += OnEveryChanged;

			EveryUnitBox = Register(scope, "EveryUnitBox", MakeComboBox(100));
			EveryUnitBox.SelectionChanged += OnEveryUnitChanged;

			WindowLabel = Register(scope, "WindowLabel", MakeLabel("only between", new Thickness(8, 0, 0, 0)));

			ActiveFromBox = Register(scope, "ActiveFromBox", MakeTextBox(60));
			ActiveFromBox.PlaceholderText = "HH:mm";
			ToolTip.SetTip(ActiveFromBox, "Start of the active period (HH:mm). Leave both empty for the whole day.");
			ActiveFromBox.LostFocus += OnTimeCommit;

			WindowAndLabel = Register(scope, "WindowAndLabel", MakeLabel("and"));

			ActiveToBox = Register(scope, "ActiveToBox", MakeTextBox(60));
			ActiveToBox.PlaceholderText = "HH:mm";
			ToolTip.SetTip(ActiveToBox, "End of the active period (HH:mm). It may pass midnight, for example 22:00 and 02:00.");
			ActiveToBox.LostFocus += OnTimeCommit;

			// All time controls share one horizontal row, so the visibility of each part decides
			// which fields are shown in it.
			TimePanel = Register(scope, "TimePanel", MakeRow(8, TimeModeBox, AtBox, EveryBox, EveryUnitBox, WindowLabel, ActiveFromBox, WindowAndLabel, ActiveToBox));
			TimePanel.IsVisible = false;

			AppEventBox = Register(scope, "AppEventBox", MakeComboBox(260));
			AppEventBox.SelectionChanged += OnAppEventChanged;

			AppPanel = Register(scope, "AppPanel", MakeRow(8, MakeLabel("Event:"), AppEventBox));
			AppPanel.IsVisible = false;

			StackPanel content = new StackPanel { Spacing = 8 };
			content.Children.Add(nameRow);
			content.Children.Add(GoStreamPanel);
			content.Children.Add(TimePanel);
			content.Children.Add(AppPanel);

			HeaderedContentControl section = new HeaderedContentControl
			{
				Header = "WHEN IT STARTS",
				Content = content
			};
			section.Classes.Add("section");
			return section;
		}

		/// <summary>
		/// Builds the step list: a toolbar above a grid of steps. The grid's row order is the order
		/// in which the steps run.
		/// </summary>
		private Control BuildStepsSection(NameScope scope)
		{
			Button moveUp = MakeButton("▲ Up", 70, 24, "Move the selected step up — it runs earlier.");
			moveUp.Click += OnMoveUpClick;
			Button moveDown = MakeButton("▼ Down", 70, 24, "Move the selected step down — it runs later.");
			moveDown.Click += OnMoveDownClick;

			Button_EditStep = Register(scope, "Button_EditStep", MakeButton("Edit step", 80, 24, "Load the selected step into blocks 1–3 above to change it (or double-click its function)."));
			Button_EditStep.Click += OnEditStepClick;

			Button copy = MakeButton("Copy", 70, 24, "Copy the selected steps (Ctrl+C). They can be pasted here or in the Button Actions window.");
			copy.Click += OnCopyStepsClick;
			Button paste = MakeButton("Paste", 70, 24, "Paste copied steps — also those copied in the Button Actions window (Ctrl+V).");
			paste.Click += OnPasteClick;
			Button deleteSteps = MakeButton("Delete selected", 130, 24, "Delete the selected steps.");
			deleteSteps.Click += OnDeleteStepsClick;

			// Separators are one-pixel borders that split the toolbar into three groups: moving,
			// editing and copying, and deleting.
			StackPanel toolRow = MakeRow(8, moveUp, moveDown, MakeSeparator(), Button_EditStep, copy, paste, MakeSeparator(), deleteSteps);
			Grid.SetRow(toolRow, 0);

			// Extended selection allows several rows to be selected, which the Copy and Delete
			// selected buttons act on. User sorting is off so that a click on a header can never
			// reorder the rows, since their order is the run order.
			StepGrid = Register(scope, "StepGrid", new DataGrid
			{
				AutoGenerateColumns = false,
				IsReadOnly = false,
				SelectionMode = DataGridSelectionMode.Extended,
				CanUserResizeColumns = true,
				CanUserSortColumns = false,
				GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
				HeadersVisibility = DataGridHeadersVisibility.Column,
				Background = PanelBrush,
				Foreground = ListTextBrush,
				FontSize = 13
			});
			Grid.SetRow(StepGrid, 1);
			// BeginningEdit and CellEditEnded are attached so the editable cells, Value, Delay and
			// the template cells, pass through these handlers around each edit.
			StepGrid.BeginningEdit += OnStepBeginningEdit;
			StepGrid.CellEditEnded += OnStepCellEditEnded;

			// The On column is fixed at 40 pixels and cannot be resized. Its cell is built by
			// BuildStepEnabledCell, and the template ignores the row item passed to it.
			StepGrid.Columns.Add(new DataGridTemplateColumn
			{
				Header = "On",
				Width = new DataGridLength(40),
				CanUserResize = false,
				CellTemplate = new FuncDataTemplate<object>((_, _) => BuildStepEnabledCell())
			});
			// The only star-width column, with a minimum of 80, so it takes whatever width the
			// fixed columns leave. It is read-only in the grid.
			StepGrid.Columns.Add(new DataGridTemplateColumn
			{
				Header = "Function",
				Width = new DataGridLength(1, DataGridLengthUnitType.Star),
				MinWidth = 80,
				IsReadOnly = true,
				CellTemplate = new FuncDataTemplate<object>((_, _) => BuildStepFunctionCell())
			});
			// ReflectionBinding finds the ValueText property by name at runtime. A property with
			// another name is not reported at compile time; the cell simply stays empty. TwoWay
			// writes the edited text back to the row.
			StepGrid.Columns.Add(new DataGridTextColumn
			{
				Header = "Value",
				Binding = new ReflectionBinding("ValueText") { Mode = BindingMode.TwoWay },
				Width = new DataGridLength(75),
				CanUserResize = false
			});
			// One-way and read-only: the action label is shown but cannot be typed into. It is
			// changed only through block 2.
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
			// Its width can be changed but not below 100, because the condition cell built by
			// BuildStepConditionCell needs room.
			StepGrid.Columns.Add(new DataGridTemplateColumn
			{
				Header = "Only if",
				Width = new DataGridLength(220),
				MinWidth = 100,
				CellTemplate = new FuncDataTemplate<object>((_, _) => BuildStepConditionCell())
			});

			Grid stepsGrid = new Grid
			{
				RowDefinitions = new RowDefinitions("Auto,*"),
				RowSpacing = 6
			};
			stepsGrid.Children.Add(toolRow);
			stepsGrid.Children.Add(StepGrid);

			HeaderedContentControl section = new HeaderedContentControl
			{
				Header = "STEPS — RUN FROM TOP TO BOTTOM",
				Content = stepsGrid
			};
			section.Classes.Add("section");
			return section;
		}

		/// <summary>
		/// Builds the three numbered blocks in their order of use: block 1 picks the function,
		/// block 2 how its value is applied, block 3 delay, condition and adding. A Cancel button
		/// spans their full height on the right.
		/// </summary>
		private Control BuildAddStepSection(NameScope scope)
		{
			// Block 1: what the step does
			Button_WaitGoStream = Register(scope, "Button_WaitGoStream", MakeButton("Listen for GoStream event", 190, 28, "Start listening, then change the setting on the GoStream device or in this app that the step should do."));
			Button_WaitGoStream.Click += OnWaitGoStreamClick;

			Button_AddScript = Register(scope, "Button_AddScript", MakeButton("Add script…", 100, 28, "Write a script: several commands for the GoStream, VU Titler and Playout, one per line. 'Save and close' adds it to the list with the Delay and 'Only if' set below."));
			Button_AddScript.Click += OnScriptClick;

			// The placeholder text shows while nothing is selected. Picking an item raises
			// SelectionChanged, which runs OnDirectCommandSelected.
			ComboBox_DirectCommand = Register(scope, "ComboBox_DirectCommand", MakeComboBox(170));
			ComboBox_DirectCommand.PlaceholderText = "pick a command…";
			SetTip(ComboBox_DirectCommand, "Commands the device never reports back, so they cannot be captured by listening.");
			ComboBox_DirectCommand.SelectionChanged += OnDirectCommandSelected;

			StackPanel pickRow = MakeRow(8, MakeBadge("1"), Button_WaitGoStream, MakeOrText(), Button_AddScript, MakeOrText(), ComboBox_DirectCommand);

			// The index label and box start hidden and share the event row with EventText, which
			// fills the remaining star column.
			DirectIndexLabel = Register(scope, "DirectIndexLabel", MakeLabel("Index:"));
			DirectIndexLabel.IsVisible = false;
			Grid.SetColumn(DirectIndexLabel, 0);

			// Range 0 to 99, starting at 0.
			DirectIndexBox = Register(scope, "DirectIndexBox", MakeCompactNumeric(0, 99, 1, 30));
			DirectIndexBox.Value = 0;
			DirectIndexBox.IsVisible = false;
			Grid.SetColumn(DirectIndexBox, 1);
			DirectIndexBox.ValueChanged += OnDirectIndexChanged;

			EventText = Register(scope, "EventText", new TextBlock
			{
				Text = "No function captured.",
				TextWrapping = TextWrapping.Wrap
			});
			EventText.Classes.Add("label");
			Grid.SetColumn(EventText, 2);

			// The left margin of 30 is the 22-pixel badge plus the row spacing of 8. The event row
			// therefore starts exactly under the first button after badge 1.
			Grid eventRow = new Grid
			{
				ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
				ColumnSpacing = 8,
				Margin = new Thickness(30, 0, 0, 0),
				MinHeight = 24
			};
			eventRow.Children.Add(DirectIndexLabel);
			eventRow.Children.Add(DirectIndexBox);
			eventRow.Children.Add(EventText);

			StackPanel block1Content = new StackPanel { Spacing = 6 };
			block1Content.Children.Add(pickRow);
			block1Content.Children.Add(eventRow);
			Border block1 = MakeBlock(block1Content);

			// Block 2: how the value is applied
			Button_ModeFixed = Register(scope, "Button_ModeFixed", MakeButton("Assign fixed value", 130, 28, null));
			// All four mode buttons start disabled, with the step label dimmed to 0.4 and the step
			// box disabled on "1". Block 2 therefore cannot be used until something enables it.
			Button_ModeFixed.IsEnabled = false;
			Button_ModeFixed.Click += OnModeFixedClick;
			Button_ModeDecrease = Register(scope, "Button_ModeDecrease", MakeButton("Decrease value", 110, 28, null));
			Button_ModeDecrease.IsEnabled = false;
			Button_ModeDecrease.Click += OnModeDecreaseClick;
			Button_ModeIncrease = Register(scope, "Button_ModeIncrease", MakeButton("Increase value", 110, 28, null));
			Button_ModeIncrease.IsEnabled = false;
			Button_ModeIncrease.Click += OnModeIncreaseClick;
			Button_ModeToggle = Register(scope, "Button_ModeToggle", MakeButton("Toggle", 80, 28, null));
			Button_ModeToggle.IsEnabled = false;
			Button_ModeToggle.Click += OnModeToggleClick;

			StepLabel = Register(scope, "StepLabel", MakeLabel("Step:", new Thickness(6, 0, 0, 0)));
			StepLabel.Opacity = 0.4;

			StepBox = Register(scope, "StepBox", MakeTextBox(60));
			StepBox.Text = "1";
			StepBox.IsEnabled = false;

			// The border of block 2 is registered by name, unlike blocks 1 and 3, so it has a name
			// of its own that can be looked up.
			Step2Border = Register(scope, "Step2Border", MakeBlock(MakeRow(6, MakeBadge("2"), Button_ModeFixed, Button_ModeDecrease, Button_ModeIncrease, Button_ModeToggle, StepLabel, StepBox)));

			// Block 3: delay, condition and adding
			DelayBox = Register(scope, "DelayBox", MakeCompactNumeric(0, 30000, 10, 60));
			// Range 0 to 30000 ms in steps of 10, starting at 0. The same box serves as the pause
			// before a step and as the length of a wait step.
			DelayBox.Value = 0;
			SetTip(DelayBox, "Wait this long before the function. For a wait step this is the length of the wait.");

			// Only the kind box has a change handler. The operator and input boxes are read as
			// they stand when a step is added.
			ComboBox_CondKind = Register(scope, "ComboBox_CondKind", MakeComboBox(115));
			ComboBox_CondKind.SelectionChanged += OnCondKindChanged;
			ComboBox_CondOperator = Register(scope, "ComboBox_CondOperator", MakeComboBox(120));
			ComboBox_CondInput = Register(scope, "ComboBox_CondInput", MakeComboBox(130));

			// Starts disabled, unlike Add wait. A wait step needs only the delay, while Add to
			// list needs a function from block 1.
			Button_Add = Register(scope, "Button_Add", MakeButton("Add to list", 100, 28, "Add the captured function, the picked command or the written script as a step."));
			Button_Add.Margin = new Thickness(6, 0, 0, 0);
			Button_Add.IsEnabled = false;
			Button_Add.Click += OnAddClick;

			Button_AddWait = Register(scope, "Button_AddWait", MakeButton("Add wait", 85, 28, "Add a step that only waits, for the Delay."));
			Button_AddWait.Click += OnAddWaitClick;

			Border block3 = MakeBlock(MakeRow(8,
				MakeBadge("3"),
				MakeLabel("Delay (ms):"),
				DelayBox,
				MakeLabel("Only if:", new Thickness(6, 0, 0, 0)),
				ComboBox_CondKind,
				ComboBox_CondOperator,
				ComboBox_CondInput,
				Button_Add,
				Button_AddWait));

			StackPanel blocks = new StackPanel { Spacing = 6 };
			Grid.SetColumn(blocks, 0);
			blocks.Children.Add(block1);
			blocks.Children.Add(Step2Border);
			blocks.Children.Add(block3);

			// VerticalAlignment Stretch makes Cancel as tall as the three stacked blocks, because
			// it sits alone in the grid's Auto column next to them.
			Button cancel = new Button
			{
				Content = "Cancel",
				Width = 80,
				VerticalAlignment = VerticalAlignment.Stretch
			};
			Grid.SetColumn(cancel, 1);
			cancel.Click += OnCancelClick;
			SetTip(cancel, "Stop listening and discard the captured function.");

			Grid addGrid = new Grid
			{
				ColumnDefinitions = new ColumnDefinitions("*,Auto"),
				ColumnSpacing = 10
			};
			addGrid.Children.Add(blocks);
			addGrid.Children.Add(cancel);

			HeaderedContentControl section = new HeaderedContentControl
			{
				Header = "ADD A STEP",
				Content = addGrid
			};
			section.Classes.Add("section");
			return section;
		}

		/// <summary>
		/// The note takes the star column and wraps, while the three buttons keep their fixed
		/// widths in the Auto columns on the right.
		/// </summary>
		private Control BuildFooter(NameScope scope)
		{
			TextBlock note = new TextBlock
			{
				Text = "A trigger runs its steps once at a time: while they run, it does not start again, and a change made by its own steps does not start it again. The triggers are saved automatically.",
				Foreground = HintBrush,
				FontSize = 12,
				TextWrapping = TextWrapping.Wrap,
				VerticalAlignment = VerticalAlignment.Center
			};
			Grid.SetColumn(note, 0);

			// The save and load buttons go through MakeButton like the others, with their click
			// handlers attached at creation.
			Button_SavePreset = Register(scope, "Button_SavePreset", MakeButton("Save preset…", 120, 28, "Save every setting of every trigger to a .vutriggers file."));
			Grid.SetColumn(Button_SavePreset, 1);
			Button_SavePreset.Click += OnSavePresetClick;

			Button_LoadPreset = Register(scope, "Button_LoadPreset", MakeButton("Load preset…", 120, 28, "Load a .vutriggers file, replacing every trigger. A file can also be dragged onto this window."));
			Grid.SetColumn(Button_LoadPreset, 2);
			Button_LoadPreset.Click += OnLoadPresetClick;

			Button close = MakeButton("Close", 100, 28, null);
			Grid.SetColumn(close, 3);
			close.Click += OnCloseClick;

			Grid footer = new Grid
			{
				ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
				ColumnSpacing = 8
			};
			footer.Children.Add(note);
			footer.Children.Add(Button_SavePreset);
			footer.Children.Add(Button_LoadPreset);
			footer.Children.Add(close);
			return footer;
		}

		#endregion Layout

		#region Layout helpers

		/// <summary>
		/// Sets Name and then adds the control to the scope under that same name. The name is what
		/// the name-based style selectors match, and it is also the key for lookups in the scope.
		/// Registering a second, different control under a name already in use throws. The control
		/// is returned so the caller can assign and configure it in one expression.
		/// </summary>
		private static T Register<T>(NameScope scope, string name, T element) where T : StyledElement
		{
			element.Name = name;
			scope.Register(name, element);
			return element;
		}

		/// <summary>
		/// Besides the text, every tooltip set through this helper waits 2000 ms before it shows.
		/// </summary>
		private static void SetTip(Control control, string tip)
		{
			ToolTip.SetTip(control, tip);
			ToolTip.SetShowDelay(control, 2000);
		}

		/// <summary>
		/// MinHeight is set equal to Height, so a larger minimum height from the theme cannot make
		/// the button taller than asked. A null tip leaves the button with no tooltip.
		/// </summary>
		private static Button MakeButton(string content, double width, double height, string? tip)
		{
			Button button = new Button
			{
				Content = content,
				Width = width,
				Height = height,
				MinHeight = height
			};
			if (tip != null)
			{
				SetTip(button, tip);
			}
			return button;
		}

		/// <summary>
		/// A null margin leaves the label's default margin untouched, rather than setting it to
		/// zero.
		/// </summary>
		private static TextBlock MakeLabel(string text, Thickness? margin = null)
		{
			TextBlock label = new TextBlock { Text = text };
			label.Classes.Add("label");
			if (margin.HasValue)
			{
				label.Margin = margin.Value;
			}
			return label;
		}

		/// <summary>
		/// Returns a new instance each time it is called, because one control can have only one
		/// parent and this text appears twice in block 1.
		/// </summary>
		private static TextBlock MakeOrText()
		{
			return new TextBlock
			{
				Text = "or",
				Foreground = HintBrush,
				FontSize = 13,
				VerticalAlignment = VerticalAlignment.Center
			};
		}

		/// <summary>
		/// The height and padding match MakeComboBox, so text boxes and combo boxes line up in the
		/// same row.
		/// </summary>
		private static TextBox MakeTextBox(double width)
		{
			return new TextBox
			{
				Width = width,
				Height = 24,
				MinHeight = 24,
				FontSize = 13,
				Padding = new Thickness(5, 2, 0, 0),
				VerticalContentAlignment = VerticalAlignment.Center
			};
		}

		private static ComboBox MakeComboBox(double width)
		{
			return new ComboBox
			{
				Width = width,
				Height = 24,
				MinHeight = 24,
				FontSize = 13,
				Padding = new Thickness(5, 2, 0, 0),
				VerticalContentAlignment = VerticalAlignment.Center
			};
		}

		/// <summary>
		/// FormatString "0" shows whole numbers only, and the spinner buttons are hidden. The
		/// "compact" class hooks the box into the styles that strip the theme's padding and minimum
		/// heights. Width and MinWidth are both set so the box cannot shrink below the width asked
		/// for.
		/// </summary>
		private static NumericUpDown MakeCompactNumeric(decimal minimum, decimal maximum, decimal increment, double width)
		{
			NumericUpDown numeric = new NumericUpDown
			{
				Minimum = minimum,
				Maximum = maximum,
				Increment = increment,
				FormatString = "0",
				ShowButtonSpinner = false,
				Height = 24,
				Width = width,
				MinWidth = width,
				FontSize = 13,
				VerticalAlignment = VerticalAlignment.Center
			};
			numeric.Classes.Add("compact");
			return numeric;
		}

		/// <summary>
		/// The params order is the left-to-right order on screen.
		/// </summary>
		private static StackPanel MakeRow(double spacing, params Control[] children)
		{
			StackPanel row = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = spacing
			};
			foreach (Control child in children)
			{
				row.Children.Add(child);
			}
			return row;
		}

		/// <summary>
		/// A one-pixel-wide border with no height of its own. In a horizontal StackPanel it
		/// stretches to the row's height and draws a vertical line.
		/// </summary>
		private static Border MakeSeparator()
		{
			return new Border
			{
				Width = 1,
				Background = LineBrush,
				Margin = new Thickness(4, 0, 4, 0)
			};
		}

		/// <summary>
		/// The frame around each numbered add-step block: a one-pixel line in LineBrush, rounded
		/// corners and 8 pixels of inner padding.
		/// </summary>
		private static Border MakeBlock(Control child)
		{
			return new Border
			{
				BorderBrush = LineBrush,
				BorderThickness = new Thickness(1),
				CornerRadius = new CornerRadius(4),
				Padding = new Thickness(8),
				Child = child
			};
		}

		/// <summary>
		/// A 22-pixel square with the number centred and bold. That width is what the 30-pixel
		/// indent of the event row is based on.
		/// </summary>
		private static Border MakeBadge(string number)
		{
			return new Border
			{
				Background = new ImmutableSolidColorBrush(0xFF1B2233),
				CornerRadius = new CornerRadius(3),
				Width = 22,
				Height = 22,
				VerticalAlignment = VerticalAlignment.Center,
				Child = new TextBlock
				{
					Text = number,
					Foreground = new ImmutableSolidColorBrush(0xFF8FA0C0),
					FontWeight = FontWeight.Bold,
					HorizontalAlignment = HorizontalAlignment.Center,
					VerticalAlignment = VerticalAlignment.Center
				}
			};
		}

		#endregion Layout helpers
	}
}
