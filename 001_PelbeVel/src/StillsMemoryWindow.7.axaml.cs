/*
 * Builds, in code, the visual tree for one still-memory slot, with every displayed value bound by
 * property name to the slot's data context. The slot view is a vertical stack of a header, a
 * preview frame and a caption. The header holds a title and an optional source toggle. The frame
 * layers an image or placeholder text under a badge and forwards drag-and-drop events to the
 * window's player drop handlers. No data context is set here, so all bindings resolve against
 * whatever context the returned control inherits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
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
}
