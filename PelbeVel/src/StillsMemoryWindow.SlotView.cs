/*
 * Builds, in code, the visual tree for one still-memory slot, with every displayed value bound by
 * property name to the slot's data context. The slot view is a vertical stack of a header, a
 * preview frame and a caption. The header holds a title and an optional source toggle. The frame
 * layers an image or placeholder text under a badge and forwards drag-and-drop events to the
 * window's player drop handlers. No data context is set here, so all bindings resolve against
 * whatever context the returned control inherits. The player list shows its tiles with this view;
 * the storage buttons, image cards and memory slots have their own small builders below, wired to
 * the window's click, pointer, drag-and-drop and double-tap handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PelbeVel.Controls;

namespace PelbeVel;

public partial class StillsMemoryWindow : Window {

    #region Slot view

    /// <summary>Builds the view for one still slot: header with title and source toggle, the preview frame, and the caption.</summary>
    private Control BuildSlotView()
    {
        var root = new StackPanel { Spacing = 4 };

        // The title takes the remaining width, while the two Auto columns size to the label and
        // toggle and shrink to nothing when both are hidden.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 6
        };

        var title = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFF9AA4B8),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(title, 0);
        // ReflectionBinding resolves the path at runtime, so a misspelled property name shows
        // nothing instead of failing to compile.
        title.Bind(TextBlock.TextProperty, new ReflectionBinding("Title"));
        header.Children.Add(title);

        var browserLabel = new TextBlock
        {
            Text = "Browser",
            Foreground = new ImmutableSolidColorBrush(0xFF9AA4B8),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(browserLabel, 1);
        browserLabel.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowBrowserToggle"));
        header.Children.Add(browserLabel);

        // The Viewbox scales the toggle uniformly to fit the 16-pixel height, whatever its natural
        // size.
        var toggleBox = new Viewbox
        {
            Height = 16,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(toggleBox, 2);
        toggleBox.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowBrowserToggle"));
        ToolTip.SetTip(toggleBox, "Media Player source type: Browser (on) or Still (off). Dragging or Ctrl+clicking a slot does not change it.");
        var toggle = new CustomToggle();
        // TwoWay writes a user's click back to BrowserOn, so the slot's data holds the chosen
        // source type.
        toggle.Bind(CustomToggle.IsCheckedProperty, new ReflectionBinding("BrowserOn") { Mode = BindingMode.TwoWay });
        toggleBox.Child = toggle;
        header.Children.Add(toggleBox);

        root.Children.Add(header);

        // ClipToBounds keeps the image and badge inside the rounded frame.
        var frame = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF151922),
            CornerRadius = new CornerRadius(3),
            ClipToBounds = true
        };
        frame.Bind(Layoutable.HeightProperty, new ReflectionBinding("ViewHeight"));
        frame.Bind(Border.BorderBrushProperty, new ReflectionBinding("ViewBorder"));
        frame.Bind(Border.BorderThicknessProperty, new ReflectionBinding("ViewBorderThickness"));
        DragDrop.SetAllowDrop(frame, true);
        // Direct plus Bubble lets the handlers run both for drags over the frame itself and for
        // events bubbling up from the image, text or badge inside it.
        frame.AddHandler(DragDrop.DragOverEvent, OnPlayerDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        frame.AddHandler(DragDrop.DragLeaveEvent, OnPlayerDragLeave, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        frame.AddHandler(DragDrop.DropEvent, OnPlayerDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        frame.Bind(ToolTip.TipProperty, new ReflectionBinding("ToolTipText"));

        // All three children share the single grid cell and draw in the order they are added, so
        // the badge sits over the image or text.
        var content = new Grid();

        var image = new Image
        {
            Stretch = Stretch.Uniform,
            Margin = new Thickness(1)
        };
        image.Bind(Image.SourceProperty, new ReflectionBinding("Image"));
        image.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasImage"));
        content.Children.Add(image);

        var centerText = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFFD8DEE9),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6)
        };
        // The leading "!" negates HasImage, so the placeholder text shows exactly when the image
        // is hidden.
        centerText.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!HasImage"));
        centerText.Bind(TextBlock.TextProperty, new ReflectionBinding("CenterText"));
        content.Children.Add(centerText);

        var badge = new Border
        {
            Background = new ImmutableSolidColorBrush(0xB0101014),
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(3, 0, 3, 0),
            Margin = new Thickness(2),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        };
        badge.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasBadge"));
        var badgeText = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFF8FA0C0),
            FontSize = 10
        };
        badgeText.Bind(TextBlock.TextProperty, new ReflectionBinding("BadgeText"));
        badge.Child = badgeText;
        content.Children.Add(badge);

        frame.Child = content;
        root.Children.Add(frame);

        var caption = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFF6F6F6F),
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        caption.Bind(TextBlock.TextProperty, new ReflectionBinding("Caption"));
        root.Children.Add(caption);

        return root;
    }

    #endregion

    #region Storage buttons, image cards and memory slots

    private static readonly IBrush TileText = new ImmutableSolidColorBrush(0xFFD8DEE9);
    private static readonly IBrush BadgeBackground = new ImmutableSolidColorBrush(0xB0101014);
    private static readonly IBrush BadgeText = new ImmutableSolidColorBrush(0xFF8FA0C0);

    /// <summary>One storage button; the storage shown now has an accent border.</summary>
    private Control BuildStorageButton()
    {
        var button = new Button { Height = 28, MinWidth = 50, HorizontalContentAlignment = HorizontalAlignment.Center };
        button.Bind(ContentControl.ContentProperty, new ReflectionBinding("DisplayName"));
        button.Bind(Button.BorderBrushProperty, new ReflectionBinding("IsSelected")
        {
            Converter = new FuncValueConverter<bool, IBrush?>(on => on ? new ImmutableSolidColorBrush(0xFF22D3EE) : null)
        });
        button.Click += OnStorageButtonClick;
        return button;
    }

    /// <summary>
    /// One card of the image list: the thumbnail (or "Folder"), the type badge and the name. A
    /// click selects, a drag carries the image to a slot, a double click loads it or opens the folder.
    /// </summary>
    private Control BuildImageTile()
    {
        var tile = new Border { Margin = new Thickness(3), CornerRadius = new CornerRadius(3), Background = PanelBackground };
        tile.Bind(Layoutable.WidthProperty, new ReflectionBinding("TileWidth"));
        tile.Bind(Layoutable.HeightProperty, new ReflectionBinding("TileHeight"));
        tile.Bind(Border.BorderBrushProperty, new ReflectionBinding("TileBorder"));
        tile.Bind(Border.BorderThicknessProperty, new ReflectionBinding("TileBorderThickness"));
        tile.Bind(ToolTip.TipProperty, new ReflectionBinding("Name"));

        var grid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        var image = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(2) };
        image.Bind(Image.SourceProperty, new ReflectionBinding("Thumbnail"));
        grid.Children.Add(image);
        var folder = new TextBlock
        {
            Text = "Folder", Foreground = LabelForeground, FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        folder.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsFolder"));
        grid.Children.Add(folder);
        var type = new TextBlock { Foreground = BadgeText, FontSize = 10 };
        type.Bind(TextBlock.TextProperty, new ReflectionBinding("TypeText"));
        var badge = new Border
        {
            Background = BadgeBackground, CornerRadius = new CornerRadius(2), Padding = new Thickness(3, 0, 3, 0),
            Margin = new Thickness(2), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Child = type
        };
        badge.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!IsFolder"));
        grid.Children.Add(badge);
        var name = new TextBlock
        {
            [Grid.RowProperty] = 1, Foreground = TileText, FontSize = 11, Margin = new Thickness(4, 0, 4, 2),
            TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center
        };
        name.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
        grid.Children.Add(name);
        tile.Child = grid;

        tile.PointerPressed += OnImagePointerPressed;
        tile.PointerReleased += OnImagePointerReleased;
        tile.PointerMoved += OnTilePointerMoved;
        tile.DoubleTapped += OnImageDoubleTapped;
        return tile;
    }

    /// <summary>
    /// One slot of the GoStream memory: its image or name, the number badge and the remove button.
    /// It takes dropped images and files, and a loaded slot can be dragged to a media player.
    /// </summary>
    private Control BuildSlotTile()
    {
        var tile = new Border
        {
            Margin = new Thickness(2), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
            ClipToBounds = true, [DragDrop.AllowDropProperty] = true
        };
        tile.Bind(Layoutable.WidthProperty, new ReflectionBinding("TileWidth"));
        tile.Bind(Layoutable.HeightProperty, new ReflectionBinding("TileHeight"));
        tile.Bind(Border.BackgroundProperty, new ReflectionBinding("Background"));
        tile.Bind(Border.BorderBrushProperty, new ReflectionBinding("BorderBrush"));
        tile.Bind(ToolTip.TipProperty, new ReflectionBinding("ToolTipText"));
        tile.AddHandler(DragDrop.DragOverEvent, OnSlotDragOver);
        tile.AddHandler(DragDrop.DropEvent, OnSlotDrop);
        tile.PointerPressed += OnSlotPointerPressed;
        tile.PointerMoved += OnTileSlotPointerMoved;
        tile.PointerReleased += OnSlotPointerReleased;

        var grid = new Grid();
        var image = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(1) };
        image.Bind(Image.SourceProperty, new ReflectionBinding("Image"));
        image.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasImage"));
        grid.Children.Add(image);
        var name = new TextBlock
        {
            Foreground = TileText, FontSize = 12, TextWrapping = TextWrapping.Wrap, MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(5, 15, 5, 0)
        };
        name.Bind(TextBlock.TextProperty, new ReflectionBinding("ShortName"));
        name.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!HasImage"));
        grid.Children.Add(name);
        var number = new TextBlock { Foreground = BadgeText, FontSize = 10 };
        number.Bind(TextBlock.TextProperty, new ReflectionBinding("NumberText"));
        grid.Children.Add(new Border
        {
            Background = BadgeBackground, CornerRadius = new CornerRadius(2), Padding = new Thickness(3, 0, 3, 0),
            Margin = new Thickness(2), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Child = number
        });
        var remove = new Button { Content = "✕", [ToolTip.TipProperty] = "Clear this slot" };
        remove.Classes.Add("slotRemove");
        remove.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsLoaded"));
        remove.Click += OnRemoveSlotClick;
        grid.Children.Add(remove);
        tile.Child = grid;
        return tile;
    }

    #endregion
}
