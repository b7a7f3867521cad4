/*
 * Builds the multi-source editor's controls in code: the settings panel with the selected window's
 * inputs bound to MultiSourceViewModel.SelectedVideoInput, the toolbar, and the 1920x1080 canvas
 * with the four window rectangles, their number labels, the selection outlines, the snap lines and
 * the eight resize handles. Every named control is registered in the window's NameScope and kept
 * in a field for the code in the other parts of this class. Moved here from
 * MultiSourceWindow.3.axaml.cs, with the reset buttons and the border colour swatch it wires.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Line = Avalonia.Controls.Shapes.Line;
using Path = Avalonia.Controls.Shapes.Path;
using System;

namespace PelbeVel;

public partial class MultiSourceWindow : Window
{
	// Named controls used by the other parts of this class; InitializeComponent assigns them.
	private Canvas EditorCanvas = null!;
	private Rectangle VideoRect1 = null!, VideoRect2 = null!, VideoRect3 = null!, VideoRect4 = null!;
	private TextBlock VideoRectNumber1 = null!, VideoRectNumber2 = null!, VideoRectNumber3 = null!, VideoRectNumber4 = null!;
	private Rectangle SelectionOverlay = null!, SelectionOverlay2 = null!, SelectionOverlay3 = null!, SelectionOverlay4 = null!;
	private Rectangle HandleTL = null!, HandleTR = null!, HandleBL = null!, HandleBR = null!;
	private Rectangle HandleT = null!, HandleB = null!, HandleL = null!, HandleR = null!;
	private ToggleButton BtnSnapping = null!;
	private TextBlock PresetNameText = null!;
	private TextBlock CornerLabel = null!;
	private Button CornerResetButton = null!;
	private Button WindowUndo = null!, WindowRedo = null!;

	/// <summary>
	/// The position X input
	/// </summary>
	private NumericUpDown PositionXNumeric = null!;

	/// <summary>
	/// The position Y input
	/// </summary>
	private NumericUpDown PositionYNumeric = null!;

	/// <summary>
	/// The scale input
	/// </summary>
	private NumericUpDown ScaleNumeric = null!;

	/// <summary>
	/// The crop left input
	/// </summary>
	private NumericUpDown CropLeftNumeric = null!;

	/// <summary>
	/// The crop right input
	/// </summary>
	private NumericUpDown CropRightNumeric = null!;

	/// <summary>
	/// The crop top input
	/// </summary>
	private NumericUpDown CropTopNumeric = null!;

	/// <summary>
	/// The crop bottom input
	/// </summary>
	private NumericUpDown CropBottomNumeric = null!;

	/// <summary>
	/// The corner radius input
	/// </summary>
	private NumericUpDown CornerRadiusNumeric = null!;

	/// <summary>
	/// The border width input
	/// </summary>
	private NumericUpDown BorderWidthNumeric = null!;

	/// <summary>
	/// The border hue input
	/// </summary>
	private NumericUpDown BorderHueNumeric = null!;

	/// <summary>
	/// The border saturation input
	/// </summary>
	private NumericUpDown BorderSaturationNumeric = null!;

	/// <summary>
	/// The border brightness input
	/// </summary>
	private NumericUpDown BorderBrightnessNumeric = null!;


	/// <summary>
	/// Build the window layout
	/// </summary>
	private void InitializeComponent()
	{
		var nameScope = new NameScope();

		Title = "MultiSource Editor";
		Width = 1440;
		MinWidth = 1440;
		Height = 800;
		MinHeight = 800;
		Background = Solid("#0F131E");
		CanResize = true;

		var rootGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("250,*") };
		Content = rootGrid;

		// Settings panel
		var settingsPanel = new Border
		{
			Background = Solid("#151922"),
			BorderBrush = Solid("#333333"),
			BorderThickness = new Thickness(0, 0, 1, 0),
			Padding = new Thickness(SNAP_THRESHOLD)
		};
		Grid.SetColumn(settingsPanel, 0);
		rootGrid.Children.Add(settingsPanel);

		var settingsStack = new StackPanel { Spacing = SNAP_THRESHOLD };
		settingsPanel.Child = settingsStack;

		var outputGrid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("Auto,*"),
			RowDefinitions = new RowDefinitions("Auto,Auto"),
			ColumnSpacing = 8,
			RowSpacing = 6
		};
		settingsStack.Children.Add(outputGrid);

		outputGrid.Children.Add(CreateLabel("Place In", 0, 12));
		outputGrid.Children.Add(CreateOptionsComboBox(0, "AvailablePlaceInOptions", "PlaceIn"));
		outputGrid.Children.Add(CreateLabel("Background", 1, 12));
		outputGrid.Children.Add(CreateOptionsComboBox(1, "AvailableFillSources", "SelectedFillSource"));

		var windowButtons = new UniformGrid { Columns = 4, HorizontalAlignment = HorizontalAlignment.Stretch, ColumnSpacing = 5 };
		settingsStack.Children.Add(windowButtons);

		windowButtons.Children.Add(CreateWindowButton("1", "#482730", "0", OnWindow1Click));
		windowButtons.Children.Add(CreateWindowButton("2", "#515434", "1", OnWindow2Click));
		windowButtons.Children.Add(CreateWindowButton("3", "#2E3E35", "2", OnWindow3Click));
		windowButtons.Children.Add(CreateWindowButton("4", "#2A2E4D", "3", OnWindow4Click));

		var clipboardButtons = new UniformGrid { Columns = 3, HorizontalAlignment = HorizontalAlignment.Stretch, ColumnSpacing = 5 };
		settingsStack.Children.Add(clipboardButtons);

		clipboardButtons.Children.Add(Clicked(Named(new Button { Content = "Copy", HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 20 }, "WindowCopy"), OnWindowCopyClick));
		clipboardButtons.Children.Add(Clicked(Named(new Button { Content = "Paste", HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 20 }, "WindowPaste"), OnWindowPasteClick));
		clipboardButtons.Children.Add(Clicked(Named(new Button { Content = "Reset", HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 20 }, "WindowReset"), OnWindowResetClick));

		// Settings of the selected window
		var windowGrid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("Auto,*,30"),
			RowSpacing = 8,
			ColumnSpacing = 8
		};
		windowGrid.Bind(DataContextProperty, new Binding("SelectedVideoInput"));

		for (var row = 0; row < 17; ++row)
			windowGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

		settingsStack.Children.Add(windowGrid);

		windowGrid.Children.Add(CreateLabel("Enabled", 0, 12));

		var enabledToggle = new PelbeVel.Controls.CustomToggle();
		Grid.SetRow(enabledToggle, 0);
		Grid.SetColumn(enabledToggle, 1);
		enabledToggle.Bind(PelbeVel.Controls.CustomToggle.IsCheckedProperty, new Binding("IsEnabled") { Mode = BindingMode.TwoWay });

		var enabledViewbox = new Viewbox
		{
			Height = 15,
			Stretch = Stretch.Uniform,
			HorizontalAlignment = HorizontalAlignment.Right,
			Child = enabledToggle
		};
		Grid.SetColumn(enabledViewbox, 1);
		windowGrid.Children.Add(enabledViewbox);

		windowGrid.Children.Add(CreateLabel("Source", 1, 12));

		var sourceComboBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, MinWidth = 130 };
		Grid.SetRow(sourceComboBox, 1);
		Grid.SetColumn(sourceComboBox, 1);
		sourceComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("VideoSource") { Mode = BindingMode.TwoWay });
		sourceComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("DataContext.AvailableSources")
		{
			RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
		});
		windowGrid.Children.Add(sourceComboBox);

		windowGrid.Children.Add(CreateLabel("Position X", 2, 12));
		PositionXNumeric = Named(CreateNumeric(2, "PositionX", -32m, 32m, "F2"), "PositionXNumeric");
		PositionXNumeric.Increment = 0.01m;
		windowGrid.Children.Add(PositionXNumeric);
		windowGrid.Children.Add(CreateResetButton(2, OnResetPositionX));

		windowGrid.Children.Add(CreateLabel("Position Y", 3, 12));
		PositionYNumeric = Named(CreateNumeric(3, "PositionY", -18m, 18m, "F2"), "PositionYNumeric");
		PositionYNumeric.Increment = 0.01m;
		windowGrid.Children.Add(PositionYNumeric);
		windowGrid.Children.Add(CreateResetButton(3, OnResetPositionY));

		windowGrid.Children.Add(CreateLabel("Scale", 4, 12));
		ScaleNumeric = Named(CreateNumeric(4, "Scale", 15m, 100m, null), "ScaleNumeric");
		ScaleNumeric.Increment = 1m;
		windowGrid.Children.Add(ScaleNumeric);
		windowGrid.Children.Add(CreateResetButton(4, OnResetScale));

		windowGrid.Children.Add(CreateHeader("Crop (%)", 5));

		windowGrid.Children.Add(CreateLabel("Left", 6));
		CropLeftNumeric = Named(CreateNumeric(6, "CropLeft", 0m, null, "F0"), "CropLeftNumeric");
		CropLeftNumeric.Bind(NumericUpDown.MaximumProperty, new Binding("MaxCropLeft"));
		windowGrid.Children.Add(CropLeftNumeric);
		windowGrid.Children.Add(CreateResetButton(6, OnResetCropLeft));

		windowGrid.Children.Add(CreateLabel("Right", 7));
		CropRightNumeric = Named(CreateNumeric(7, "CropRight", 0m, null, "F0"), "CropRightNumeric");
		CropRightNumeric.Bind(NumericUpDown.MaximumProperty, new Binding("MaxCropRight"));
		windowGrid.Children.Add(CropRightNumeric);
		windowGrid.Children.Add(CreateResetButton(7, OnResetCropRight));

		windowGrid.Children.Add(CreateLabel("Top", 8));
		CropTopNumeric = Named(CreateNumeric(8, "CropTop", 0m, null, "F0"), "CropTopNumeric");
		CropTopNumeric.Bind(NumericUpDown.MaximumProperty, new Binding("MaxCropTop"));
		windowGrid.Children.Add(CropTopNumeric);
		windowGrid.Children.Add(CreateResetButton(8, OnResetCropTop));

		windowGrid.Children.Add(CreateLabel("Bottom", 9));
		CropBottomNumeric = Named(CreateNumeric(9, "CropBottom", 0m, null, "F0"), "CropBottomNumeric");
		CropBottomNumeric.Bind(NumericUpDown.MaximumProperty, new Binding("MaxCropBottom"));
		windowGrid.Children.Add(CropBottomNumeric);
		windowGrid.Children.Add(CreateResetButton(9, OnResetCropBottom));

		windowGrid.Children.Add(CornerLabel = Named(CreateLabel("Corner", 10), "CornerLabel"));
		CornerRadiusNumeric = Named(CreateNumeric(10, "CornerRadius", 0m, 480m, "F0"), "CornerRadiusNumeric");
		windowGrid.Children.Add(CornerRadiusNumeric);
		windowGrid.Children.Add(CornerResetButton = Named(CreateResetButton(10, OnResetCornerRadius), "CornerResetButton"));

		windowGrid.Children.Add(CreateHeader("Border", 11));

		windowGrid.Children.Add(CreateLabel("Width", 12));
		BorderWidthNumeric = CreateNumeric(12, "BorderWidth", 0m, 10m, "F0");
		windowGrid.Children.Add(BorderWidthNumeric);
		windowGrid.Children.Add(CreateResetButton(12, OnResetBorderWidth));

		windowGrid.Children.Add(CreateLabel("Hue", 13));
		BorderHueNumeric = Named(CreateNumeric(13, "BorderHue", 0m, 359m, "F0"), "BorderHueNumeric");
		windowGrid.Children.Add(BorderHueNumeric);
		windowGrid.Children.Add(CreateResetButton(13, OnResetBorderHue));

		windowGrid.Children.Add(CreateLabel("Saturation", 14));
		BorderSaturationNumeric = Named(CreateNumeric(14, "BorderSaturation", 0m, 100m, "F0"), "BorderSaturationNumeric");
		windowGrid.Children.Add(BorderSaturationNumeric);
		windowGrid.Children.Add(CreateResetButton(14, OnResetBorderSaturation));

		windowGrid.Children.Add(CreateLabel("Brightness", 15));
		BorderBrightnessNumeric = Named(CreateNumeric(15, "BorderBrightness", 0m, 100m, "F0"), "BorderBrightnessNumeric");
		windowGrid.Children.Add(BorderBrightnessNumeric);
		windowGrid.Children.Add(CreateResetButton(15, OnResetBorderBrightness));

		windowGrid.Children.Add(CreateLabel("Color", 16));

		var borderColorPreview = Named(new Border
		{
			Height = 20,
			CornerRadius = new CornerRadius(3),
			BorderBrush = Solid("#555555"),
			BorderThickness = new Thickness(1),
			HorizontalAlignment = HorizontalAlignment.Stretch,
			Cursor = new Cursor(StandardCursorType.Hand),
			Background = new SolidColorBrush(Colors.White)
		}, "BorderColorPreview");
		Grid.SetRow(borderColorPreview, 16);
		Grid.SetColumn(borderColorPreview, 1);
		borderColorPreview.PointerPressed += OnBorderColorPreviewClick;
		windowGrid.Children.Add(borderColorPreview);

		// Editor area
		var editorPanel = new Border { Background = Solid("#0F131E"), Padding = new Thickness(20) };
		Grid.SetColumn(editorPanel, 1);
		rootGrid.Children.Add(editorPanel);

		var editorGrid = new Grid();
		editorGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
		editorGrid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
		editorPanel.Child = editorGrid;

		var toolbar = new Border { Padding = new Thickness(0), Margin = new Thickness(0, 0, 0, SNAP_THRESHOLD) };
		Grid.SetRow(toolbar, 0);
		editorGrid.Children.Add(toolbar);

		var toolbarGrid = new Grid();
		toolbarGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
		toolbarGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
		toolbarGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
		toolbar.Child = toolbarGrid;

		var toolbarButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
		Grid.SetColumn(toolbarButtons, 0);
		toolbarGrid.Children.Add(toolbarButtons);

		toolbarButtons.Children.Add(WindowUndo = Clicked(Named(new Button { Content = "↩\uFE0F", Width = 30 }, "WindowUndo"), OnWindowUndoClick));
		toolbarButtons.Children.Add(WindowRedo = Clicked(Named(new Button { Content = "↪", Width = 30 }, "WindowRedo"), OnWindowRedoClick));
		toolbarButtons.Children.Add(Clicked(Named(new Button { Content = "Load preset", Width = 90 }, "MultiPresetLoad"), OnMultiPresetLoadClick));
		toolbarButtons.Children.Add(Clicked(Named(new Button { Content = "Save preset", Width = 90 }, "MultiPresetSave"), OnMultiPresetSaveClick));

		var browsePresetsButton = Named(new Button { Content = "Browse Presets", Width = 100 }, "BrowsePresetsButton");
		browsePresetsButton.Click += OnBrowsePresetsClick;
		toolbarButtons.Children.Add(browsePresetsButton);

		toolbarButtons.Children.Add(PresetNameText = Named(new TextBlock
		{
			Text = "Preset from device",
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(20, 0, 0, 0),
			Foreground = Solid("#AAAAAA")
		}, "PresetNameText"));

		var snappingButton = BtnSnapping = Named(new ToggleButton
		{
			Width = 32,
			Height = 32,
			Padding = new Thickness(0),
			IsChecked = false,
			HorizontalContentAlignment = HorizontalAlignment.Center,
			VerticalContentAlignment = VerticalAlignment.Center
		}, "BtnSnapping");
		Grid.SetColumn(snappingButton, 2);
		ToolTip.SetTip(snappingButton, "Snapping (align to other objects)");
		snappingButton.IsCheckedChanged += OnSnappingIsCheckedChanged;
		toolbarGrid.Children.Add(snappingButton);

		var snappingIcon = new Grid { Width = 18, Height = 18, IsHitTestVisible = false };
		snappingIcon.Children.Add(new Path
		{
			Data = Geometry.Parse("M0,9 L18,9"),
			Stroke = Solid("#CDD6F4"),
			StrokeThickness = 1,
			StrokeDashArray = new AvaloniaList<double> { 2, 2 },
			IsHitTestVisible = false
		});
		snappingIcon.Children.Add(new Path
		{
			Data = Geometry.Parse("M9,0 L9,18"),
			Stroke = Solid("#CDD6F4"),
			StrokeThickness = 1,
			StrokeDashArray = new AvaloniaList<double> { 2, 2 },
			IsHitTestVisible = false
		});
		snappingIcon.Children.Add(new Rectangle
		{
			Width = 6,
			Height = 6,
			Fill = Solid("#CDD6F4"),
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			IsHitTestVisible = false
		});
		snappingButton.Content = snappingIcon;

		var canvasViewbox = new Viewbox
		{
			Stretch = Stretch.Uniform,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center
		};
		Grid.SetRow(canvasViewbox, 1);
		editorGrid.Children.Add(canvasViewbox);

		var editorCanvas = EditorCanvas = Named(new Canvas
		{
			Width = CANVAS_WIDTH,
			Height = CANVAS_HEIGHT,
			Background = Solid("#151922"),
			ClipToBounds = true
		}, "EditorCanvas");
		canvasViewbox.Child = editorCanvas;

		editorCanvas.Children.Add(VideoRect1 = CreateVideoRectangle("VideoRect1", "#807C363D", "#FF0000"));
		editorCanvas.Children.Add(VideoRectNumber1 = CreateVideoRectangleNumber("VideoRectNumber1", "1"));
		editorCanvas.Children.Add(VideoRect2 = CreateVideoRectangle("VideoRect2", "#808E9045", "#FFFF00"));
		editorCanvas.Children.Add(VideoRectNumber2 = CreateVideoRectangleNumber("VideoRectNumber2", "2"));
		editorCanvas.Children.Add(VideoRect3 = CreateVideoRectangle("VideoRect3", "#80476448", "#0000FF"));
		editorCanvas.Children.Add(VideoRectNumber3 = CreateVideoRectangleNumber("VideoRectNumber3", "3"));
		editorCanvas.Children.Add(VideoRect4 = CreateVideoRectangle("VideoRect4", "#80404477", "#008000"));
		editorCanvas.Children.Add(VideoRectNumber4 = CreateVideoRectangleNumber("VideoRectNumber4", "4"));

		editorCanvas.Children.Add(SelectionOverlay = CreateSelectionOverlay("SelectionOverlay", "#BBBBBB", 3, true));
		editorCanvas.Children.Add(SelectionOverlay2 = CreateSelectionOverlay("SelectionOverlay2", "#999999", 2, false));
		editorCanvas.Children.Add(SelectionOverlay3 = CreateSelectionOverlay("SelectionOverlay3", "#999999", 2, false));
		editorCanvas.Children.Add(SelectionOverlay4 = CreateSelectionOverlay("SelectionOverlay4", "#999999", 2, false));

		editorCanvas.Children.Add(_snapLineVertical = Named(new Line
		{
			Stroke = Solid("#B02438"),
			StrokeThickness = 2,
			StartPoint = new Point(0, 0),
			EndPoint = new Point(0, CANVAS_HEIGHT),
			IsHitTestVisible = false,
			IsVisible = false
		}, "SnapLineVertical"));

		editorCanvas.Children.Add(_snapLineHorizontal = Named(new Line
		{
			Stroke = Solid("#B02438"),
			StrokeThickness = 2,
			StartPoint = new Point(0, 0),
			EndPoint = new Point(CANVAS_WIDTH, 0),
			IsHitTestVisible = false,
			IsVisible = false
		}, "SnapLineHorizontal"));

		editorCanvas.Children.Add(HandleTL = CreateHandle("TL", "#FFFFFF", StandardCursorType.TopLeftCorner));
		editorCanvas.Children.Add(HandleTR = CreateHandle("TR", "#FFFFFF", StandardCursorType.TopRightCorner));
		editorCanvas.Children.Add(HandleBL = CreateHandle("BL", "#FFFFFF", StandardCursorType.BottomLeftCorner));
		editorCanvas.Children.Add(HandleBR = CreateHandle("BR", "#FFFFFF", StandardCursorType.BottomRightCorner));
		editorCanvas.Children.Add(HandleT = CreateHandle("T", "#CCCCCC", StandardCursorType.SizeNorthSouth));
		editorCanvas.Children.Add(HandleB = CreateHandle("B", "#CCCCCC", StandardCursorType.SizeNorthSouth));
		editorCanvas.Children.Add(HandleL = CreateHandle("L", "#CCCCCC", StandardCursorType.SizeWestEast));
		editorCanvas.Children.Add(HandleR = CreateHandle("R", "#CCCCCC", StandardCursorType.SizeWestEast));

		NameScope.SetNameScope(this, nameScope);
		nameScope.Complete();

		static IBrush Solid(string colour) => new ImmutableSolidColorBrush(Color.Parse(colour));

		T Named<T>(T element, string name) where T : StyledElement
		{
			element.Name = name;
			nameScope.Register(name, element);
			return element;
		}

		Button Clicked(Button button, EventHandler<RoutedEventArgs> onClick)
		{
			button.Click += onClick;
			return button;
		}

		TextBlock CreateLabel(string text, int row, double? fontSize = null)
		{
			var label = new TextBlock
			{
				Text = text,
				Foreground = Solid("#AAAAAA"),
				VerticalAlignment = VerticalAlignment.Center
			};

			if (fontSize is not null)
				label.FontSize = fontSize.Value;

			Grid.SetRow(label, row);
			Grid.SetColumn(label, 0);
			return label;
		}

		TextBlock CreateHeader(string text, int row)
		{
			var header = new TextBlock
			{
				Text = text,
				FontWeight = FontWeight.Bold,
				Foreground = Solid("#FFFFFF"),
				Margin = new Thickness(0, SNAP_THRESHOLD, 0, 0)
			};

			Grid.SetRow(header, row);
			Grid.SetColumnSpan(header, 3);
			return header;
		}

		ComboBox CreateOptionsComboBox(int row, string itemsPath, string selectedItemPath)
		{
			var comboBox = new ComboBox { MinWidth = 130, HorizontalAlignment = HorizontalAlignment.Stretch };
			Grid.SetRow(comboBox, row);
			Grid.SetColumn(comboBox, 1);
			comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
			comboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedItemPath) { Mode = BindingMode.TwoWay });
			return comboBox;
		}

		Button CreateWindowButton(string content, string colour, string index, EventHandler<RoutedEventArgs> onClick)
		{
			var button = new Button
			{
				Content = content,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Height = 25,
				Background = Solid(colour)
			};

			button.Click += onClick;
			button.BindClass("active", new Binding("SelectedWindowIndex") { Converter = IntToBoolConverter.Instance, ConverterParameter = index }, null);
			return button;
		}

		NumericUpDown CreateNumeric(int row, string valuePath, decimal minimum, decimal? maximum, string? formatString)
		{
			var numeric = new NumericUpDown();
			Grid.SetRow(numeric, row);
			Grid.SetColumn(numeric, 1);
			numeric.Bind(NumericUpDown.ValueProperty, new Binding(valuePath));
			numeric.Minimum = minimum;

			if (maximum is not null)
				numeric.Maximum = maximum.Value;

			if (formatString is not null)
				numeric.FormatString = formatString;

			numeric.Height = 25;
			numeric.MinWidth = 130;
			numeric.HorizontalAlignment = HorizontalAlignment.Stretch;
			return numeric;
		}

		Button CreateResetButton(int row, EventHandler<RoutedEventArgs> onClick)
		{
			var button = new Button { Content = "↺", Width = 25, Height = 25, IsTabStop = false };
			Grid.SetRow(button, row);
			Grid.SetColumn(button, 2);
			button.Click += onClick;
			return button;
		}

		Rectangle CreateVideoRectangle(string name, string fill, string stroke)
		{
			var rectangle = Named(new Rectangle
			{
				Width = CANVAS_WIDTH,
				Height = CANVAS_HEIGHT,
				Fill = Solid(fill),
				Stroke = Solid(stroke),
				StrokeThickness = 2,
				Cursor = new Cursor(StandardCursorType.Hand)
			}, name);

			Canvas.SetLeft(rectangle, 0);
			Canvas.SetTop(rectangle, 0);
			rectangle.PointerPressed += OnVideoRectPointerPressed;
			return rectangle;
		}

		TextBlock CreateVideoRectangleNumber(string name, string text) => Named(new TextBlock
		{
			Text = text,
			Foreground = Solid("#FFFFFF"),
			FontSize = 80,
			FontWeight = FontWeight.Bold,
			IsHitTestVisible = false
		}, name);

		Rectangle CreateSelectionOverlay(string name, string stroke, double strokeThickness, bool isVisible)
		{
			var overlay = Named(new Rectangle
			{
				Width = 100,
				Height = 100,
				Fill = Solid("#00FFFFFF"),
				Stroke = Solid(stroke),
				StrokeThickness = strokeThickness,
				StrokeDashArray = new AvaloniaList<double> { SNAP_THRESHOLD, 5 },
				IsHitTestVisible = false,
				IsVisible = isVisible
			}, name);

			Canvas.SetLeft(overlay, 0);
			Canvas.SetTop(overlay, 0);
			return overlay;
		}

		Rectangle CreateHandle(string tag, string fill, StandardCursorType cursorType)
		{
			var handle = Named(new Rectangle
			{
				Width = 20,
				Height = 20,
				Fill = Solid(fill),
				Stroke = Solid("#000000"),
				StrokeThickness = 1,
				Cursor = new Cursor(cursorType),
				Tag = tag,
				IsVisible = false,
				ZIndex = MAX_UNDO_STEPS
			}, "Handle" + tag);

			handle.PointerPressed += OnResizeHandlePressed;
			return handle;
		}
	}

	/// <summary>
	/// Reset the position X
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnResetPositionX(object? sender, RoutedEventArgs e)
	{
		// Zero is the centre of the ±32 position range.
		PositionXNumeric.Value = 0;
	}

	/// <summary>
	/// Reset the position Y
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnResetPositionY(object? sender, RoutedEventArgs e)
	{
		// Zero is the centre of the ±18 position range.
		PositionYNumeric.Value = 0;
	}

	/// <summary>
	/// Reset the scale
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnResetScale(object? sender, RoutedEventArgs e)
	{
		// 100 is the top of the 15 to 100 scale range, the same default the Reset button uses.
		ScaleNumeric.Value = 100;
	}

	/// <summary>
	/// Reset crop left
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnResetCropLeft(object? sender, RoutedEventArgs e)
	{
		// Removing the left crop raises the right crop's maximum (MaxCropRight) back to 100.
		CropLeftNumeric.Value = 0;
	}

	/// <summary>
	/// Reset crop right
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnResetCropRight(object? sender, RoutedEventArgs e)
	{
		// Removing the right crop raises the left crop's maximum (MaxCropLeft) back to 100.
		CropRightNumeric.Value = 0;
	}

	/// <summary>
	/// Reset crop top
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnResetCropTop(object? sender, RoutedEventArgs e)
	{
		// Removing the top crop raises the bottom crop's maximum (MaxCropBottom) back to 100.
		CropTopNumeric.Value = 0;
	}

	/// <summary>
	/// Reset crop bottom
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnResetCropBottom(object? sender, RoutedEventArgs e)
	{
		// Removing the bottom crop raises the top crop's maximum (MaxCropTop) back to 100.
		CropBottomNumeric.Value = 0;
	}

	/// <summary>
	/// Reset the corner radius
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnResetCornerRadius(object? sender, RoutedEventArgs e)
	{
		// The corner reset gives 8, while the Reset button clears the corner to 0.
		CornerRadiusNumeric.Value = 8;
	}

	/// <summary>
	/// Reset border width
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnResetBorderWidth(object? sender, RoutedEventArgs e)
	{
		// Border width has its own default of 5, while the Reset button clears it to 0.
		BorderWidthNumeric.Value = 5;
	}

	/// <summary>
	/// Reset border hue
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnResetBorderHue(object? sender, RoutedEventArgs e)
	{
		// Hue, saturation and brightness reset separately; the swatch follows through the
		// selected window's change event (UpdateBorderColorPreview).
		BorderHueNumeric.Value = 0;
	}

	/// <summary>
	/// Reset border saturation
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnResetBorderSaturation(object? sender, RoutedEventArgs e)
	{
		// Zero saturation makes the preview grey at whatever brightness is set.
		BorderSaturationNumeric.Value = 0;
	}

	/// <summary>
	/// Reset border brightness
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnResetBorderBrightness(object? sender, RoutedEventArgs e)
	{
		// Zero brightness makes the preview black regardless of hue and saturation.
		BorderBrightnessNumeric.Value = 0;
	}
	
	/// <summary>
	/// Open the color dialog for border color
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private async void OnBorderColorPreviewClick(object? sender, PointerPressedEventArgs e)
	{
		// Nothing opens unless Verify.Authenticated() returns true.
		if (!Verify.Authenticated())
			return;

		// Shown as a modal dialog owned by this window, starting from the selected window's border
		// colour; execution resumes here after it closes.
		var input = _viewModel.SelectedVideoInput;
		var picker = new ColorPickerWindow(this, HsvToRgb(input.BorderHue, input.BorderSaturation, input.BorderBrightness));
		await picker.ShowDialog(this);

		// The inputs change only when the dialog reports OK; cancelling leaves them as they were.
		if (picker.DialogResultOk)
		{
			// Degrees are rounded, and saturation and brightness are multiplied by 100 and
			// rounded, the inverse of the division by 100 in UpdateBorderPreview.
			BorderHueNumeric.Value  = (int)Math.Round(picker.Hue.Degrees);
			BorderSaturationNumeric.Value = (int)Math.Round(picker.Hue.Saturation * 100);
			BorderBrightnessNumeric.Value = (int)Math.Round(picker.Hue.Brightness * 100);

			// Called explicitly so the swatch matches the new inputs straight away.
			UpdateBorderPreview();
		}
	}

	/// <summary>
	/// Update the border preview colour
	/// </summary>
	private void UpdateBorderPreview()
	{
		// Returns quietly when the swatch control is not registered.
		if (this.FindControl<Border>("BorderColorPreview") is not { } preview)
			return;

		// Empty inputs count as 0; saturation and brightness are scaled from 0 to 100 down to 0 to
		// 1.
		var hue        = (double)(BorderHueNumeric.Value ?? 0);
		var saturation = (double)(BorderSaturationNumeric.Value ?? 0) / 100.0;
		var brightness = (double)(BorderBrightnessNumeric.Value ?? 0) / 100.0;

		// Builds a fully opaque HSV colour and converts it to RGB: hue 0, saturation 100,
		// brightness 100 gives pure red.
		preview.Background = new SolidColorBrush(new HsvColor(1.0, hue, saturation, brightness).ToRgb());
	}
}
