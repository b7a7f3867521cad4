// The playlist window: the operator's list of play items.

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Melanchall.DryWetMidi.Core;
using System;
using System.ComponentModel;
using System.IO;
using System.Text.Json;

namespace PelbeVel;

public partial class PlayoutWindow : Window
{
    // One playlist tile: a colour strip, a header line (number, schedule, state),
    // the item name and a line of info, with the item's context menu.
    private Control BuildItemTile()
    {
        // The tile is a Button, so a left click goes to OnTileClick and a right click opens its
        // context menu. The method never sets a DataContext. Every plain Binding below, such as
        // IsOnAir or DisplayName, therefore resolves against whatever data context the tile
        // inherits where it is placed.
        var tile = new Button();
        tile.Classes.Add("tile");
        // Each BindClass adds its style class while the bound value is true and removes it when
        // false. A tile can carry several at once, for example onAir and hardStart together.
        tile.BindClass("onAir", new Binding("IsOnAir"), null);
        tile.BindClass("next", new Binding("IsNext"), null);
        tile.BindClass("missing", new Binding("IsMissing"), null);
        tile.BindClass("blocked", new Binding("IsBlocked"), null);
        tile.BindClass("dropTarget", new Binding("IsDropTarget"), null);
        tile.BindClass("hardStart", new Binding("IsHardScheduled"), null);
        // Width and height come from the hosting window rather than the item, so one pair of
        // window values sizes every tile alike. The ancestor lookup only resolves once the tile
        // sits inside a window.
        tile.Bind(Layoutable.WidthProperty, WindowBinding("TileWidth"));
        tile.Bind(Layoutable.HeightProperty, WindowBinding("TileHeight"));
        tile.Bind(ToolTip.TipProperty, new Binding("ToolTipText"));
        // One handler serves every tile, so nothing item-specific is attached here.
        tile.Click += OnTileClick;

        // Each tile gets its own menu instance, built fresh on every call.
        var menu = new ContextMenu();
        menu.Opening += OnItemMenuOpening;
        menu.Items.Add(MenuEntry("Run", "Run this item", OnMenuRunClick));
        menu.Items.Add(MenuEntry("Set as next", "Mark this item as the next one (NEXT / Space runs it)", OnMenuSetNextClick));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuEntry("Copy URL", "Copy the full web address that runs this item (for the Stream Deck Website action or a browser)", OnMenuCopyUrlClick));
        menu.Items.Add(MenuEntry("Copy for Companion", "Copy only the /control?cmd=… part, for the URI field of the Companion GET action", OnMenuCopyCompanionClick));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuEntry("Edit…", "Edit the label, color, video, settings and steps of this item", OnMenuEditClick));
        menu.Items.Add(MenuEntry("Duplicate", "Make a copy of this item after it", OnMenuDuplicateClick));
        menu.Items.Add(MenuEntry("Move earlier", "Move this item one place earlier", OnMenuMoveUpClick));
        menu.Items.Add(MenuEntry("Move later", "Move this item one place later", OnMenuMoveDownClick));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuEntry("Export Item…", "Save this item to a .vuplayoutitem file", OnMenuExportItemClick));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuEntry("Delete…", "Delete this item", OnMenuDeleteClick));
        tile.ContextMenu = menu;

        // Row 0 is a fixed 6-pixel colour strip. The header and info rows take only the height
        // their text needs, and the name row gets what remains. For example, a 100-pixel tile with
        // an 18-pixel header and a 16-pixel info line leaves 100 - 6 - 18 - 16 = 60 pixels for the
        // name.
        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("6,Auto,*,Auto"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        tile.Content = layout;

        // Only the top corners are rounded, so the strip's square bottom edge meets the header row
        // flush.
        var strip = new Border { CornerRadius = new CornerRadius(2, 2, 0, 0) };
        Grid.SetRow(strip, 0);
        strip.Bind(Border.BackgroundProperty, new Binding("ColorBrush"));
        layout.Children.Add(strip);

        // The number and schedule columns are as wide as their text. The state column takes the
        // remaining width, and its right alignment pins the state text to the tile's right edge.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
            Margin = new Thickness(6, 4, 6, 0),
        };
        Grid.SetRow(header, 1);
        layout.Children.Add(header);

        var number = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFF8FA0C0),
            Margin = new Thickness(0, 0, 6, 0),
        };
        Grid.SetColumn(number, 0);
        number.Bind(TextBlock.TextProperty, new Binding("Number"));
        // All small text on the tile shares the window's TileSmallFontSize, while the name uses
        // TileFontSize.
        number.Bind(TextBlock.FontSizeProperty, WindowBinding("TileSmallFontSize"));
        header.Children.Add(number);

        var schedule = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFF9AB0D0),
        };
        Grid.SetColumn(schedule, 1);
        schedule.Bind(TextBlock.TextProperty, new Binding("ScheduleText"));
        schedule.Bind(TextBlock.FontSizeProperty, WindowBinding("TileSmallFontSize"));
        header.Children.Add(schedule);

        var state = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Grid.SetColumn(state, 2);
        state.Bind(TextBlock.TextProperty, new Binding("StateText"));
        // The state text carries its own classes. It adds missed, which the tile itself does not
        // have, and omits next, blocked, dropTarget and hardStart.
        state.Classes.Add("state");
        state.BindClass("onAir", new Binding("IsOnAir"), null);
        state.BindClass("missing", new Binding("IsMissing"), null);
        state.BindClass("missed", new Binding("IsMissed"), null);
        state.Bind(TextBlock.FontSizeProperty, WindowBinding("TileSmallFontSize"));
        header.Children.Add(state);

        // The name wraps onto several lines within the star row. Once the lines no longer fit the
        // row's height, trimming cuts the text with an ellipsis instead of overflowing into the
        // info row.
        var name = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0),
        };
        Grid.SetRow(name, 2);
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        name.BindClass("missing", new Binding("IsMissing"), null);
        name.Bind(TextBlock.FontSizeProperty, WindowBinding("TileFontSize"));
        layout.Children.Add(name);

        // The info line does not wrap, so a long value stays on one line and is cut with an
        // ellipsis.
        var info = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFFA0A8B5),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(6, 0, 6, 4),
        };
        Grid.SetRow(info, 3);
        info.Bind(TextBlock.TextProperty, new Binding("InfoText"));
        info.Bind(TextBlock.FontSizeProperty, WindowBinding("TileSmallFontSize"));
        layout.Children.Add(info);

        return tile;
    }

    /// <summary>
    /// Builds one context-menu entry: the header is its visible text, the tip is shown on hover,
    /// and the handler runs on click. The same pattern serves every entry in the tile menu.
    /// </summary>
    private static MenuItem MenuEntry(string header, string tip, EventHandler<RoutedEventArgs> onClick)
    {
        var item = new MenuItem { Header = header };
        item.Click += onClick;
        ToolTip.SetTip(item, tip);
        return item;
    }

    // Binds to a property of the window that hosts the tile.
    private static Binding WindowBinding(string path) => new Binding(path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
    };
}
