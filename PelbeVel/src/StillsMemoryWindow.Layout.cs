/*
 * Builds the stills-memory window in code, with no markup. InitializeComponent sets the window
 * size and adds the styles, then lays out a five-column grid above a status bar. The columns hold
 * the image browser, a splitter, the slot panel, a splitter and the media-player panel. Each Build
 * method creates one region, assigns the internal fields for the controls it makes, wires their
 * events to handlers of this partial class, and returns the root control to place. After every
 * builder has run, the fields are registered in a NameScope attached to the window, so the
 * controls can also be found by name. The four item lists take their item views from the tile
 * builders of StillsMemoryWindow.SlotView.cs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using PelbeVel.Controls;

namespace PelbeVel
{
    /// <summary>
    /// The window with the image browser, the GoStream's 32 stills slots and its media players.
    /// A double-clicked image is loaded into the slot set in the Slot field.
    /// </summary>
    public partial class StillsMemoryWindow : Window
    {
        /// <summary>
        /// Each field is assigned only while InitializeComponent runs, either there or in the
        /// builder that creates the control, so they are all null until it has been called.
        /// </summary>
        internal Grid ColumnsGrid;
        internal GridSplitter BrowserSplitter;
        internal Border BrowserCollapsedStrip;
        internal Grid BrowserPanel;
        internal Button AllStoragesButton;
        internal ItemsControl StorageButtons;
        internal Slider ThumbSizeSlider;
        internal Button CancelLoadButton;
        internal Button LoadAllButton;
        internal NumericUpDown SlotBox;
        internal TextBox SearchBox;
        internal ComboBox TypeFilterCombo;
        internal ItemsControl ImageList;
        internal TextBlock SlotImagesStatus;
        internal Slider SlotSizeSlider;
        internal ItemsControl SlotList;
        internal ScrollViewer PlayerScroll;
        internal ItemsControl PlayerList;
        internal TextBlock StatusText;
        internal CustomToggle DiagnosticToggle;
        internal ComboBox InFlightCombo;

        /// <summary>
        /// Immutable brushes shared by the browser, slot and player panels; one static instance can
        /// be used by many controls at once.
        /// </summary>
        static readonly IBrush PanelBackground = new ImmutableSolidColorBrush(0xFF151922);
        static readonly IBrush PanelBorder = new ImmutableSolidColorBrush(0xFF3F3F46);
        static readonly IBrush LabelForeground = new ImmutableSolidColorBrush(0xFF9AA4B8);

        /// <summary>
        /// The root grid's first row is star-sized, so the columns take all the height the status
        /// bar (Auto) leaves. Columns 0 and 2 share the remaining width by star and keep minimum
        /// widths of 370 and 200, column 4 starts at 260 px, and the 10 px columns hold the
        /// splitters. The collapsed strip and BrowserPanel both sit in column 0, so their
        /// visibility decides which one shows. Registration must follow the builders, because
        /// before they run the fields are null.
        /// </summary>
        void InitializeComponent()
        {
            Title = "Stills memory";
            Width = 1320;
            MinWidth = 790;
            Height = 500;
            MinHeight = 500;
            CanResize = true;
            Background = new ImmutableSolidColorBrush(0xFF0F131E);

            AddStyles();

            var root = new Grid
            {
                Margin = new Thickness(12),
                RowDefinitions = new RowDefinitions("*,Auto"),
                RowSpacing = 8
            };
            Content = root;

            ColumnsGrid = new Grid { Name = "ColumnsGrid", [Grid.RowProperty] = 0 };
            ColumnsGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)) { MinWidth = 370 });
            ColumnsGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(10, GridUnitType.Pixel)));
            ColumnsGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)) { MinWidth = 200 });
            ColumnsGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(10, GridUnitType.Pixel)));
            ColumnsGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(260, GridUnitType.Pixel)) { MinWidth = 180 });
            root.Children.Add(ColumnsGrid);

            BrowserSplitter = new GridSplitter
            {
                Name = "BrowserSplitter",
                [Grid.ColumnProperty] = 1,
                ResizeDirection = GridResizeDirection.Columns,
                Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                [ToolTip.TipProperty] = "Drag to resize the image browser and the slots"
            };
            ColumnsGrid.Children.Add(BrowserSplitter);

            ColumnsGrid.Children.Add(new GridSplitter
            {
                [Grid.ColumnProperty] = 3,
                ResizeDirection = GridResizeDirection.Columns,
                Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                [ToolTip.TipProperty] = "Drag to resize the slots and the media players"
            });

            // Strip shown while the image browser is collapsed
            var showBrowserButton = new Button
            {
                Content = "▶",
                Width = 28,
                Height = 28,
                Padding = new Thickness(0),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                [ToolTip.TipProperty] = "Show the image browser"
            };
            showBrowserButton.Click += OnToggleBrowserClick;
            BrowserCollapsedStrip = new Border
            {
                Name = "BrowserCollapsedStrip",
                [Grid.ColumnProperty] = 0,
                IsVisible = false,
                Width = 34,
                Background = PanelBackground,
                CornerRadius = new CornerRadius(4),
                BorderBrush = PanelBorder,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(2),
                Child = showBrowserButton
            };
            ColumnsGrid.Children.Add(BrowserCollapsedStrip);

            ColumnsGrid.Children.Add(BuildBrowserPanel());
            ColumnsGrid.Children.Add(BuildSlotPanel());
            ColumnsGrid.Children.Add(BuildPlayerPanel());

            root.Children.Add(BuildStatusBar());

            var nameScope = new NameScope();
            nameScope.Register("ColumnsGrid", ColumnsGrid);
            nameScope.Register("BrowserSplitter", BrowserSplitter);
            nameScope.Register("BrowserCollapsedStrip", BrowserCollapsedStrip);
            nameScope.Register("BrowserPanel", BrowserPanel);
            nameScope.Register("AllStoragesButton", AllStoragesButton);
            nameScope.Register("StorageButtons", StorageButtons);
            nameScope.Register("ThumbSizeSlider", ThumbSizeSlider);
            nameScope.Register("CancelLoadButton", CancelLoadButton);
            nameScope.Register("LoadAllButton", LoadAllButton);
            nameScope.Register("SlotBox", SlotBox);
            nameScope.Register("SearchBox", SearchBox);
            nameScope.Register("TypeFilterCombo", TypeFilterCombo);
            nameScope.Register("ImageList", ImageList);
            nameScope.Register("SlotImagesStatus", SlotImagesStatus);
            nameScope.Register("SlotSizeSlider", SlotSizeSlider);
            nameScope.Register("SlotList", SlotList);
            nameScope.Register("PlayerScroll", PlayerScroll);
            nameScope.Register("PlayerList", PlayerList);
            nameScope.Register("StatusText", StatusText);
            nameScope.Register("DiagnosticToggle", DiagnosticToggle);
            nameScope.Register("InFlightCombo", InFlightCombo);
            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Styles scoped to this window. The SlotBox rules walk into control templates with
        /// Template(), because the padding and minimum heights that stop a 26 px box from centring
        /// its text come from inner template parts, not from the NumericUpDown itself.
        /// </summary>
        void AddStyles()
        {
            // Clears the NumericUpDown's own minimum height and padding and centres its content,
            // so the explicit Height of 26 set in BuildBrowserPanel is what decides its size.
            Styles.Add(new Style(x => x.OfType<NumericUpDown>().Name("SlotBox"))
            {
                Setters =
                {
                    new Setter(Layoutable.MinHeightProperty, 0d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(NumericUpDown.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(NumericUpDown.HorizontalContentAlignmentProperty, HorizontalAlignment.Center)
                }
            });

            // Applies the same reset to the ButtonSpinner inside the SlotBox template, since it
            // wraps the text box and would otherwise add its own minimum height and padding.
            Styles.Add(new Style(x => x.OfType<NumericUpDown>().Name("SlotBox").Template().OfType<ButtonSpinner>())
            {
                Setters =
                {
                    new Setter(Layoutable.MinHeightProperty, 0d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center)
                }
            });

            // The text box in the template gets a fixed height of 26, matching the SlotBox height,
            // and centred text, so the slot number sits in the middle of the small field.
            Styles.Add(new Style(x => x.OfType<NumericUpDown>().Name("SlotBox").Template().OfType<TextBox>())
            {
                Setters =
                {
                    new Setter(Layoutable.MinHeightProperty, 0d),
                    new Setter(Layoutable.HeightProperty, 26d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TextBox.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(TextBox.TextAlignmentProperty, TextAlignment.Center)
                }
            });

            // Removes the margin of the DockPanel inside the text box's own template; this is a
            // second Template() step, reaching into a template nested inside another template.
            Styles.Add(new Style(x => x.OfType<NumericUpDown>().Name("SlotBox").Template().OfType<TextBox>().Template().OfType<DockPanel>())
            {
                Setters =
                {
                    new Setter(Layoutable.MarginProperty, new Thickness(0))
                }
            });

            // Compact 18×18 button look for any Button carrying the slotRemove class anywhere in
            // this window. It is aligned to the top-right corner of its container and shows a hand
            // cursor.
            Styles.Add(new Style(x => x.OfType<Button>().Class("slotRemove"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 18d),
                    new Setter(Layoutable.HeightProperty, 18d),
                    new Setter(Layoutable.MinWidthProperty, 0d),
                    new Setter(Layoutable.MinHeightProperty, 0d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(Layoutable.MarginProperty, new Thickness(2)),
                    new Setter(TemplatedControl.FontSizeProperty, 10d),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(2)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xB0101014)),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFC8CDD6)),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
                }
            });

            // The hover colours target the template's PART_ContentPresenter, because that is where
            // the button theme applies its pointer-over brushes; a setter on the Button itself
            // would be overridden while the pointer is over it.
            Styles.Add(new Style(x => x.OfType<Button>().Class("slotRemove").Class(":pointerover")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFF42272E)),
                    new Setter(ContentPresenter.ForegroundProperty, new ImmutableSolidColorBrush(0xFFD97777))
                }
            });

            // Colours for the pressed state, aimed at the same presenter for the same reason as
            // the hover rule.
            Styles.Add(new Style(x => x.OfType<Button>().Class("slotRemove").Class(":pressed")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFF5A2A33)),
                    new Setter(ContentPresenter.ForegroundProperty, new ImmutableSolidColorBrush(0xFFD97777))
                }
            });
        }

        /// <summary>
        /// Creates the browser column as four rows: storage selection, size and loading controls,
        /// search and type filter, and the star-sized image list that takes the rest of the height.
        /// Assigns BrowserPanel and the browser fields and returns BrowserPanel for column 0.
        /// </summary>
        Control BuildBrowserPanel()
        {
            BrowserPanel = new Grid
            {
                Name = "BrowserPanel",
                [Grid.ColumnProperty] = 0,
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"),
                RowSpacing = 8
            };

            // Row 0: hide button, storage buttons, rescan
            var storageRow = new Grid
            {
                [Grid.RowProperty] = 0,
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 6
            };
            BrowserPanel.Children.Add(storageRow);

            // Shares its click handler with the button inside the collapsed strip, so one handler
            // serves both the hide button and the show button.
            var hideBrowserButton = new Button
            {
                [Grid.ColumnProperty] = 0,
                Content = "◀",
                Width = 28,
                Height = 28,
                Padding = new Thickness(0),
                FontSize = 12,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                [ToolTip.TipProperty] = "Hide the image browser"
            };
            hideBrowserButton.Click += OnToggleBrowserClick;
            storageRow.Children.Add(hideBrowserButton);

            var storagePanel = new StackPanel
            {
                [Grid.ColumnProperty] = 1,
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                VerticalAlignment = VerticalAlignment.Center
            };
            storageRow.Children.Add(storagePanel);

            // Starts hidden; no line here makes it visible.
            AllStoragesButton = new Button
            {
                Name = "AllStoragesButton",
                Content = "All",
                Width = 50,
                Height = 28,
                IsVisible = false,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                [ToolTip.TipProperty] = "Show the images of every storage device"
            };
            AllStoragesButton.Click += OnAllStoragesClick;
            storagePanel.Children.Add(AllStoragesButton);

            // An ItemsControl with no items set here. It sits after the All button in the same
            // horizontal StackPanel, so anything it shows appears beside that button.
            StorageButtons = new ItemsControl
            {
                Name = "StorageButtons",
                ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 }),
                ItemTemplate = new FuncDataTemplate<StillsStorageItem>((_, _) => BuildStorageButton())
            };
            storagePanel.Children.Add(StorageButtons);

            // Placed in the Auto column 2 of the storage row, so the star column 1 with the
            // storage buttons takes the width between it and the hide button.
            var rescanButton = new Button
            {
                [Grid.ColumnProperty] = 2,
                Content = "Rescan",
                Width = 70,
                Height = 28,
                [ToolTip.TipProperty] = "Search the storage devices again"
            };
            rescanButton.Click += OnRescanClick;
            storageRow.Children.Add(rescanButton);

            // Row 1: thumbnail size, loading, slot
            var loadRow = new Grid
            {
                [Grid.RowProperty] = 1,
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"),
                ColumnSpacing = 6
            };
            BrowserPanel.Children.Add(loadRow);

            loadRow.Children.Add(new TextBlock
            {
                [Grid.ColumnProperty] = 0,
                Text = "Size:",
                Foreground = LabelForeground,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            });

            // Thumbnail size ranges from 90 to 280 and starts at 111; every change raises
            // OnThumbSizeChanged.
            ThumbSizeSlider = new Slider
            {
                Name = "ThumbSizeSlider",
                [Grid.ColumnProperty] = 1,
                Minimum = 90,
                Maximum = 280,
                Value = 111,
                Width = 130,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                [ToolTip.TipProperty] = "Thumbnail size"
            };
            ThumbSizeSlider.ValueChanged += OnThumbSizeChanged;
            loadRow.Children.Add(ThumbSizeSlider);

            var loadButtons = new StackPanel
            {
                [Grid.ColumnProperty] = 2,
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(0, 0, 14, 0)
            };
            loadRow.Children.Add(loadButtons);

            // Hidden at start, next to Load all inside the same StackPanel; the StackPanel's right
            // margin of 14 keeps both buttons apart from the Slot label.
            CancelLoadButton = new Button
            {
                Name = "CancelLoadButton",
                Content = "Cancel",
                Width = 70,
                Height = 28,
                IsVisible = false,
                [ToolTip.TipProperty] = "Stop loading: no more images are sent (the image sent last may still finish loading on the GoStream)"
            };
            CancelLoadButton.Click += OnCancelLoadClick;
            loadButtons.Children.Add(CancelLoadButton);

            // Per its tooltip, loading goes from the slot in SlotBox up to slot 32, which is the
            // Maximum set on SlotBox below.
            LoadAllButton = new Button
            {
                Name = "LoadAllButton",
                Content = "Load all",
                Width = 80,
                Height = 28,
                [ToolTip.TipProperty] = "Load the images of the list from the slot set in the Slot field up to slot 32 (starting with the selected image, if one is selected). The images are loaded one by one, each after the GoStream confirmed the previous one."
            };
            LoadAllButton.Click += OnLoadAllClick;
            loadButtons.Children.Add(LoadAllButton);

            loadRow.Children.Add(new TextBlock
            {
                [Grid.ColumnProperty] = 3,
                Text = "Slot:",
                Foreground = LabelForeground,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            });

            // Holds decimal values from 1 to 32 in steps of 1; FormatString "0" shows them as
            // whole numbers. With the spinner buttons hidden, the value is changed by typing, and
            // the styles from AddStyles shape the box to 26 px high.
            SlotBox = new NumericUpDown
            {
                Name = "SlotBox",
                [Grid.ColumnProperty] = 4,
                Value = 1m,
                Minimum = 1m,
                Maximum = 32m,
                Increment = 1m,
                FormatString = "0",
                ShowButtonSpinner = false,
                Height = 26,
                Width = 44,
                MinWidth = 44,
                FontSize = 13,
                [ToolTip.TipProperty] = "The slot a double-clicked image is loaded into (then it steps to the next slot)",
                VerticalAlignment = VerticalAlignment.Center
            };
            loadRow.Children.Add(SlotBox);

            // Row 2: search and type filter
            var searchRow = new Grid
            {
                [Grid.RowProperty] = 2,
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                ColumnSpacing = 5
            };
            BrowserPanel.Children.Add(searchRow);

            // Every text change raises OnSearchChanged, including the change made when the search
            // is cleared.
            SearchBox = new TextBox
            {
                Name = "SearchBox",
                [Grid.ColumnProperty] = 0,
                PlaceholderText = "Search images by name or type...",
                FontSize = 12,
                MinHeight = 20,
                Height = 28,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(5, 0, 0, 0)
            };
            SearchBox.TextChanged += OnSearchChanged;
            searchRow.Children.Add(SearchBox);

            var clearSearchButton = new Button
            {
                [Grid.ColumnProperty] = 1,
                Content = "✕",
                Width = 28,
                Height = 28,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                [ToolTip.TipProperty] = "Clear the search"
            };
            clearSearchButton.Click += OnClearSearchClick;
            searchRow.Children.Add(clearSearchButton);

            // No items are set here; each selection change raises OnTypeFilterChanged.
            TypeFilterCombo = new ComboBox
            {
                Name = "TypeFilterCombo",
                [Grid.ColumnProperty] = 2,
                Width = 110,
                Height = 28,
                MinHeight = 20,
                FontSize = 12,
                VerticalContentAlignment = VerticalAlignment.Center,
                [ToolTip.TipProperty] = "Show only one image type"
            };
            TypeFilterCombo.SelectionChanged += OnTypeFilterChanged;
            searchRow.Children.Add(TypeFilterCombo);

            // Row 3: image list
            ImageList = new ItemsControl
            {
                Name = "ImageList",
                Margin = new Thickness(6),
                ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
                ItemTemplate = new FuncDataTemplate<StillsImageItem>((_, _) => BuildImageTile())
            };
            // AllowDrop must be true on the border, or the DragOver and Drop events registered
            // below are not raised for it. Disabling horizontal scrolling makes the ScrollViewer
            // give the image list the viewport width instead of unlimited width, so the list only
            // scrolls vertically.
            var imageListBorder = new Border
            {
                [Grid.RowProperty] = 3,
                Background = PanelBackground,
                CornerRadius = new CornerRadius(4),
                BorderBrush = PanelBorder,
                BorderThickness = new Thickness(1),
                [DragDrop.AllowDropProperty] = true,
                Child = new ScrollViewer
                {
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = ImageList
                }
            };
            // Handlers are added with AddHandler on the border, so drags anywhere over the list
            // area, its padding or the scroll viewer reach them.
            imageListBorder.AddHandler(DragDrop.DragOverEvent, OnImageListDragOver);
            imageListBorder.AddHandler(DragDrop.DropEvent, OnImageListDrop);
            BrowserPanel.Children.Add(imageListBorder);

            return BrowserPanel;
        }

        /// <summary>
        /// Creates the slot column: a header with the title, a status text, a refresh button and a
        /// size slider, then a scrolling SlotList below. The whole bordered panel accepts drops.
        /// </summary>
        Control BuildSlotPanel()
        {
            // AllowDrop and the two drag handlers sit on the outer border, so a drop anywhere in
            // the slot panel, header included, is handled.
            var slotPanel = new Border
            {
                [Grid.ColumnProperty] = 2,
                Background = PanelBackground,
                CornerRadius = new CornerRadius(4),
                BorderBrush = PanelBorder,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8),
                [DragDrop.AllowDropProperty] = true
            };
            slotPanel.AddHandler(DragDrop.DragOverEvent, OnSlotPanelDragOver);
            slotPanel.AddHandler(DragDrop.DropEvent, OnSlotPanelDrop);

            var slotGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                RowSpacing = 6
            };
            slotPanel.Child = slotGrid;

            var headerRow = new Grid
            {
                [Grid.RowProperty] = 0,
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"),
                ColumnSpacing = 6
            };
            slotGrid.Children.Add(headerRow);

            headerRow.Children.Add(new TextBlock
            {
                [Grid.ColumnProperty] = 0,
                Text = "GoStream Stills memory",
                Foreground = LabelForeground,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            });

            // Sits in the star column between the title and the buttons, and its ellipsis trimming
            // keeps a long status from pushing the refresh button and slider out of the header.
            SlotImagesStatus = new TextBlock
            {
                Name = "SlotImagesStatus",
                [Grid.ColumnProperty] = 1,
                Foreground = new ImmutableSolidColorBrush(0xFF6F6F6F),
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
            headerRow.Children.Add(SlotImagesStatus);

            var refreshSlotsButton = new Button
            {
                [Grid.ColumnProperty] = 2,
                Content = "⟳",
                Width = 26,
                Height = 24,
                Padding = new Thickness(0),
                FontSize = 13,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                [ToolTip.TipProperty] = "Download the slot images from the GoStream again"
            };
            refreshSlotsButton.Click += OnRefreshSlotImagesClick;
            headerRow.Children.Add(refreshSlotsButton);

            headerRow.Children.Add(new TextBlock
            {
                [Grid.ColumnProperty] = 3,
                Text = "Size:",
                Foreground = LabelForeground,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            });

            // Slot size ranges from 79 to 640 and starts at 114; the maximum matches the 640 px
            // width named in the tooltip.
            SlotSizeSlider = new Slider
            {
                Name = "SlotSizeSlider",
                [Grid.ColumnProperty] = 4,
                Minimum = 79,
                Maximum = 640,
                Value = 114,
                Width = 220,
                VerticalAlignment = VerticalAlignment.Center,
                [ToolTip.TipProperty] = "Slot size (up to 640×360, the size of the images the GoStream sends)"
            };
            SlotSizeSlider.ValueChanged += OnSlotSizeChanged;
            headerRow.Children.Add(SlotSizeSlider);

            // Placed in a ScrollViewer with horizontal scrolling disabled, so the slots get the
            // panel width and only the vertical bar appears when needed.
            SlotList = new ItemsControl
            {
                Name = "SlotList",
                ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
                ItemTemplate = new FuncDataTemplate<StillSlotItem>((_, _) => BuildSlotTile())
            };
            slotGrid.Children.Add(new ScrollViewer
            {
                [Grid.RowProperty] = 1,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = SlotList
            });

            return slotPanel;
        }

        /// <summary>
        /// Creates the media-player column for grid column 4: a header row with only a refresh
        /// button, and a scrolling PlayerList below it.
        /// </summary>
        Control BuildPlayerPanel()
        {
            var playerGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                RowSpacing = 6
            };

            // Column 0 is star-sized and left empty, which pushes the refresh button in column 1
            // to the right edge.
            var headerRow = new Grid
            {
                [Grid.RowProperty] = 0,
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 6
            };
            playerGrid.Children.Add(headerRow);

            var refreshPlayersButton = new Button
            {
                [Grid.ColumnProperty] = 1,
                Content = "⟳",
                Width = 26,
                Height = 24,
                Padding = new Thickness(0),
                FontSize = 13,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                [ToolTip.TipProperty] = "Query the media players from the GoStream again"
            };
            refreshPlayersButton.Click += OnRefreshPlayersClick;
            headerRow.Children.Add(refreshPlayersButton);

            PlayerList = new ItemsControl
            {
                Name = "PlayerList",
                ItemTemplate = new FuncDataTemplate<StillsPlayerItem>((_, _) => BuildSlotView())
            };
            // The scroll viewer is kept in a field, PlayerScroll, and registered by name, unlike
            // the unnamed scroll viewers of the other panels.
            PlayerScroll = new ScrollViewer
            {
                Name = "PlayerScroll",
                [Grid.RowProperty] = 1,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = PlayerList
            };
            playerGrid.Children.Add(PlayerScroll);

            return new Border
            {
                [Grid.ColumnProperty] = 4,
                Background = PanelBackground,
                CornerRadius = new CornerRadius(4),
                BorderBrush = PanelBorder,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8),
                Child = playerGrid
            };
        }

        /// <summary>
        /// Creates the bottom row of the root grid: a status text filling the star column, then the
        /// diagnostic toggle, its label, the In flight label and InFlightCombo, all built hidden.
        /// </summary>
        Control BuildStatusBar()
        {
            var statusBar = new Grid
            {
                [Grid.RowProperty] = 1,
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto,Auto"),
                ColumnSpacing = 8
            };

            // Starts as Ready and wraps instead of trimming, so a long message makes the status
            // bar taller rather than being cut off.
            StatusText = new TextBlock
            {
                Name = "StatusText",
                [Grid.ColumnProperty] = 0,
                Text = "Ready",
                Foreground = new ImmutableSolidColorBrush(0xFFAAAAAA),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            statusBar.Children.Add(StatusText);

            // Built hidden together with its label. Both sit in Auto columns, so while hidden they
            // leave the width to the status text.
            DiagnosticToggle = new CustomToggle
            {
                Name = "DiagnosticToggle",
                [Grid.ColumnProperty] = 1,
                IsVisible = false,
                VerticalAlignment = VerticalAlignment.Center,
                [ToolTip.TipProperty] = "Write a diagnostic log (timing of Load all, of the GoStream answers and of the thumbnails) to the CalveLioSettings folder - for troubleshooting"
            };
            statusBar.Children.Add(DiagnosticToggle);

            statusBar.Children.Add(new TextBlock
            {
                [Grid.ColumnProperty] = 2,
                Text = "Diagnostic log",
                IsVisible = false,
                Foreground = LabelForeground,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            });

            statusBar.Children.Add(new TextBlock
            {
                [Grid.ColumnProperty] = 3,
                IsVisible = false,
                Text = "In flight:",
                Foreground = LabelForeground,
                FontSize = 12,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });

            // Hidden, with no items set here; selection changes still raise OnInFlightChanged. Per
            // its tooltip, a value of 1 means images are sent one by one.
            InFlightCombo = new ComboBox
            {
                Name = "InFlightCombo",
                [Grid.ColumnProperty] = 4,
                IsVisible = false,
                Width = 60,
                Height = 24,
                MinHeight = 20,
                FontSize = 12,
                Padding = new Thickness(6, 0, 0, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                [ToolTip.TipProperty] = "How many images may be sent to the GoStream before it confirmed them (Load all, folder drag, loadall). 1 = one by one: slowest, shortest silence."
            };
            InFlightCombo.SelectionChanged += OnInFlightChanged;
            statusBar.Children.Add(InFlightCombo);

            return statusBar;
        }
    }
}
