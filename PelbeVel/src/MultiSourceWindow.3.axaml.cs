/*
 * Lays out up to four video windows: side-panel NumericUpDown inputs hold position, scale, crop,
 * corner radius and border HSV, and a fixed-size canvas draws one rectangle per window with
 * handles around the selected one. AddPreset loads a MultiPreset over HTTP on a worker task or
 * from a JSON file, and Populate copies it into the inputs and records originalData for
 * HasDataChanged. Value-changed handlers set updatingPanel, clamp, recompute crop limits and
 * redraw through UpdateRectangles, while snapshots move between the undo and redo lists. Pointer
 * handlers store drag-start state on press and turn pointer deltas into position or crop values on
 * move.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Controls.Shapes;
using Avalonia.Styling;
using Line = Avalonia.Controls.Shapes.Line;
using Path = Avalonia.Controls.Shapes.Path;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using Avalonia.Collections;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media.Immutable;

namespace PelbeVel;

/// <summary>
/// A window used to edit a preset with multiple video sources
/// </summary>
public partial class MultiSourceWindow : Window
{
    /// <summary>
    /// The url of the preset
    /// </summary>
    private string? url;

    /// <summary>
    /// The data of the preset
    /// </summary>
    private MultiPreset? data;

	/// <summary>
	/// The undo entries
	/// </summary>
	private List<MultiPresetEditorSnapshot> undoEntries = new ();
	
	/// <summary>
	/// The redo entries
	/// </summary>
	private List<MultiPresetEditorSnapshot> redoEntries = new ();

	/// <summary>
	/// The original data
	/// </summary>
	private MultiPresetEditorSnapshot? originalData;

	/// <summary>
	/// Selected rectangle number
	/// </summary>
	private int? selectedRectangleNumber = null;
	
	/// <summary>
	/// Data for updating panel
	/// </summary>
	private bool updatingPanel = false;
	
	/// <summary>
	/// Drag mode
	/// </summary>
	private DragMode dragMode = DragMode.None;
	
	/// <summary>
	/// Drag start point
	/// </summary>
	private Point dragStartPoint;
	
	/// <summary>
	/// Drag start source position
	/// </summary>
	private Point dragStartSourcePos;
	
	/// <summary>
	/// Drag start source scale
	/// </summary>
	private double dragStartSourceScale;
	
	/// <summary>
	/// Drag start crop left
	/// </summary>
	private int dragStartCropLeft;
	
	/// <summary>
	/// Drag start crop right
	/// </summary>
	private int dragStartCropRight;
	
	/// <summary>
	/// Drag start crop top
	/// </summary>
	private int dragStartCropTop;
	
	/// <summary>
	/// Drag start crop bottom
	/// </summary>
	private int dragStartCropBottom;

	/// <summary>
	/// Drag start corner radius
	/// </summary>
	private int dragStartCornerRadius;

	/// <summary>
	/// Drag start border hue
	/// </summary>
	private int dragStartBorderHue;

	/// <summary>
	/// Drag start border saturation
	/// </summary>
	private int dragStartBorderSaturation;

	/// <summary>
	/// Drag start border brightness
	/// </summary>
	private int dragStartBorderBrightness;

	/// <summary>
	/// Aspect ratio
	/// </summary>
	private decimal aspectRatio = MultiPresetEditorWindow.DEFAULT_WIDTH / (decimal)MultiPresetEditorWindow.DEFAULT_HEIGHT;
	
	/// <summary>
	/// Current port
	/// </summary>
	private int port;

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
    /// Initialize the window
    /// </summary>
    public MultiSourceWindow()
    {
        // Builds the whole visual tree in code and registers every named control in one NameScope
        // set on the window. Every later FindControl call depends on that registration, so a
        // control renamed there must also be renamed in each string lookup, or those lookups
        // return null and the many `!` dereferences throw.
        InitializeComponent();
    }

	/// <summary>
	/// Is it compact (toolbar)?
	/// </summary>
	public bool IsCompact { get; set; }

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
		outputGrid.Children.Add(CreateOptionsComboBox(0, "PlaceInOptions", "SelectedPlaceIn"));
		outputGrid.Children.Add(CreateLabel("Background", 1, 12));
		outputGrid.Children.Add(CreateOptionsComboBox(1, "BackgroundOptions", "SelectedBackground"));

		var windowButtons = new UniformGrid { Columns = 4, HorizontalAlignment = HorizontalAlignment.Stretch, ColumnSpacing = 5 };
		settingsStack.Children.Add(windowButtons);

		windowButtons.Children.Add(CreateWindowButton("1", "#482730", "0", OnWindow1Click));
		windowButtons.Children.Add(CreateWindowButton("2", "#515434", "1", OnWindow2Click));
		windowButtons.Children.Add(CreateWindowButton("3", "#2E3E35", "2", OnWindow3Click));
		windowButtons.Children.Add(CreateWindowButton("4", "#2A2E4D", "3", OnWindow4Click));

		var clipboardButtons = new UniformGrid { Columns = 3, HorizontalAlignment = HorizontalAlignment.Stretch, ColumnSpacing = 5 };
		settingsStack.Children.Add(clipboardButtons);

		clipboardButtons.Children.Add(Named(new Button { Content = "Copy", HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 20 }, "WindowCopy"));
		clipboardButtons.Children.Add(Named(new Button { Content = "Paste", HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 20 }, "WindowPaste"));
		clipboardButtons.Children.Add(Named(new Button { Content = "Reset", HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 20 }, "WindowReset"));

		// Settings of the selected window
		var windowGrid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("Auto,*,30"),
			RowSpacing = 8,
			ColumnSpacing = 8
		};
		windowGrid.Bind(DataContextProperty, new Binding("SelectedWindow"));

		for (var row = 0; row < 17; ++row)
			windowGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

		settingsStack.Children.Add(windowGrid);

		windowGrid.Children.Add(CreateLabel("Enabled", 0, 12));

		var enabledToggle = new PelbeVel.Controls.CustomToggle();
		Grid.SetRow(enabledToggle, 0);
		Grid.SetColumn(enabledToggle, 1);
		enabledToggle.Bind(PelbeVel.Controls.CustomToggle.IsCheckedProperty, new Binding("Enabled") { Mode = BindingMode.TwoWay });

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
		sourceComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Source") { Mode = BindingMode.TwoWay });
		sourceComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("DataContext.Sources")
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
		CropLeftNumeric.Bind(NumericUpDown.MaximumProperty, new Binding("CropLeftMaximum"));
		windowGrid.Children.Add(CropLeftNumeric);
		windowGrid.Children.Add(CreateResetButton(6, OnResetCropLeft));

		windowGrid.Children.Add(CreateLabel("Right", 7));
		CropRightNumeric = Named(CreateNumeric(7, "CropRight", 0m, null, "F0"), "CropRightNumeric");
		CropRightNumeric.Bind(NumericUpDown.MaximumProperty, new Binding("CropRightMaximum"));
		windowGrid.Children.Add(CropRightNumeric);
		windowGrid.Children.Add(CreateResetButton(7, OnResetCropRight));

		windowGrid.Children.Add(CreateLabel("Top", 8));
		CropTopNumeric = Named(CreateNumeric(8, "CropTop", 0m, null, "F0"), "CropTopNumeric");
		CropTopNumeric.Bind(NumericUpDown.MaximumProperty, new Binding("CropTopMaximum"));
		windowGrid.Children.Add(CropTopNumeric);
		windowGrid.Children.Add(CreateResetButton(8, OnResetCropTop));

		windowGrid.Children.Add(CreateLabel("Bottom", 9));
		CropBottomNumeric = Named(CreateNumeric(9, "CropBottom", 0m, null, "F0"), "CropBottomNumeric");
		CropBottomNumeric.Bind(NumericUpDown.MaximumProperty, new Binding("CropBottomMaximum"));
		windowGrid.Children.Add(CropBottomNumeric);
		windowGrid.Children.Add(CreateResetButton(9, OnResetCropBottom));

		windowGrid.Children.Add(Named(CreateLabel("Corner", 10), "CornerLabel"));
		CornerRadiusNumeric = Named(CreateNumeric(10, "CornerRadius", 0m, 480m, "F0"), "CornerRadiusNumeric");
		windowGrid.Children.Add(CornerRadiusNumeric);
		windowGrid.Children.Add(Named(CreateResetButton(10, OnResetCornerRadius), "CornerResetButton"));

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

		toolbarButtons.Children.Add(Named(new Button { Content = "↩\uFE0F", Width = 30 }, "WindowUndo"));
		toolbarButtons.Children.Add(Named(new Button { Content = "↪", Width = 30 }, "WindowRedo"));
		toolbarButtons.Children.Add(Named(new Button { Content = "Load preset", Width = 90 }, "MultiPresetLoad"));
		toolbarButtons.Children.Add(Named(new Button { Content = "Save preset", Width = 90 }, "MultiPresetSave"));

		var browsePresetsButton = Named(new Button { Content = "Browse Presets", Width = 100 }, "BrowsePresetsButton");
		browsePresetsButton.Click += OnBrowsePresetsClick;
		toolbarButtons.Children.Add(browsePresetsButton);

		toolbarButtons.Children.Add(Named(new TextBlock
		{
			Text = "Preset from device",
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(20, 0, 0, 0),
			Foreground = Solid("#AAAAAA")
		}, "PresetNameText"));

		var snappingButton = Named(new ToggleButton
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

		var editorCanvas = Named(new Canvas
		{
			Width = CANVAS_WIDTH,
			Height = CANVAS_HEIGHT,
			Background = Solid("#151922"),
			ClipToBounds = true
		}, "EditorCanvas");
		canvasViewbox.Child = editorCanvas;

		editorCanvas.Children.Add(CreateVideoRectangle("VideoRect1", "#807C363D", "#FF0000"));
		editorCanvas.Children.Add(CreateVideoRectangleNumber("VideoRectNumber1", "1"));
		editorCanvas.Children.Add(CreateVideoRectangle("VideoRect2", "#808E9045", "#FFFF00"));
		editorCanvas.Children.Add(CreateVideoRectangleNumber("VideoRectNumber2", "2"));
		editorCanvas.Children.Add(CreateVideoRectangle("VideoRect3", "#80476448", "#0000FF"));
		editorCanvas.Children.Add(CreateVideoRectangleNumber("VideoRectNumber3", "3"));
		editorCanvas.Children.Add(CreateVideoRectangle("VideoRect4", "#80404477", "#008000"));
		editorCanvas.Children.Add(CreateVideoRectangleNumber("VideoRectNumber4", "4"));

		editorCanvas.Children.Add(CreateSelectionOverlay("SelectionOverlay", "#BBBBBB", 3, true));
		editorCanvas.Children.Add(CreateSelectionOverlay("SelectionOverlay2", "#999999", 2, false));
		editorCanvas.Children.Add(CreateSelectionOverlay("SelectionOverlay3", "#999999", 2, false));
		editorCanvas.Children.Add(CreateSelectionOverlay("SelectionOverlay4", "#999999", 2, false));

		editorCanvas.Children.Add(Named(new Line
		{
			Stroke = Solid("#B02438"),
			StrokeThickness = 2,
			StartPoint = new Point(0, 0),
			EndPoint = new Point(0, CANVAS_HEIGHT),
			IsHitTestVisible = false,
			IsVisible = false
		}, "SnapLineVertical"));

		editorCanvas.Children.Add(Named(new Line
		{
			Stroke = Solid("#B02438"),
			StrokeThickness = 2,
			StartPoint = new Point(0, 0),
			EndPoint = new Point(CANVAS_WIDTH, 0),
			IsHitTestVisible = false,
			IsVisible = false
		}, "SnapLineHorizontal"));

		editorCanvas.Children.Add(CreateHandle("TL", "#FFFFFF", StandardCursorType.TopLeftCorner));
		editorCanvas.Children.Add(CreateHandle("TR", "#FFFFFF", StandardCursorType.TopRightCorner));
		editorCanvas.Children.Add(CreateHandle("BL", "#FFFFFF", StandardCursorType.BottomLeftCorner));
		editorCanvas.Children.Add(CreateHandle("BR", "#FFFFFF", StandardCursorType.BottomRightCorner));
		editorCanvas.Children.Add(CreateHandle("T", "#CCCCCC", StandardCursorType.SizeNorthSouth));
		editorCanvas.Children.Add(CreateHandle("B", "#CCCCCC", StandardCursorType.SizeNorthSouth));
		editorCanvas.Children.Add(CreateHandle("L", "#CCCCCC", StandardCursorType.SizeWestEast));
		editorCanvas.Children.Add(CreateHandle("R", "#CCCCCC", StandardCursorType.SizeWestEast));

		NameScope.SetNameScope(this, nameScope);
		nameScope.Complete();

		static IBrush Solid(string colour) => new ImmutableSolidColorBrush(Color.Parse(colour));

		T Named<T>(T element, string name) where T : StyledElement
		{
			element.Name = name;
			nameScope.Register(name, element);
			return element;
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
	/// Get the data
	/// </summary>
	/// <returns>The serialized data as a JSON</returns>
	public string? GetData()
	{
		// In compact mode the JSON is rebuilt from the live panel inputs by SerializeData, so it
		// reflects unsaved edits rather than the preset that was loaded.
		if (IsCompact)
			return SerializeData();

		// Only returns the data, if it is edited as a form (and not from the toolbar)
		if (data is not null)
			return data.Serialize();

		// Reached when not compact and no preset was loaded, for example when AddPreset was never
		// called or its file or HTTP load failed and left data null.
		return null;
	}

    /// <summary>
	/// Add a preset
	/// </summary>
	/// <param name="data">The preset data</param>
	/// <param name="port">The current port</param>
	public void AddPreset(string data, int port)
	{
	    // Clears the previous preset first, so a load that fails leaves data null: Populate then
	    // returns at once and GetData returns null outside compact mode.
	    url = null;
	    this.data = null;
	    
	    // Zeroes the panel inputs before loading; Populate overwrites them only when a preset was
	    // actually parsed.
	    PositionXNumeric.Value = 0m;
	    PositionYNumeric.Value = 0m;
	    ScaleNumeric.Value = 0m;
	    CropLeftNumeric.Value = 0m;
	    CropRightNumeric.Value = 0m;
	    CropTopNumeric.Value = 0m;
	    CropBottomNumeric.Value = 0m;
	    
	    // Dropping both histories and the baseline makes HasDataChanged report false for a nonzero
	    // port until Populate sets a new originalData.
	    undoEntries.Clear();
	    redoEntries.Clear();
	    originalData = null;

	    // The port must be stored before loading, because DoLoadingFile reads this.port to replace
	    // "{PORT}" path segments.
	    this.port = port;
	    
	    // Only these two prefixes select network loading; any other string, including an empty
	    // one, is treated as a local file path.
	    if (data.StartsWith("http://") || data.StartsWith("https://"))
        {
	        // The load runs on a thread-pool task so the blocking Wait below holds up that worker,
	        // not the UI thread.
	        Task.Run(() =>
	        {
	            // DoLoadingFile catches its own exceptions, so Wait returns normally even on
	            // failure; data is set only when the response was 200 and parsed.
	            DoLoadingFile(data).Wait();
	            
	            // Populate writes to controls, so it is posted back to the UI thread at background
	            // priority once loading has finished.
	            Dispatcher.UIThread.Post(() =>
    	        {
    		        Populate();
    	        }, DispatcherPriority.Background);
	        });
        }
        else
        {
            // url is only remembered for file-path loads; the HTTP branch leaves it null.
            url = data;
            
            // Any read or parse failure is swallowed here, leaving data null so Populate below
            // does nothing and the inputs stay at the zeros set above.
            try
            {
                // JsonSerializer.Deserialize returns null for a JSON literal null, which also
                // makes Populate a no-op.
                this.data = JsonSerializer.Deserialize<MultiPreset>(File.ReadAllText(data));
            }
            catch
            {
                
            }

            // Runs synchronously for files, unlike the posted call in the HTTP branch.
            Populate();
        }
	}

	/// <summary>
	/// Populate
	/// </summary>
	private void Populate()
	{
	    // Without a loaded preset nothing is copied and originalData stays null, so HasDataChanged
	    // reports no change for a nonzero port.
	    if (data is null)
	        return;
	    
	    // The baseline keeps preset units (X and Y in hundredths of a panel unit, scale in
	    // percent); HasDataChanged converts the panel back into these units to compare.
	    originalData = new MultiPresetEditorSnapshot()
        {
            X = data.X,
            Y = data.Y,
            Scale = data.ScalePercent,
            CropLeft = data.CropLeft,
            CropRight = data.CropRight,
            CropTop = data.CropTop,
            CropBottom = data.CropBottom,
            CornerRadius = data.CornerRadius,
            BorderHue = data.BorderHue,
            BorderSaturation = data.BorderSaturation,
            BorderBrightness = data.BorderBrightness
        };

        // A zero crop side borrows from another side in a fixed order: bottom from left, left from
        // right, right from left, then top from bottom. Each step sees the results of earlier
        // ones. Example: left 0, right 40, top 0, bottom 0 gives bottom 0 (left was still 0), left
        // 40, right 40, top 0.
        if (originalData.CropBottom == 0)
        {
            originalData.CropBottom = originalData.CropLeft;
        }

        // Runs after the bottom step, so bottom has already been filled from the old left value.
        if (originalData.CropLeft == 0)
        {
            originalData.CropLeft = originalData.CropRight;
        }

        // Reads left as possibly just replaced by right in the previous step.
        if (originalData.CropRight == 0)
        {
            originalData.CropRight = originalData.CropLeft;
        }

        // Reads bottom after its own fallback, so a top of zero can end up with the original left
        // value when bottom was zero too.
        if (originalData.CropTop == 0)
        {
            originalData.CropTop = originalData.CropBottom;
        }
        
        // Preset X is in hundredths: 1250 becomes 12.50 and is clamped to the input's ±32 range.
        PositionXNumeric.Value = Math.Clamp(data.X / 100m, -32m, 32m);
	    // The Y sign is flipped between preset and panel: preset Y 300 shows as -3.00.
	    // SerializeData and every snapshot flip it back with the same minus sign.
	    PositionYNumeric.Value = -Math.Clamp(data.Y / 100m, -18m, 18m);
	    // Clamped to the 15 to 100 range the scale input was created with.
	    ScaleNumeric.Value = Math.Clamp(data.ScalePercent, 15m, 100m);
	    // Crops come from originalData after the fallback chain, not from data; horizontal sides
	    // are capped at 480 and vertical at 270, the totals NormalizeCrop splits between opposite
	    // sides.
	    CropLeftNumeric.Value = Math.Clamp(originalData.CropLeft, 0, 480);
	    CropRightNumeric.Value = Math.Clamp(originalData.CropRight, 0, 480);
	    CropTopNumeric.Value = Math.Clamp(originalData.CropTop, 0, 270);
	    CropBottomNumeric.Value = Math.Clamp(originalData.CropBottom, 0, 270);

	    // Capped at 480, the same maximum the corner radius input uses.
	    CornerRadiusNumeric.Value = Math.Clamp(data.CornerRadius, 0, 480);
	    BorderHueNumeric.Value = data.BorderHue; // 0-359
	    BorderSaturationNumeric.Value = Math.Clamp(data.BorderSaturation, 0, 100);
	    BorderBrightnessNumeric.Value = Math.Clamp(data.BorderBrightness, 0, 100);

	    // Order matters: the colour preview reads the HSV inputs just set, NormalizeCrop reads the
	    // four crop values just set, and only then are the canvas rectangles and overlay redrawn.
	    UpdateBorderPreview();
	    NormalizeCrop();
	    UpdateRectangles();
	    UpdateSelectionOverlay();
	}

	/// <summary>
	/// Load the file
	/// </summary>
	/// <param name="url">The url to load</param>
	private async Task DoLoadingFile(string url)
	{
		// Any exception, from the request or the JSON parse, is written to the console and shown
		// in a message box; data is then left as it was.
		try
		{
			// Uses the application-wide RestClient rather than creating a client per call.
			var client = ((App)App.Current).RestClient;

			var urlParts = url.Split('/');

			for (var i = 0; i < urlParts.Length; ++i)
			{
				if (urlParts[i] == "{PORT}")
					urlParts[i] = this.port.ToString();
			}

			var absoluteUrl = string.Join('/', urlParts);
			var settingsUrl = absoluteUrl + ((absoluteUrl.IndexOf('?') == -1) ? '?' : '&') + "edit";

			var result = await client.GetAsync(settingsUrl);

			// Only status 200 counts as success; any other code, including other 2xx codes, shows
			// the error and leaves data untouched.
			if (result.StatusCode != System.Net.HttpStatusCode.OK)
			{
				// The message shows the url as passed in, with any "{PORT}" placeholder still
				// present.
				await MessageBox.Show(this, $"Failed to load preset data from {url}", "Error", MessageBoxButtons.Ok);
				return;
			}

			var resultText = await result.Content.ReadAsStringAsync();

			// Replaces the current preset; Populate, posted by AddPreset once this finishes,
			// copies it into the inputs.
			this.data = JsonSerializer.Deserialize<MultiPreset>(resultText);
		}
		catch (Exception ex)
		{
			Console.WriteLine(ex.ToString());
			await MessageBox.Show(this, ex.Message, "Error", MessageBoxButtons.Ok);
		}
	}

	/// <summary>
	/// Serialize the data
	/// </summary>
	/// <returns>The serialized JSON data</returns>
	private string SerializeData()
	{
		// The geometry of the selected window's canvas rectangle, or of rectangle 1 when none is
		// selected, is written as InputRectangle.
		var algebraisedSghVectors = GetRectangle(selectedRectangleNumber ?? 1);
		
		// Converts the panel back to preset units with rounding: X 12.345 becomes 1235, Y 3.25
		// becomes -325. Enabled, Source, PlaceIn and Background are read from controls found by
		// name; when a lookup returns null, or the selection is not a ComboBoxItem, the defaults
		// false, 0, 1 and 0 are used.
		var snapshot = new MultiPresetEditorSnapshot
		{
			X = (int)Math.Round((double)((PositionXNumeric.Value ?? 0m) * 100)),
			Y = -(int)Math.Round((double)((PositionYNumeric.Value ?? 0m) * 100)),
			Scale = (int)Math.Round((double)((ScaleNumeric.Value ?? 0m))),
			CropLeft = (int)Math.Round((double)((CropLeftNumeric.Value ?? 0m))),
			CropRight = (int)Math.Round((double)((CropRightNumeric.Value ?? 0m))),
			CropTop = (int)Math.Round((double)((CropTopNumeric.Value ?? 0m))),
			CropBottom = (int)Math.Round((double)((CropBottomNumeric.Value ?? 0m))),
			
			InputRectangle = algebraisedSghVectors,
			
			Enabled = this.FindControl<ToggleSwitch>("EnableToggle")?.IsChecked ?? false,
			Source = (int?)((this.FindControl<ComboBox>("SourceCombo"))?.SelectedItem as ComboBoxItem)?.Tag ?? 0,
			PlaceIn = (int?)((this.FindControl<ComboBox>("PlaceInCombo"))?.SelectedItem as ComboBoxItem)?.Tag ?? 1,
			Background = (int?)((this.FindControl<ComboBox>("BackgroundColourCombo"))?.SelectedItem as ComboBoxItem)?.Tag ?? 0,
			
			CornerRadius = (int)Math.Round((double)((CornerRadiusNumeric.Value ?? 0m))),
			BorderHue = (int)Math.Round((double)((BorderHueNumeric.Value ?? 0m))), // 0-359
			BorderSaturation = (int)Math.Round((double)((BorderSaturationNumeric.Value ?? 0m))),
			BorderBrightness = (int)Math.Round((double)((BorderBrightnessNumeric.Value ?? 0m)))
		};
		
		try
		{
			// Writes indented JSON and leaves out properties whose value is null.
			return JsonSerializer.Serialize(snapshot, new JsonSerializerOptions() { WriteIndented = true, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull });
		}
		catch
		{
			// A serialization failure yields an empty string, so in compact mode GetData returns
			// "" rather than null.
			return "";
		}
	}

	/// <summary>
	/// Normalize the crop maximums, so opposite crops together won't exceed 480 (horizontal) and 270 (vertical)
	/// </summary>
	private void NormalizeCrop()
	{
		// Each side's maximum is the total minus the opposite side's current value: right 100
		// gives left a maximum of 380, top 200 gives bottom a maximum of 70. All four crop inputs
		// must hold a value, or the `!.Value` throws.
		CropLeftNumeric.Maximum = 480 - CropRightNumeric.Value!.Value;
		CropRightNumeric.Maximum = 480 - CropLeftNumeric.Value!.Value;
		CropTopNumeric.Maximum = 270 - CropBottomNumeric.Value!.Value;
		CropBottomNumeric.Maximum = 270 - CropTopNumeric.Value!.Value;
	}

	/// <inheritdoc />
	protected override void OnClosing(WindowClosingEventArgs e)
	{
		// Closing is cancelled only when HasDataChanged is true and Verify.Authenticated() returns
		// false; otherwise bounds are saved and closing proceeds.
		if (this.HasDataChanged && !Verify.Authenticated())
		{
			e.Cancel = true;
			return;
		}
		
		// PersistBounds runs before the base call, while the window still has its final size and
		// position.
		PersistBounds();
		base.OnClosing(e);
	}

	/// <summary>
	/// Is the data changed?
	/// </summary>
	/// <returns>True, if changed, else false</returns>
	protected bool HasDataChanged
	{
	    get
	    {
	        // Port zero is reported as changed without looking at the inputs.
	        if (port == 0)
	        {
	            return true;
	        }

	        // With no baseline, because nothing was loaded, the editor reports no change.
	        if (originalData is null)
	        {
	            return false;
	        }

	        // Panel values are converted to preset units for comparison: X 12.5 becomes 1250, and
	        // Y is negated and scaled the same way. Only position, scale and the four crops are
	        // compared, so corner radius and border edits alone do not count as a change.
	        var positionX = (PositionXNumeric.Value ?? 0m) * 100;
	        var positionY = -(PositionYNumeric.Value ?? 0m) * 100;
	        var scale = ScaleNumeric.Value ?? 0m;
	        var cropLeft = CropLeftNumeric.Value ?? 0m;
	        var cropRight = CropRightNumeric.Value ?? 0m;
	        var cropTop = CropTopNumeric.Value ?? 0m;
	        var cropBottom = CropBottomNumeric.Value ?? 0m;

	        return positionX != originalData.X ||
	               positionY != originalData.Y ||
	               scale != originalData.Scale ||
	               cropLeft != originalData.CropLeft ||
	               cropRight != originalData.CropRight ||
	               cropTop != originalData.CropTop ||
	               cropBottom != originalData.CropBottom;
	    }
	}
	
	/// <summary>
	/// Handle the Window1 click event
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnWindow1Click(object? sender, RoutedEventArgs e)
	{
		// The selection decides which VideoRect GetRectangle and SetRectangle address, which
		// number label UpdateRectangles shows, and which overlay is visible; only the overlay is
		// refreshed here.
		selectedRectangleNumber = 1;
		UpdateSelectionOverlay();
	}

	/// <summary>
	/// Handle the Window2 click event
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnWindow2Click(object? sender, RoutedEventArgs e)
	{
		// Same as window 1, for the second rectangle and overlay.
		selectedRectangleNumber = 2;
		UpdateSelectionOverlay();
	}

	/// <summary>
	/// Handle the Window3 click event
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnWindow3Click(object? sender, RoutedEventArgs e)
	{
		// Same as window 1, for the third rectangle and overlay.
		selectedRectangleNumber = 3;
		UpdateSelectionOverlay();
	}

	/// <summary>
	/// Handle the Window4 click event
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnWindow4Click(object? sender, RoutedEventArgs e)
	{
		// Same as window 1, for the fourth rectangle and overlay.
		selectedRectangleNumber = 4;
		UpdateSelectionOverlay();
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
		// 100 is the top of the 15 to 100 scale range, the same default OnReset uses.
		ScaleNumeric.Value = 100;
	}

	/// <summary>
	/// Reset crop left
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnResetCropLeft(object? sender, RoutedEventArgs e)
	{
		// Removing the left crop frees the full 480 for the right side the next time NormalizeCrop
		// runs.
		CropLeftNumeric.Value = 0;
	}

	/// <summary>
	/// Reset crop right
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnResetCropRight(object? sender, RoutedEventArgs e)
	{
		// Removing the right crop frees the full 480 for the left side the next time NormalizeCrop
		// runs.
		CropRightNumeric.Value = 0;
	}

	/// <summary>
	/// Reset crop top
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnResetCropTop(object? sender, RoutedEventArgs e)
	{
		// Removing the top crop frees the full 270 for the bottom the next time NormalizeCrop
		// runs.
		CropTopNumeric.Value = 0;
	}

	/// <summary>
	/// Reset crop bottom
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnResetCropBottom(object? sender, RoutedEventArgs e)
	{
		// Removing the bottom crop frees the full 270 for the top the next time NormalizeCrop
		// runs.
		CropBottomNumeric.Value = 0;
	}

	/// <summary>
	/// Reset the corner radius
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnResetCornerRadius(object? sender, RoutedEventArgs e)
	{
		// 8 is the same corner default OnReset applies.
		CornerRadiusNumeric.Value = 8;
	}

	/// <summary>
	/// Reset border width
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnResetBorderWidth(object? sender, RoutedEventArgs e)
	{
		// Border width has its own default of 5; OnReset and the undo snapshots do not touch this
		// input.
		BorderWidthNumeric.Value = 5;
	}

	/// <summary>
	/// Reset border hue
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnResetBorderHue(object? sender, RoutedEventArgs e)
	{
		// Hue, saturation and brightness reset separately; the preview only changes when
		// UpdateBorderPreview runs.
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

		// Shown as a modal dialog owned by this window; execution resumes here after it closes.
		var picker = new ColorPickerWindow(this);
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

	/// <summary>
	/// Handle the snapping button is checked event
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnSnappingIsCheckedChanged(object? sender, RoutedEventArgs e)
	{
		// The `!` assumes all four controls are registered in the name scope; a missing one throws
		// here.
		var snappingButton  = this.FindControl<ToggleButton>("BtnSnapping")!;
		var snapLineVertical = this.FindControl<Line>("SnapLineVertical")!;
		var snapLineHorizontal = this.FindControl<Line>("SnapLineHorizontal")!;
		var editorCanvas = this.FindControl<Canvas>("EditorCanvas")!;

		// The lines are added back only when absent, so repeated toggling never duplicates them.
		// The snapping branch of OnCanvasPointerMoved casts snapLineVertical.Parent to Canvas,
		// which holds only while the lines are children of the canvas, that is, while this toggle
		// is checked.
		if (snappingButton.IsChecked ?? false)
		{
			if (!editorCanvas.Children.Contains(snapLineVertical))
				editorCanvas.Children.Add(snapLineVertical);

			if (!editorCanvas.Children.Contains(snapLineHorizontal))
				editorCanvas.Children.Add(snapLineHorizontal);
		}
		else
		{
			// Removing the lines leaves their Parent null until snapping is switched on again.
			editorCanvas.Children.Remove(snapLineVertical);
			editorCanvas.Children.Remove(snapLineHorizontal);
		}
	}

	/// <summary>
	/// Handle the video rect pointer pressed event
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnVideoRectPointerPressed(object? sender, PointerPressedEventArgs e)
	{
		// A press does nothing, not even selecting, unless Verify.Authenticated() returns true.
		if (!Verify.Authenticated())
			return;

		var selectedControl = (Control)sender!;
		// The window number is parsed from the name suffix: "VideoRect3" gives "3" and so 3. Any
		// rectangle wired to this handler must follow that naming or int.Parse throws.
		selectedRectangleNumber = int.Parse(selectedControl.Name!["VideoRect".Length..]);
		// The start point is taken relative to the pressed rectangle itself.
		var position = e.GetPosition((Control)sender!);

		// The start position is stored in preset units: panel X 1.5 and Y 2 give (150, -200).
		dragMode = DragMode.Move;
		dragStartPoint = position;
		dragStartSourcePos = new Point((double)((PositionXNumeric.Value ?? 0m) * 100), - (double)((PositionYNumeric.Value ?? 0m) * 100));

		((Control)sender!).Cursor = new Cursor(StandardCursorType.Hand);
		
		// Only the overlay is refreshed here; handles move the next time UpdateRectangles runs.
		UpdateSelectionOverlay();
		
		// Capturing routes later move and release events to this rectangle even outside it, and
		// Handled stops the press from bubbling further.
		e.Pointer.Capture((Control)sender!);
		e.Handled = true;
	}

	/// <summary>
	/// Handle the resize handle pressed event
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnResizeHandlePressed(object? sender, PointerPressedEventArgs e)
	{
		if (!Verify.Authenticated())
			return;

		var position = e.GetPosition((Control)sender!);
		
		// The handle's Tag picks the mode: "TL" parses as DragMode.ResizeTL. A new handle needs a
		// matching enum member, or Enum.Parse throws.
		dragMode = Enum.Parse<DragMode>("Resize" + (string)((Control)sender!).Tag!);
		dragStartPoint = position;
		
		// Scale is stored as a fraction, so 75 becomes 0.75; an empty input throws at `!.Value`.
		dragStartSourceScale = (double)(ScaleNumeric.Value!.Value / 100m);
		// Crops are truncated to whole pixels as the drag's starting point.
		dragStartCropLeft = (int)CropLeftNumeric.Value!.Value;
		dragStartCropRight = (int)CropRightNumeric.Value!.Value;
		dragStartCropTop = (int)CropTopNumeric.Value!.Value;
		dragStartCropBottom = (int)CropBottomNumeric.Value!.Value;
		// Same preset-unit conversion as a move press, with Y negated.
		dragStartSourcePos = new Point((double)((PositionXNumeric.Value.Value * 100)), - (double)((PositionYNumeric.Value!.Value * 100)));

		e.Pointer.Capture((Control)sender!);
		e.Handled = true;
	}

	/// <summary>
	/// Handle the canvas pointer moved event
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnCanvasPointerMoved(object? sender, PointerEventArgs e)
    {
        // Moves outside a press-started drag are ignored.
        if (dragMode == DragMode.None)
			return;

		// Deltas are measured from dragStartPoint, which the snapping code resets per axis after a
		// snap.
		var currentPosition = e.GetPosition((Control)sender!);
		var dx = currentPosition.X - dragStartPoint.X;
		var dy = currentPosition.Y - dragStartPoint.Y;
        
        var snappingButton  = this.FindControl<ToggleButton>("BtnSnapping")!;
        var snapLineVertical = this.FindControl<Line>("SnapLineVertical")!;
        var snapLineHorizontal = this.FindControl<Line>("SnapLineHorizontal")!;

        // Move mode shifts position only; scale and crops are untouched.
        if (dragMode == DragMode.Move)
		{
			// Adds the canvas-pixel delta to the preset-unit start position, then divides by 100
			// for the panel: start X 150 plus dx 30 gives 180, or 1.80.
			var newSourceX = dragStartSourcePos.X + dx;
			var newSourceY = dragStartSourcePos.Y + dy;
			var newX = (decimal)((double)((newSourceX ) / 100));
			var newY = (decimal)((double)((-newSourceY ) / 100));
			
			// Clamps to each input's own Minimum and Maximum with Min/Max.
			PositionXNumeric.Value = Math.Max(PositionXNumeric.Minimum, Math.Min(PositionXNumeric.Maximum, newX));
			PositionYNumeric.Value = Math.Max(PositionYNumeric.Minimum, Math.Min(PositionYNumeric.Maximum, newY));
			
			
			// `!` on a nullable bool keeps null, so an unchecked or indeterminate toggle hides
			// both snap lines and skips snapping.
			if (!snappingButton.IsChecked ?? true)
            {
                snapLineVertical.IsVisible = false;
                snapLineHorizontal.IsVisible = false;
            }
            else
            {
                // Centre X of each other rectangle is X plus Length/2 with integer division: X 100
                // and Length 301 give 250. With no selection the lists are empty.
                var otherRectanglesRectCenterXes = selectedRectangleNumber is null ? [] : new int[] { 1, 2, 3, 4 }.Where(number => number != selectedRectangleNumber).Select(number => GetRectangle(number)).Select(sghVector => (double)(sghVector.Length / 2 + sghVector.X)).ToArray();
                var otherRectanglesRectCenterYes = selectedRectangleNumber is null ? [] : new int[] { 1, 2, 3, 4 }.Where(number => number != selectedRectangleNumber).Select(number => GetRectangle(number)).Select(sghVector => (double)(sghVector.Amplitude / 2 + sghVector.Y)).ToArray();
                var thisRectangle = GetRectangle(selectedRectangleNumber ?? 1);
                
                // Candidates are the other centres plus a fixed list; each is paired with its
                // distance from this rectangle's centre and ordered by it. First never throws
                // because the fixed values are always present.
                var distancesX1 = otherRectanglesRectCenterXes.Concat(new[] { -1280.0, 0.0, 1280.0 }).Select(rectCenterX => (Math.Abs((thisRectangle.X + thisRectangle.Length / 2) - rectCenterX), rectCenterX)).OrderBy(t => t.Item1);
                var smallestDistanceRectCenterXTuple = distancesX1.First();
                
                // A second candidate set with a different fixed list; the two sets compete in the
                // test below.
                var distancesX2 = otherRectanglesRectCenterXes.Concat(new[] { -740, -640, -540, -440, -340, -240, -140, -40, 60, 160, 260, 360, 460, 560, 660, 760, 860, 960, 1060, 1160, 1257.5, 1259.5, 1261.5}).Select(rectCenterX => (Math.Abs((thisRectangle.X + thisRectangle.Length / 2) - rectCenterX), rectCenterX)).OrderBy(t => t.Item1);
                var smallestDistanceRectCenterXTuple2 = distancesX2.First();
                
                // Same nearest-candidate search vertically, using Amplitude as the height.
                var distanceYes1 = otherRectanglesRectCenterYes.Concat(new[] { -720.0, 0.0, 720.0 }).Select(rectCenterY => (Math.Abs((thisRectangle.Y + thisRectangle.Amplitude / 2) - rectCenterY), rectCenterY)).OrderBy(t => t.Item1);
                var smallestDistanceRectCenterYTuple = distanceYes1.First();
                
                // Second vertical candidate set, mirroring the horizontal one.
                var distanceYes2 = otherRectanglesRectCenterYes.Concat(new[] { -450.0, -360, -270, -180, -90, 0, 90, 180, 270, 360, 449, 451, 453}).Select(rectCenterY => (Math.Abs((thisRectangle.Y + thisRectangle.Amplitude / 2) - rectCenterY), rectCenterY)).OrderBy(t => t.Item1);
                var smallestDistanceRectCenterYTuple2 = distanceYes2.First();
                
                // Canvas size is read from the snap line's parent, valid only while snapping keeps
                // the lines on the canvas.
                var canvasWidth = ((Canvas)snapLineVertical.Parent!).Width;
                var canvasHeight = ((Canvas)snapLineVertical.Parent!).Height;
                
                // The first set wins when its nearest candidate is within SNAP_THRESHOLD and its
                // value lies closer than the second set's to the pointer-derived value
                // currentPosition.X minus half the canvas width minus half the rectangle width;
                // otherwise the second set is tried.
                if (smallestDistanceRectCenterXTuple.Item1 <= SNAP_THRESHOLD && Math.Abs((double)(smallestDistanceRectCenterXTuple.rectCenterX - ((currentPosition.X - canvasWidth / 2 - thisRectangle.Length / 2)))) < Math.Abs((double)(smallestDistanceRectCenterXTuple2.rectCenterX - ((currentPosition.X - canvasWidth / 2 - thisRectangle.Length / 2)))))
                {
                    snapLineVertical.IsVisible = true;
                    // Writes the candidate value straight into the rectangle's left coordinate,
                    // keeping its size and Y.
                    SetRectangle(selectedRectangleNumber ?? 1, new AlgebraisedSghVector() { Amplitude = thisRectangle.Amplitude, Length = thisRectangle.Length, X = (int)smallestDistanceRectCenterXTuple.rectCenterX, Y = thisRectangle.Y });
                    
                    // The panel takes the candidate divided by 100, so a candidate of 160 shows as
                    // 1.60.
                    PositionXNumeric.Value = (decimal)((double)smallestDistanceRectCenterXTuple.rectCenterX / 100);
					// Resetting the X start point means the next dx is measured from the snapped
					// pointer position.
					dragStartPoint = new Point(currentPosition.X, dragStartPoint.Y);
                }
                else
                {
                    snapLineVertical.IsVisible = false;
                    // The fallback snap also requires the candidate to be within SNAP_THRESHOLD;
                    // otherwise X stays as computed from the drag.
                    if (smallestDistanceRectCenterXTuple2.Item1 <= SNAP_THRESHOLD )
                    {
                        snapLineVertical.IsVisible = true;
                        SetRectangle(selectedRectangleNumber ?? 1, new AlgebraisedSghVector() { Amplitude = thisRectangle.Amplitude, Length = thisRectangle.Length, X = (int)smallestDistanceRectCenterXTuple2.rectCenterX, Y = thisRectangle.Y });
                        
                        PositionXNumeric.Value = (decimal)((double)smallestDistanceRectCenterXTuple2.rectCenterX / 100);
						dragStartPoint = new Point(currentPosition.X, dragStartPoint.Y);
                    }
                    else
                    {
                        snapLineVertical.IsVisible = false;
                    }
                }

                // Vertical version of the same two-set test, using canvas height and Amplitude.
                if (smallestDistanceRectCenterYTuple.Item1 <= SNAP_THRESHOLD && Math.Abs((double)(smallestDistanceRectCenterYTuple.rectCenterY - ((currentPosition.Y - canvasHeight / 2 - thisRectangle.Amplitude / 2)))) < Math.Abs((double)(smallestDistanceRectCenterYTuple2.rectCenterY - ((currentPosition.Y - canvasHeight / 2 - thisRectangle.Amplitude / 2)))))
                {
                    snapLineHorizontal.IsVisible = true;
                    SetRectangle(selectedRectangleNumber ?? 1, new AlgebraisedSghVector() { Amplitude = thisRectangle.Amplitude, Length = thisRectangle.Length, X = thisRectangle.X, Y = (int)smallestDistanceRectCenterYTuple.rectCenterY });
                    
                    // Negated when written back, matching the sign flip between preset Y and panel
                    // Y.
                    PositionYNumeric.Value = - (decimal)((double)smallestDistanceRectCenterYTuple.rectCenterY / 100);
					dragStartPoint = new Point(dragStartPoint.X, currentPosition.Y);
                }
                else
                {
                    snapLineHorizontal.IsVisible = false;
                    if (smallestDistanceRectCenterYTuple2.Item1 <= SNAP_THRESHOLD )
                    {
                        snapLineHorizontal.IsVisible = true;
                        SetRectangle(selectedRectangleNumber ?? 1, new AlgebraisedSghVector() { Amplitude = thisRectangle.Amplitude, Length = thisRectangle.Length, X = thisRectangle.X, Y = (int)smallestDistanceRectCenterYTuple2.rectCenterY });
                        
                        PositionYNumeric.Value = - (decimal)((double)smallestDistanceRectCenterYTuple2.rectCenterY / 100);
						// Resetting only the Y start point keeps a horizontal snap made earlier in
						// this move intact.
						dragStartPoint = new Point(dragStartPoint.X, currentPosition.Y); 
                    }
                    else
                    {
                        snapLineHorizontal.IsVisible = false;
                    }
                }
                
                // The vertical line is always drawn through the canvas centre at half its width;
                // visibility alone shows that a snap happened.
                snapLineVertical.StartPoint = new Point((((Canvas)snapLineVertical.Parent!).Width ) / 2, ((Canvas)snapLineVertical.Parent!).Height);
                snapLineVertical.EndPoint = new Point((((Canvas)snapLineVertical.Parent!).Width ) / 2, 0);
                
                // The horizontal line likewise always runs across at half the canvas height.
                snapLineHorizontal.StartPoint = new Point(((Canvas)snapLineHorizontal.Parent!).Width, (((Canvas)snapLineHorizontal.Parent!).Height ) / 2);
                snapLineHorizontal.EndPoint = new Point(0, (((Canvas)snapLineHorizontal.Parent!).Height ) / 2);
            }
		}
		else if (dragMode == DragMode.ResizeR)
		{
			// A zero start scale means no handle press recorded the drag start, so the current
			// panel values become the start state.
			if (dragStartSourceScale == 0)
			{
				dragStartSourceScale = (double)(ScaleNumeric.Value ?? 0m) / 100;
				dragStartCropLeft = (int)(CropLeftNumeric.Value ?? 0m);
				dragStartCropRight = (int)(CropRightNumeric.Value ?? 0m);
				dragStartCropTop = (int)(CropTopNumeric.Value ?? 0m);
				dragStartCropBottom = (int)(CropBottomNumeric.Value ?? 0m);
			}

			// Canvas pixels become source pixels by dividing by the scale fraction: dx 30 at 0.75
			// gives 40.
			var deltaSourcePixels = dx / dragStartSourceScale;
			// Start right 100 plus 40 gives 140, clamped to 0 through 480 minus the start left
			// crop, so left 50 caps it at 430.
			var newCropRight = Math.Clamp((int)Math.Round(dragStartCropRight + deltaSourcePixels), 0, 480 - dragStartCropLeft);

			CropRightNumeric.Value = (decimal)newCropRight;
		}
		else if (dragMode == DragMode.ResizeT)
		{
			if (dragStartSourceScale == 0)
			{
				dragStartSourceScale = (double)(ScaleNumeric.Value ?? 0m) / 100;
				dragStartCropLeft = (int)(CropLeftNumeric.Value ?? 0m);
				dragStartCropRight = (int)(CropRightNumeric.Value ?? 0m);
				dragStartCropTop = (int)(CropTopNumeric.Value ?? 0m);
				dragStartCropBottom = (int)(CropBottomNumeric.Value ?? 0m);
			}

			// Dragging the top handle down (positive dy) increases the top crop: dy 20 at scale
			// 0.5 adds 40.
			var deltaSourcePixels = dy / dragStartSourceScale;
			// Capped so top and the starting bottom crop together stay within 270.
			var newCropTop = Math.Clamp((int)Math.Round(dragStartCropTop + deltaSourcePixels), 0, 270 - dragStartCropBottom);

			CropTopNumeric.Value = (decimal)newCropTop;
		}
		else if (dragMode == DragMode.ResizeL)
		{
			if (dragStartSourceScale == 0)
			{
				dragStartSourceScale = (double)(ScaleNumeric.Value ?? 0m) / 100;
				dragStartCropLeft = (int)(CropLeftNumeric.Value ?? 0m);
				dragStartCropRight = (int)(CropRightNumeric.Value ?? 0m);
				dragStartCropTop = (int)(CropTopNumeric.Value ?? 0m);
				dragStartCropBottom = (int)(CropBottomNumeric.Value ?? 0m);
			}

			// The negated delta is subtracted, so the net effect is start left plus dx/scale: dx
			// 30 at 0.5 adds 60 to the left crop.
			var deltaSourcePixels = -dx / dragStartSourceScale;
			var newCropLeft = Math.Clamp((int)Math.Round(dragStartCropLeft - deltaSourcePixels), 0, 480 - dragStartCropRight);

			CropLeftNumeric.Value = (decimal)newCropLeft;
		}
		
		else if (dragMode == DragMode.ResizeB)
		{
			if (dragStartSourceScale == 0)
			{
				dragStartSourceScale = (double)(ScaleNumeric.Value ?? 0m) / 100;
				dragStartCropLeft = (int)(CropLeftNumeric.Value ?? 0m);
				dragStartCropRight = (int)(CropRightNumeric.Value ?? 0m);
				dragStartCropTop = (int)(CropTopNumeric.Value ?? 0m);
				dragStartCropBottom = (int)(CropBottomNumeric.Value ?? 0m);
			}

			// Net effect is start bottom plus dy/scale, so dragging the bottom handle down
			// increases the bottom crop.
			var deltaSourcePixels = -dy / dragStartSourceScale;
			// Capped so bottom and the starting top crop together stay within 270.
			var newCropBottom = Math.Clamp((int)Math.Round(dragStartCropBottom - deltaSourcePixels), 0, 270 - dragStartCropTop);

			CropBottomNumeric.Value = (decimal)newCropBottom;
		}
		else if (dragMode == DragMode.ResizeBR || dragMode == DragMode.ResizeTR || dragMode == DragMode.ResizeBL || dragMode == DragMode.ResizeTL)
		{
			// A checkbox named "preserveAspectCheckBox" is looked up; when none is registered the
			// result counts as unchecked and the crop branch below runs.
			if (this.FindControl<CheckBox>("preserveAspectCheckBox")?.IsChecked ?? false)
            {
                // Shifts the start position by the start crops times the start scale and the
                // factors 240 and 135.
                var croppedDragStartSourceX = dragStartSourcePos.X - (dragStartCropLeft * dragStartSourceScale * 240) + (dragStartCropRight * dragStartSourceScale * 240);
                var croppedDragStartSourceY = dragStartSourcePos.Y + (dragStartCropTop * dragStartSourceScale * 135) - (dragStartCropBottom * dragStartSourceScale * 135);

                var v2 = new Avalonia.Vector(dragStartPoint.X - currentPosition.X, dragStartPoint.Y - currentPosition.Y);

                var vec2 = new Avalonia.Vector(croppedDragStartSourceX - dragStartSourcePos.X, croppedDragStartSourceY - dragStartSourcePos.Y);

                var vec = new Avalonia.Vector(croppedDragStartSourceX - (dragStartSourcePos.X + (currentPosition.X - dragStartPoint.X)), croppedDragStartSourceY - (dragStartSourcePos.Y + (currentPosition.Y - dragStartPoint.Y)));

                // Theta is the angle between vec and vec2 from their dot product divided by the
                // product of their lengths; Acos gives 0 to π. If either vector has zero length
                // the division gives NaN, and so does theta.
                var theta = Math.Acos((vec.X * vec2.X + vec.Y * vec2.Y) / (vec.Length * vec2.Length));

                var middleOf2Points = new Point(dragStartPoint.X - v2.X / 2, dragStartPoint.Y - v2.Y / 2);

                Avalonia.Vector rotatedV2Vector;
                // BR and TL rotate v2 by -theta, TR and BL by +theta, using the standard 2D
                // rotation matrix.
                if (dragMode == DragMode.ResizeBR)
                {
                    rotatedV2Vector = new Avalonia.Vector(Math.Cos(-theta) * v2.X - Math.Sin(-theta) * v2.Y, Math.Sin(-theta) * v2.X + Math.Cos(-theta) * v2.Y);
                }
                else if (dragMode == DragMode.ResizeTR)
                {
                    rotatedV2Vector = new Avalonia.Vector(Math.Cos(theta) * v2.X - Math.Sin(theta) * v2.Y, Math.Sin(theta) * v2.X + Math.Cos(theta) * v2.Y);
                }
                else if (dragMode == DragMode.ResizeBL)
                {
                    rotatedV2Vector = new Avalonia.Vector(Math.Cos(theta) * v2.X - Math.Sin(theta) * v2.Y, Math.Sin(theta) * v2.X + Math.Cos(theta) * v2.Y);
                }
                else
                {
                    rotatedV2Vector = new Avalonia.Vector(Math.Cos(-theta) * v2.X - Math.Sin(-theta) * v2.Y, Math.Sin(-theta) * v2.X + Math.Cos(-theta) * v2.Y);
                }

                // The new corner point is the midpoint plus half the rotated vector.
                var newP2 = new Point(middleOf2Points.X + rotatedV2Vector.X / 2, middleOf2Points.Y + rotatedV2Vector.Y / 2);

                var rotatedSX = (middleOf2Points.X - dragStartSourcePos.X) * Math.Cos(-theta) - (middleOf2Points.Y - dragStartSourcePos.Y) * Math.Sin(-theta) + dragStartSourcePos.X + (middleOf2Points.X - middleOf2Points.X);
                var rotatedSY = (middleOf2Points.X - dragStartSourcePos.X) * Math.Sin(-theta) - (middleOf2Points.Y - dragStartSourcePos.Y) * Math.Cos(-theta) + dragStartSourcePos.Y + (middleOf2Points.Y - middleOf2Points.Y);

                var deltaScreenPx = new Avalonia.Vector(newP2.X - dragStartPoint.X, - (newP2.Y - dragStartPoint.Y));
                var deltaOriginalCroppedSourcePx = new Avalonia.Vector(rotatedSX - croppedDragStartSourceX, (rotatedSY - croppedDragStartSourceY));

                // Scale changes by the ratio of the screen delta length to the source delta
                // length.
                var scaleThetaCorrection = deltaScreenPx.Length / deltaOriginalCroppedSourcePx.Length;

                // The start percent is multiplied by that ratio: start 0.5 and ratio 1.2 give 60.
                var newScaleT = (decimal)(dragStartSourceScale * 100) * (decimal)scaleThetaCorrection;

                ScaleNumeric.Value = newScaleT;

                var newCenter = new Point((newP2.X + newP2.X - (dragStartPoint.X - dragStartSourcePos.X)) / 2 + 0.5, 0.5 + (dragStartPoint.Y - dragStartSourcePos.Y + (newP2.Y - (dragStartPoint.Y + dragStartSourcePos.Y))) / 2);

                // Position is clamped to each input's range after dividing by 100.
                PositionXNumeric.Value = (decimal)Math.Clamp(newCenter.X / 100, (double)PositionXNumeric.Minimum, (double)PositionXNumeric.Maximum);
                PositionYNumeric.Value = (decimal)Math.Clamp(newCenter.Y / 100, (double)PositionYNumeric.Minimum, (double)PositionYNumeric.Maximum);
            }
            else if (dragStartSourceScale != 0)
            {
                // The Y expression simplifies to dragStartSourcePos.Y minus dragStartPoint.Y, so
                // the half heights cancel. The sender must be a Canvas, or the cast throws.
                var revisedDragStartPoint = new Point(dragStartPoint.X - dragStartSourcePos.X, ((Canvas)sender!).Height / 2 - (dragStartPoint.Y - dragStartSourcePos.Y + (((Canvas)sender!).Height / 2)));

                // Pointer distance from the revised start point, in source pixels; the vertical
                // delta is negated.
                var deltaSourcePixelsHBR = (currentPosition.X - revisedDragStartPoint.X) / dragStartSourceScale;
                var deltaSourcePixelsVBR = -(currentPosition.Y - revisedDragStartPoint.Y) / dragStartSourceScale;

                // Right and bottom crops are clamped against the starting opposite crops, as in
                // the edge modes.
                var newCropRightHBR = Math.Clamp((int)Math.Round(dragStartCropRight - deltaSourcePixelsHBR), 0, 480 - dragStartCropLeft);
                var newCropBottomVBR = Math.Clamp((int)Math.Round(dragStartCropBottom - deltaSourcePixelsVBR), 0, 270 - dragStartCropTop);

                if (dragMode == DragMode.ResizeBR)
                {
                    CropRightNumeric.Value = (decimal)newCropRightHBR;
                    CropBottomNumeric.Value = (decimal)newCropBottomVBR;
                }

                // Each corner block applies its crops only when that corner is dragged.
                var deltaSourcePixelsHBL = -deltaSourcePixelsHBR;

                var deltaSourcePixelsVBL = -deltaSourcePixelsVBR;

                var newCropLeftHBL = Math.Clamp((int)Math.Round(dragStartCropLeft - deltaSourcePixelsHBL), 0, 480 - dragStartCropRight);
                var newCropBottomVBL = Math.Clamp((int)Math.Round(dragStartCropBottom - deltaSourcePixelsVBL), 0, 270 - dragStartCropTop);

                if (dragMode == DragMode.ResizeBL)
                {
                    CropLeftNumeric.Value = (decimal)newCropLeftHBL;
                    CropBottomNumeric.Value = (decimal)newCropBottomVBL;
                }

                var deltaSourcePixelsHTR = deltaSourcePixelsHBR;

                var deltaSourcePixelsVTR = -deltaSourcePixelsVBR;

                var newCropRightHTR = Math.Clamp((int)Math.Round(dragStartCropRight - deltaSourcePixelsHTR), 0, 480 - dragStartCropLeft);
                var newCropTopVTR = Math.Clamp((int)Math.Round(dragStartCropTop - deltaSourcePixelsVTR), 0, 270 - dragStartCropBottom);

                if (dragMode == DragMode.ResizeTR)
                {
                    CropRightNumeric.Value = (decimal)newCropRightHTR;
                    CropTopNumeric.Value = (decimal)newCropTopVTR;
                }

                var deltaSourcePixelsHTL = -deltaSourcePixelsHBR;

                var deltaSourcePixelsVTL = deltaSourcePixelsVBR;

                var newCropLeftHTL = Math.Clamp((int)Math.Round(dragStartCropLeft - deltaSourcePixelsHTL), 0, 480 - dragStartCropRight);
                var newCropTopVTL = Math.Clamp((int)Math.Round(dragStartCropTop - deltaSourcePixelsVTL), 0, 270 - dragStartCropBottom);

                // Top-left corner crops.
                if (dragMode == DragMode.ResizeTL)
                {
                    CropLeftNumeric.Value = (decimal)newCropLeftHTL;
                    CropTopNumeric.Value = (decimal)newCropTopVTL;
                }
            }
		}
	}

	/// <summary>
	/// Handle the canvas pointer released event
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnCanvasPointerReleased(object? sender, PointerReleasedEventArgs e)
	{
		// Ends any drag, so later moves return at the first check in OnCanvasPointerMoved;
		// dragStartSourceScale keeps its last value.
		dragMode = DragMode.None;
		((Control)sender!).Cursor = new Cursor(StandardCursorType.Arrow);
		// Releases the capture taken on press, so events go back to normal hit-testing.
		e.Pointer.Capture(null);
		
		var snapLineHorizontal = this.FindControl<Line>("SnapLineHorizontal")!;
		var snapLineVertical = this.FindControl<Line>("SnapLineVertical")!;
		
		// Both snap lines are hidden whether or not snapping is on.
		snapLineHorizontal.IsVisible = false;
		snapLineVertical.IsVisible = false;
	}

	/// <summary>
	/// Update the selection square
	/// </summary>
	private void UpdateSelectionOverlay()
	{
		// Half-alpha fills, one per window, indexed by window number minus 1.
		var backgroundColours = new IBrush[]
		{
			new SolidColorBrush(Color.FromArgb(Convert.ToByte(128), 0xC8, 0x27, 0x00)),
			new SolidColorBrush(Color.FromArgb(Convert.ToByte(128), 0x00, 0xC8, 0x00)),
			new SolidColorBrush(Color.FromArgb(Convert.ToByte(128), 0x00, 0x00, 0xC8)),
			new SolidColorBrush(Color.FromArgb(Convert.ToByte(128), 0xC8, 0xC8, 0x00)),
		};
		
		// Half-alpha strokes, in the same order as the fills.
		var borderColours = new IBrush[]
		{
			new SolidColorBrush(Color.FromArgb(Convert.ToByte(128), 0xFF, 0x00, 0x00)),
			new SolidColorBrush(Color.FromArgb(Convert.ToByte(128), 0x00, 0xFF, 0x00)),
			new SolidColorBrush(Color.FromArgb(Convert.ToByte(128), 0x00, 0x00, 0xFF)),
			new SolidColorBrush(Color.FromArgb(Convert.ToByte(128), 0xFF, 0xFF, 0x00)),
		};
		
		for (var i = 1; i <= 4; ++i)
		{
			// Window 1's overlay has no suffix, the others use "SelectionOverlay2" to
			// "SelectionOverlay4"; a missing one throws.
			var rectangle = this.FindControl<Rectangle>("SelectionOverlay" + (i > 1 ? i.ToString() : "")) ?? throw new Exception("Could not find my Image 2");

			// Only the selected window's overlay is shown; with no selection all four are hidden.
			if (selectedRectangleNumber != null && i == selectedRectangleNumber)
			{
				rectangle.IsVisible = true;
				rectangle.Fill = backgroundColours[i - 1];
				rectangle.Stroke = borderColours[i - 1];
			}
			else
				rectangle.IsVisible = false;
		}
	}

	/// <summary>
	/// Update the rectangles
	/// </summary>
	private void UpdateRectangles()
	{
		// Returns early when either canvas dimension is negative.
		if (CanvasWidth < 0 || CanvasHeight < 0)
			return;

		for (var i = 1; i <= 4; ++i)
		{
			// Both branches produce "VideoRect" followed by the number.
			var rect = this.FindControl<Rectangle>((i == 1) ? "VideoRect1" : "VideoRect" + i) ?? throw new Exception("Could not find my Image 2");

			// Get vector
			var sghVector = GetRectangle(i);
			
			// Set it
			rect.Width = sghVector.Length;
			// Geometry comes from GetRectangle, that is the control's own Left, Top, Width and
			// Height truncated to int. With no selection every number maps to 1, so all four
			// rectangles and labels take rectangle 1's geometry.
			rect.Height = sghVector.Amplitude;
			
			// Set the Canvas.Left and Canvas.Top
			Canvas.SetLeft(rect, sghVector.X);
			Canvas.SetTop(rect, sghVector.Y);

			// Also update the number next to the rectangle (visible only in multiple)
			var referencedTextBlock = this.FindControl<TextBlock>("VideoRectNumber" + i) ?? throw new Exception("Could not find my Image 2");
			
			// Set it
			referencedTextBlock.Width = sghVector.Length;
			// The number label covers the same area as its rectangle.
			referencedTextBlock.Height = sghVector.Amplitude;
			
			// Set the Canvas.Left and Canvas.Top
			Canvas.SetLeft(referencedTextBlock, sghVector.X);
			Canvas.SetTop(referencedTextBlock, sghVector.Y);
			
			// Labels show for all windows when not compact and nothing is selected; otherwise only
			// the selected window's label shows.
			referencedTextBlock.IsVisible = (!IsCompact && selectedRectangleNumber is null) || selectedRectangleNumber == i;
		}

		// With no selection the method ends here and the handles keep their last position and
		// visibility.
		var selectedRect = selectedRectangleNumber is null ? null : this.FindControl<Rectangle>((selectedRectangleNumber == 1) ? "VideoRect1" : $"VideoRect{selectedRectangleNumber}");

		if (selectedRect is null)
			return;

		// Handles are 20 by 20, so subtracting 10 centres them on corners and edge midpoints: a
		// rectangle at (100, 50) with width 400 puts TR at (490, 40).
		SetHandlePosition("HandleTL", Canvas.GetLeft(selectedRect) - 10, Canvas.GetTop(selectedRect) - 10);
		SetHandlePosition("HandleTR", Canvas.GetLeft(selectedRect) + selectedRect.Width - 10, Canvas.GetTop(selectedRect) - 10);
		SetHandlePosition("HandleBL", Canvas.GetLeft(selectedRect) - 10, Canvas.GetTop(selectedRect) + selectedRect.Height - 10);
		SetHandlePosition("HandleBR", Canvas.GetLeft(selectedRect) + selectedRect.Width - 10, Canvas.GetTop(selectedRect) + selectedRect.Height - 10);
		SetHandlePosition("HandleT", Canvas.GetLeft(selectedRect) + selectedRect.Width / 2 - 10, Canvas.GetTop(selectedRect) - 10);
		SetHandlePosition("HandleB", Canvas.GetLeft(selectedRect) + selectedRect.Width / 2 - 10, Canvas.GetTop(selectedRect) + selectedRect.Height - 10);
		SetHandlePosition("HandleL", Canvas.GetLeft(selectedRect) - 10, Canvas.GetTop(selectedRect) + selectedRect.Height / 2 - 10);
		SetHandlePosition("HandleR", Canvas.GetLeft(selectedRect) + selectedRect.Width - 10, Canvas.GetTop(selectedRect) + selectedRect.Height / 2 - 10);
	}

	/// <summary>
	/// Set the handle position
	/// </summary>
	/// <param name="handleName">The handle name</param>
	/// <param name="x">The x location</param>
	/// <param name="y">The y location</param>
	private void SetHandlePosition(string handleName, double x, double y)
	{
		// Throws when the handle name is not registered.
		var handle = this.FindControl<Rectangle>(handleName) ?? throw new Exception("Could not find my Image 2");
		
		Canvas.SetLeft(handle, x);
		Canvas.SetTop(handle, y);
		// Handles start hidden and first appear here, once a selection exists.
		handle.IsVisible = true;
	}

	/// <summary>
	/// Called on the position X value vhanged event
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private async void OnPositionXValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
	{
		// No clamping or redraw happens unless Verify.Authenticated() returns true.
		if (!Verify.Authenticated())
			return;

		// While updatingPanel is true, any UpdateFromRectangles call returns without adding a
		// snapshot.
		// UpdateFromRectangles returns a completed task, so the await continues synchronously and
		// the flag is reset before other UI events run.
		await UpdateFromRectangles();
		updatingPanel = true;
		// Clamps to the input's range; an empty input makes the cast of a null decimal throw.
		PositionXNumeric.Value = (decimal)Math.Clamp((double)PositionXNumeric.Value!, decimal.ToDouble(PositionXNumeric.Minimum), (double)PositionXNumeric.Maximum);
		UpdateRectangles();
		updatingPanel = false;
	}

	/// <summary>
	/// Called on the position Y value vhanged event
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private async void OnPositionYValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
	{
		if (!Verify.Authenticated())
			return;

		// Y is clamped both before and after the undo call.
		PositionYNumeric.Value = (decimal)Math.Clamp((double)PositionYNumeric.Value!, (double)PositionYNumeric.Minimum, (double)PositionYNumeric.Maximum);
		await UpdateFromRectangles();
		updatingPanel = true;
		PositionYNumeric.Value = (decimal)Math.Clamp((double)PositionYNumeric.Value!, (double)PositionYNumeric.Minimum, (double)PositionYNumeric.Maximum);
		UpdateRectangles();
		updatingPanel = false;
	}

	/// <summary>
	/// Called on the scale value vhanged event
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private async void OnScaleValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
	{
		if (!Verify.Authenticated())
			return;

		await UpdateFromRectangles();
		updatingPanel = true;
		// Clamped to 15 to 100 before the rectangles are redrawn.
		ScaleNumeric.Value = (decimal)Math.Clamp((double)ScaleNumeric.Value!, (double)ScaleNumeric.Minimum, (double)ScaleNumeric.Maximum);
		UpdateRectangles();
		updatingPanel = false;
	}

	/// <summary>
	/// Called on the corner radius value vhanged event
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private async void OnCornerRadiusValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
	{
		if (!Verify.Authenticated())
			return;

		await UpdateFromRectangles();
		updatingPanel = true;
		// Clamped to 0 to 480.
		CornerRadiusNumeric.Value = (decimal)Math.Clamp((double)CornerRadiusNumeric.Value!, (double)CornerRadiusNumeric.Minimum, (double)CornerRadiusNumeric.Maximum);
		UpdateRectangles();
		updatingPanel = false;
	}

	/// <summary>
	/// Called on the border color value vhanged event
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnBorderColorValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
	{
		// Not async and takes no undo snapshot; it only clamps the three colour inputs and
		// refreshes the swatch.
		if (!Verify.Authenticated())
			return;

		updatingPanel = true;
		// Hue 0 to 359, saturation and brightness 0 to 100, from the inputs' own limits.
		BorderHueNumeric.Value = (decimal)Math.Clamp((double)BorderHueNumeric.Value!, (double)BorderHueNumeric.Minimum, (double)BorderHueNumeric.Maximum);
		BorderSaturationNumeric.Value = (decimal)Math.Clamp((double)BorderSaturationNumeric.Value!, (double)BorderSaturationNumeric.Minimum, (double)BorderSaturationNumeric.Maximum);
		BorderBrightnessNumeric.Value = (decimal)Math.Clamp((double)BorderBrightnessNumeric.Value!, (double)BorderBrightnessNumeric.Minimum, (double)BorderBrightnessNumeric.Maximum);
		UpdateBorderPreview();
		updatingPanel = false;
	}

	/// <summary>
	/// Called on the crop left value vhanged event
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private async void OnCropLeftValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
	{
		if (!Verify.Authenticated())
			return;

		// The same flag bracket as the other value handlers applies.
		await UpdateFromRectangles();
		updatingPanel = true;
		// The clamp uses the current maximum before NormalizeCrop recomputes it; for example, left
		// 300 then gives right a maximum of 180.
		CropLeftNumeric.Value = (decimal)Math.Clamp((double)CropLeftNumeric.Value!, (double)CropLeftNumeric.Minimum, (double)CropLeftNumeric.Maximum);
		NormalizeCrop();
		UpdateRectangles();
		updatingPanel = false;
	}

	/// <summary>
	/// Called on the crop right value vhanged event
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private async void OnCropRightValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
	{
		if (!Verify.Authenticated())
			return;

		await UpdateFromRectangles();
		updatingPanel = true;
		CropRightNumeric.Value = (decimal)Math.Clamp((double)CropRightNumeric.Value!, (double)CropRightNumeric.Minimum, (double)CropRightNumeric.Maximum);
		NormalizeCrop();
		UpdateRectangles();
		updatingPanel = false;
	}

	/// <summary>
	/// Called on the crop top value vhanged event
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private async void OnCropTopValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
	{
		if (!Verify.Authenticated())
			return;

		await UpdateFromRectangles();
		updatingPanel = true;
		// NormalizeCrop recomputes bottom's maximum from the new top value.
		NormalizeCrop();
		UpdateRectangles();
		updatingPanel = false;
	}

	/// <summary>
	/// Called on the crop bottom value vhanged event
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private async void OnCropBottomValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
	{
		if (!Verify.Authenticated())
			return;

		await UpdateFromRectangles();
		updatingPanel = true;
		// Clamped, then the top maximum becomes 270 minus this value.
		CropBottomNumeric.Value = (decimal)Math.Clamp((double)CropBottomNumeric.Value!, (double)CropBottomNumeric.Minimum, (double)CropBottomNumeric.Maximum);
		NormalizeCrop();
		UpdateRectangles();
		updatingPanel = false;
	}

	/// <summary>
	/// Called on the border width value vhanged event
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private async void OnBorderWidthValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
	{
		if (!Verify.Authenticated())
			return;

		await UpdateFromRectangles();
		updatingPanel = true;
		// Clamped to 0 to 10.
		BorderWidthNumeric.Value = (decimal)Math.Clamp((double)BorderWidthNumeric.Value!, (double)BorderWidthNumeric.Minimum, (double)BorderWidthNumeric.Maximum);
		UpdateRectangles();
		updatingPanel = false;
	}

	/// <summary>
	/// Called when the hue slider value changed
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private async void OnHueValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
	{
		if (!Verify.Authenticated())
			return;

		await UpdateFromRectangles();
		updatingPanel = true;
		// Clamped to 0 to 359; the swatch is refreshed only by UpdateBorderPreview.
		BorderHueNumeric.Value = (decimal)Math.Clamp((double)BorderHueNumeric.Value!, (double)BorderHueNumeric.Minimum, (double)BorderHueNumeric.Maximum);
		UpdateRectangles();
		updatingPanel = false;
	}

	/// <summary>
	/// Called when the saturation slider value changed
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private async void OnSaturationValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
	{
		if (!Verify.Authenticated())
			return;

		await UpdateFromRectangles();
		updatingPanel = true;
		// Clamped to 0 to 100.
		BorderSaturationNumeric.Value = (decimal)Math.Clamp((double)BorderSaturationNumeric.Value!, (double)BorderSaturationNumeric.Minimum, (double)BorderSaturationNumeric.Maximum);
		UpdateRectangles();
		updatingPanel = false;
	}

	/// <summary>
	/// Called when the brightness slider value changed
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private async void OnBrightnessValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
	{
		if (!Verify.Authenticated())
			return;

		await UpdateFromRectangles();
		updatingPanel = true;
		// Clamped to 0 to 100.
		BorderBrightnessNumeric.Value = (decimal)Math.Clamp((double)BorderBrightnessNumeric.Value!, (double)BorderBrightnessNumeric.Minimum, (double)BorderBrightnessNumeric.Maximum);
		UpdateRectangles();
		updatingPanel = false;
	}

    /// <summary>
	/// Undo action
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnUndo(object? sender, RoutedEventArgs e)
	{
		// An empty undo list leaves everything unchanged.
		if (undoEntries.Count == 0)
			return;

		// The current state is captured in preset units and pushed to redo before restoring, so a
		// redo returns here.
		var snapshot = new MultiPresetEditorSnapshot
		{
			X = (int)Math.Round((double)((PositionXNumeric.Value ?? 0m) * 100)),
			Y = -(int)Math.Round((double)((PositionYNumeric.Value ?? 0m) * 100)),
			Scale = (int) Math.Round((double)((ScaleNumeric.Value ?? 0m))),
			CropLeft = (int) Math.Round((double)((CropLeftNumeric.Value ?? 0m))),
			CropRight = (int) Math.Round((double)((CropRightNumeric.Value ?? 0m))),
			CropTop = (int) Math.Round((double)((CropTopNumeric.Value ?? 0m))),
			CropBottom = (int) Math.Round((double)((CropBottomNumeric.Value ?? 0m))),
			
			CornerRadius = (int) Math.Round((double)((CornerRadiusNumeric.Value ?? 0m))),
			BorderHue = (int) Math.Round((double)((BorderHueNumeric.Value ?? 0m))), // 0-359
			BorderSaturation = (int) Math.Round((double)((BorderSaturationNumeric.Value ?? 0m))),
			BorderBrightness = (int) Math.Round((double)((BorderBrightnessNumeric.Value ?? 0m)))
		};

		redoEntries.Add(snapshot);
		
		// The list works as a stack: the newest entry is restored and removed.
		var lastEntry = undoEntries.Last();

		undoEntries.RemoveAt(undoEntries.Count - 1);
		
		// Inverse conversions: X 1250 becomes 12.50, Y 300 becomes -3.00. Border width is not part
		// of a snapshot, so undo leaves it as it is.
		PositionXNumeric.Value = (decimal) (double)((lastEntry.X) / 100.0);
		PositionYNumeric.Value = - (decimal) (double)((lastEntry.Y) / 100.0);
		ScaleNumeric.Value = (decimal) lastEntry.Scale;
		CropLeftNumeric.Value = (decimal) lastEntry.CropLeft;
		CropRightNumeric.Value = (decimal) lastEntry.CropRight;
		CropTopNumeric.Value = (decimal) lastEntry.CropTop;
		CropBottomNumeric.Value = (decimal) lastEntry.CropBottom;
		CornerRadiusNumeric.Value = (decimal) lastEntry.CornerRadius;
		BorderHueNumeric.Value = (decimal) lastEntry.BorderHue;
		BorderSaturationNumeric.Value = (decimal) lastEntry.BorderSaturation;
		BorderBrightnessNumeric.Value = (decimal) lastEntry.BorderBrightness;
	}

	/// <summary>
	/// Redo action
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnRedo(object? sender, RoutedEventArgs e)
	{
		// An empty redo list leaves everything unchanged.
		if (redoEntries.Count == 0)
			return;

		// The current state is captured to undo, mirroring OnUndo.
		var snapshot = new MultiPresetEditorSnapshot
		{
			X = (int)Math.Round((double)((PositionXNumeric.Value ?? 0m) * 100)),
			Y = -(int)Math.Round((double)((PositionYNumeric.Value ?? 0m) * 100)),
			Scale = (int) Math.Round((double)((ScaleNumeric.Value ?? 0m))),
			CropLeft = (int) Math.Round((double)((CropLeftNumeric.Value ?? 0m))),
			CropRight = (int) Math.Round((double)((CropRightNumeric.Value ?? 0m))),
			CropTop = (int) Math.Round((double)((CropTopNumeric.Value ?? 0m))),
			CropBottom = (int) Math.Round((double)((CropBottomNumeric.Value ?? 0m))),
			
			CornerRadius = (int) Math.Round((double)((CornerRadiusNumeric.Value ?? 0m))),
			BorderHue = (int) Math.Round((double)((BorderHueNumeric.Value ?? 0m))), // 0-359
			BorderSaturation = (int) Math.Round((double)((BorderSaturationNumeric.Value ?? 0m))),
			BorderBrightness = (int) Math.Round((double)((BorderBrightnessNumeric.Value ?? 0m)))
		};

		// The MAX_UNDO_STEPS trim is applied only in UpdateFromRectangles, not to this push.
		undoEntries.Add(snapshot);
		
		var lastEntry = redoEntries.Last();

		redoEntries.RemoveAt(redoEntries.Count - 1);
		
		// Same conversions as OnUndo, restoring the newest redo entry.
		PositionXNumeric.Value = (decimal) (double)((lastEntry.X) / 100.0);
	    PositionYNumeric.Value = - (decimal) (double)((lastEntry.Y) / 100.0);
	    ScaleNumeric.Value = (decimal) lastEntry.Scale;
	    CropLeftNumeric.Value = (decimal) lastEntry.CropLeft;
	    CropRightNumeric.Value = (decimal) lastEntry.CropRight;
	    CropTopNumeric.Value = (decimal) lastEntry.CropTop;
	    CropBottomNumeric.Value = (decimal) lastEntry.CropBottom;
	    CornerRadiusNumeric.Value = (decimal) lastEntry.CornerRadius;
	    BorderHueNumeric.Value = (decimal) lastEntry.BorderHue;
	    BorderSaturationNumeric.Value = (decimal) lastEntry.BorderSaturation;
	    BorderBrightnessNumeric.Value = (decimal) lastEntry.BorderBrightness;
	}

	/// <summary>
	/// Copy the data
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private void OnCopy(object? sender, RoutedEventArgs e)
    {
        // Eleven colon-separated fields in this order: crop left, right, top, bottom, position X,
        // Y, scale, corner radius, hue, saturation, brightness, e.g.
        // "10:20:0:0:1.5:-2:75:8:120:50:60". An empty input gives an empty field.
        var copiedData = $"{CropLeftNumeric.Value}:{CropRightNumeric.Value}:{CropTopNumeric.Value}:{CropBottomNumeric.Value}:{PositionXNumeric.Value}:{PositionYNumeric.Value}:{ScaleNumeric.Value}:{CornerRadiusNumeric.Value}:{BorderHueNumeric.Value}:{BorderSaturationNumeric.Value}:{BorderBrightnessNumeric.Value}";

        // The clipboard write is started but not awaited.
        TopLevel.GetTopLevel(this)!.Clipboard!.SetTextAsync(copiedData);
    }

	/// <summary>
	/// Paste the data
	/// </summary>
	/// <param name="sender">The sender</param>
	/// <param name="e">The event args</param>
	private async void OnPaste(object? sender, RoutedEventArgs e)
    {
        // A clipboard without text ends the paste.
        var copiedData = await TopLevel.GetTopLevel(this)!.Clipboard!.TryGetTextAsync();

        if (copiedData == null)
        {
            return;
        }
        
        var separatedCopiedData = copiedData.Split(':');

        // Anything other than exactly eleven fields is ignored without changing anything.
        if (separatedCopiedData.Length != 11)
        {
            return;
        }
        
        // This snapshot truncates instead of rounding: panel X 12.349 becomes 1234.
        var snapshot = new MultiPresetEditorSnapshot
		{
			X = (int) (double)((PositionXNumeric.Value ?? 0m) * 100),
			Y = -(int) (double)((PositionYNumeric.Value ?? 0m) * 100),
			Scale = (int)(decimal)((ScaleNumeric.Value ?? 0m)),
			CropLeft = (int)(decimal)((CropLeftNumeric.Value ?? 0m)),
			CropRight = (int)(decimal)((CropRightNumeric.Value ?? 0m)),
			CropTop = (int)(decimal)((CropTopNumeric.Value ?? 0m)),
			CropBottom = (int)(decimal)((CropBottomNumeric.Value ?? 0m)),
			
			CornerRadius = (int)(decimal)((CornerRadiusNumeric.Value ?? 0m)),
			BorderHue = (int)(decimal)((BorderHueNumeric.Value ?? 0m)), // 0-359
			BorderSaturation = (int)(decimal)((BorderSaturationNumeric.Value ?? 0m)),
			BorderBrightness = (int) (decimal)((BorderBrightnessNumeric.Value ?? 0m))
		};

		// Paste pushes an undo entry but leaves the redo list as it is.
		undoEntries.Add(snapshot);
        
        // Field indices follow OnCopy's order; positions and scale use decimal.Parse and the rest
        // int.Parse, so a fractional or empty field there throws FormatException.
        PositionXNumeric.Value = decimal.Parse(separatedCopiedData[4]);
	    PositionYNumeric.Value = decimal.Parse(separatedCopiedData[5]);
	    ScaleNumeric.Value = decimal.Parse(separatedCopiedData[6]);
	    CropLeftNumeric.Value = (decimal) int.Parse(separatedCopiedData[0]);
	    CropRightNumeric.Value = (decimal) int.Parse(separatedCopiedData[1]);
	    CropTopNumeric.Value = (decimal) int.Parse(separatedCopiedData[2]);
	    CropBottomNumeric.Value = (decimal) int.Parse(separatedCopiedData[3]);
	    
	    
	    CornerRadiusNumeric.Value = (decimal) int.Parse(separatedCopiedData[7]);
	    BorderHueNumeric.Value = (decimal) int.Parse(separatedCopiedData[8]);
	    BorderSaturationNumeric.Value = (decimal) int.Parse(separatedCopiedData[9]);
	    BorderBrightnessNumeric.Value = (decimal) int.Parse(separatedCopiedData[10]);
    }

    /// <summary>
    /// Reset the data
    /// </summary>
    /// <param name="sender">The sender</param>
    /// <param name="e">The event args</param>
    private void OnReset(object? sender, RoutedEventArgs e)
    {
	    
        // Same defaults as the individual reset buttons; no undo entry is recorded and border
        // width is not touched.
        PositionXNumeric.Value = 0;
	    PositionYNumeric.Value = 0;
	    ScaleNumeric.Value = 100;
	    CropLeftNumeric.Value = 0;
	    CropRightNumeric.Value = 0;
	    CropTopNumeric.Value = 0;
	    CropBottomNumeric.Value = 0;
	    CornerRadiusNumeric.Value = 8;
	    BorderHueNumeric.Value = 0;
	    BorderSaturationNumeric.Value = 0;
	    BorderBrightnessNumeric.Value = 0;
    }

	/// <summary>
	/// Update the data from the rectangles
	/// </summary>
	/// <returns>A task</returns>
	private Task UpdateFromRectangles()
	{
		// Nothing is recorded while a value handler holds the flag.
		if (updatingPanel)
			return Task.CompletedTask;

		// Captures the panel in preset units, rounding: X 1.234 becomes 123.
		var snapshot = new MultiPresetEditorSnapshot
		{
			X = (int)Math.Round((double)((PositionXNumeric.Value ?? 0m) * 100)),
			Y = -(int)Math.Round((double)((PositionYNumeric.Value ?? 0m) * 100)),
			Scale = (int) Math.Round((double)((ScaleNumeric.Value ?? 0m))),
			CropLeft = (int) Math.Round((double)((CropLeftNumeric.Value ?? 0m))),
			CropRight = (int) Math.Round((double)((CropRightNumeric.Value ?? 0m))),
			CropTop = (int) Math.Round((double)((CropTopNumeric.Value ?? 0m))),
			CropBottom = (int) Math.Round((double)((CropBottomNumeric.Value ?? 0m))),
			
			CornerRadius = (int) Math.Round((double)((CornerRadiusNumeric.Value ?? 0m))),
			BorderHue = (int) Math.Round((double)((BorderHueNumeric.Value ?? 0m))), // 0-359
			BorderSaturation = (int) Math.Round((double)((BorderSaturationNumeric.Value ?? 0m))),
			BorderBrightness = (int) Math.Round((double)((BorderBrightnessNumeric.Value ?? 0m)))
		};

		// A new entry invalidates redo history, so the redo list is cleared.
		undoEntries.Add(snapshot);
		redoEntries.Clear();
		
		// Oldest entries are dropped from the front until at most MAX_UNDO_STEPS remain.
		while (undoEntries.Count > MAX_UNDO_STEPS)
			undoEntries.RemoveAt(0);

		return Task.CompletedTask;
	}
	
	/// <summary>
	/// Gets the editor canvas width
	/// </summary>
	private double CanvasWidth => this.FindControl<Canvas>("EditorCanvas")!.Width;

	/// <summary>
	/// Gets the editor canvas height
	/// </summary>
	private double CanvasHeight => this.FindControl<Canvas>("EditorCanvas")!.Height;

	/// <summary>
	/// The minimum width 
	/// </summary>
	private int GetCurrentMinimumWidth()
	{
		// Any selection gives a fixed minimum of 50.
		if (this.selectedRectangleNumber is not null)
			return 50;

		// With no selection the minimum is the smaller side of rectangle 1: 400 by 225 gives 225.
		var annotatedSghVector = GetRectangle(1);

		return Math.Min(annotatedSghVector.Length, annotatedSghVector.Amplitude);
	}

	/// <summary>
	/// The minimum height 
	/// </summary>
	private int GetCurrentMinimumHeight()
	{
		// Same rule as the minimum width, including the fixed 50 when a window is selected.
		if (this.selectedRectangleNumber is not null)
			return 50;

		var annotatedSghVector = GetRectangle(1);

		return Math.Min(annotatedSghVector.Length, annotatedSghVector.Amplitude);
	}
	
	/// <summary>
	/// Obtain the rectangle based on its number (index)
	/// </summary>
	/// <param name="number">BasedOn 1. the number of the rectangle. (By default, represented as number 1 (or an invalid number specified))</param>
	private AlgebraisedSghVector GetRectangle(int number)
	{
	    // With no selection every request is mapped to rectangle 1.
	    if (selectedRectangleNumber is null)
	        number = 1;
	    
		int rectangleX;
		int rectangleY;
		int rectangleWidth;
		int rectangleHeight;
		
		// Get it
		if (number == 1 || selectedRectangleNumber is null)
		{
			// Canvas coordinates and sizes are truncated to int.
			rectangleX = (int)Canvas.GetLeft(this.FindControl<Rectangle>("VideoRect1")!);
			rectangleY = (int)Canvas.GetTop(this.FindControl<Rectangle>("VideoRect1")!);
			rectangleWidth = (int)this.FindControl<Rectangle>("VideoRect1")!.Width;
			rectangleHeight = (int)this.FindControl<Rectangle>("VideoRect1")!.Height;
		}
		else
		{
			// A number outside 1 to 4 finds no control, so the lookup returns null.
			rectangleX = (int)Canvas.GetLeft(this.FindControl<Rectangle>($"VideoRect{number}")!);
			rectangleY = (int)Canvas.GetTop(this.FindControl<Rectangle>($"VideoRect{number}")!);
			rectangleWidth = (int)this.FindControl<Rectangle>($"VideoRect{number}")!.Width;
			rectangleHeight = (int)this.FindControl<Rectangle>($"VideoRect{number}")!.Height;
		}

		// Length holds the width and Amplitude the height.
		return new AlgebraisedSghVector() { X = rectangleX, Y = rectangleY, Length = rectangleWidth, Amplitude = rectangleHeight };
	}

	/// <summary>
	/// Set the rectangle based on its number (index)
	/// </summary>
	/// <param name="number">BasedOn 1. the number of the rectangle. (By default, represented as number 1 (or an invalid number specified))</param>
	/// <param name="algebraisedSghVector">The rectangle</param>
	private void SetRectangle(int number, AlgebraisedSghVector algebraisedSghVector)
	{
	    // Same mapping as GetRectangle: with no selection, rectangle 1 is written.
	    if (selectedRectangleNumber is null)
	        number = 1;

		// Get it
		if (number == 1 || selectedRectangleNumber is null)
		{
		    // Only Left and Top are applied; Length and Amplitude of the passed value are ignored.
		    Canvas.SetLeft(this.FindControl<Rectangle>("VideoRect1")!, algebraisedSghVector.X);
		    Canvas.SetTop(this.FindControl<Rectangle>("VideoRect1")!, algebraisedSghVector.Y);
		}
		else
		{
		    // Moves the numbered rectangle only; its label and the handles follow on the next
		    // UpdateRectangles.
		    Canvas.SetLeft(this.FindControl<Rectangle>($"VideoRect{number}")!, algebraisedSghVector.X);
		    Canvas.SetTop(this.FindControl<Rectangle>($"VideoRect{number}")!, algebraisedSghVector.Y);
		}
	}
}
