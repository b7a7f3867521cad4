/*
 * Builds the per-player group list and starts clip drags. A press on a clip records its point,
 * file, group, player index and event args; `OnContentDragStart` turns it into a move drag once
 * the pointer has travelled far enough, and always clears that press state when the drag ends.
 * Each group is built as an expander whose header swaps a label for an inline rename box. Its body
 * shows either the clip tiles or a clickable empty hint, and it routes drag-and-drop events to the
 * group handlers. Play-all is left to `PlayerStateStore`.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using ValsaRo.Licensing;

namespace PelbeVel;

public partial class PlayerWindow : Window
{
    /// <summary>
    /// `async void` lets the event handler await the store call; exceptions thrown after the await
    /// are not returned to the caller.
    /// </summary>
    private async void OnPlayerPlayAll(object? sender, EventArgs e) => await PlayerStateStore.RequestPlayGroupsAsync();

    // Input handling for drag and drop
    private async void OnContentDragStart(PointerEventArgs e)
    {
        // A drag can begin only while a press is recorded, no drag is already running, the pressed
        // clip and player are known, and the left button is still down.
        if (_pressPoint is { } point &&
            !_isDragging &&
            _pressFileName != null &&
            _pressPlayerIndex >= 0 &&
            e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            var currentPoint = e.GetPosition(this);
            double dist = Math.Sqrt((currentPoint.X - point.X) * (currentPoint.X - point.X) +
                                    (currentPoint.Y - point.Y) * (currentPoint.Y - point.Y));

            // Straight-line distance threshold, so small jitter during a click is not treated as a
            // drag; for example, moving 3 px right and 4 px down gives exactly 5 and starts the
            // drag.
            if (dist >= 5.0)
            {
                // Set before the await so further pointer moves during the drag do not start a
                // second one.
                _isDragging = true;

                int playerIndex = _pressPlayerIndex;
                string fn = _pressFileName;
                // Index 0 uses the first player's selection; any other index uses the second.
                var selectedFiles = playerIndex == 0 ? _selectedFiles0 : _selectedFiles1;

                // Dragging a clip outside the current selection replaces the selection with that
                // clip alone. Dragging a clip already selected keeps the whole multi-selection.
                if (!selectedFiles.Contains(fn))
                {
                    selectedFiles.Clear();
                    selectedFiles.Add(fn);
                    if (playerIndex == 0) _lastSelectedFile0 = fn;
                    else _lastSelectedFile1 = fn;
                    ApplySelectionVisual(playerIndex);
                }

                // The payload carries only the source player index and group name, separated by
                // '|'. It does not list file names.
                var fileContent = $"{playerIndex}|{_pressGroupName}";
                var dataTransferItem = new DataTransferItem();
                dataTransferItem.Set(PlayerFileFormat, fileContent);

                var transfer = new DataTransfer();
                transfer.Add(dataTransferItem);

                var args = _pressEventArgs;
                if (args != null)
                {
                    try
                    {
                        // Failures in the drag are swallowed. The finally block still resets the
                        // press state, so the next press starts clean.
                        await DragDrop.DoDragDropAsync(args, transfer, DragDropEffects.Move);
                    }
                    catch { }
                    finally
                    {
                        ResetPressState();
                    }
                }
            }
        }
    }

    // ================================================================
    // Group layout
    // ================================================================

    private static object CreateFileNameWithoutExtensionConverter() => new FileNameWithoutExtensionConverter();

    private IDataTemplate CreatePlayerGroupTemplate() =>
        new FuncDataTemplate<PlayerGroupItem>((_, _) => BuildPlayerGroupExpander());

    private Control BuildPlayerGroupExpander()
    {
        const RoutingStrategies handledRoutes = RoutingStrategies.Direct | RoutingStrategies.Bubble;

        var expander = new Expander
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 4)
        };
        // The two-way binding lets a user toggle write back to the item's IsExpanded.
        expander.Bind(Expander.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay });
        // Tag holds the group's Name, which identifies the group on this control.
        expander.Bind(Control.TagProperty, new Binding("Name"));
        DragDrop.SetAllowDrop(expander, true);
        // Direct and bubbling events are handled, so events raised by child controls also reach
        // the group handlers.
        expander.AddHandler(DragDrop.DragEnterEvent, OnGroupDragEnter, handledRoutes);
        expander.AddHandler(DragDrop.DragLeaveEvent, OnGroupDragLeave, handledRoutes);
        expander.AddHandler(DragDrop.DragOverEvent, OnGroupDragOver, handledRoutes);
        expander.AddHandler(DragDrop.DropEvent, OnGroupDrop, handledRoutes);

        var header = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };
        expander.Header = header;

        var nameText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("HeaderText"));
        // The label and the rename box are bound to IsNotRenaming and IsRenaming, so the item's
        // renaming state decides which of the two is shown.
        nameText.Bind(Visual.IsVisibleProperty, new Binding("IsNotRenaming"));
        header.Children.Add(nameText);

        var renameBox = new TextBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            MinHeight = 0,
            Padding = new Thickness(2)
        };
        // The two-way binding writes typed text straight into the group's Name and, through the
        // Tag binding, into the expander's Tag.
        renameBox.Bind(TextBox.TextProperty, new Binding("Name") { Mode = BindingMode.TwoWay });
        renameBox.Bind(Visual.IsVisibleProperty, new Binding("IsRenaming"));
        renameBox.AddHandler(InputElement.KeyDownEvent, OnRenameTextBoxKeyDown, handledRoutes);
        renameBox.AddHandler(InputElement.LostFocusEvent, OnRenameTextBoxLostFocus, handledRoutes);
        header.Children.Add(renameBox);

        var content = new Grid { Background = new ImmutableSolidColorBrush(0xFF1E2637) };
        expander.Content = content;

        var files = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal }),
            ItemTemplate = FileItemTemplate
        };
        files.Bind(ItemsControl.ItemsSourceProperty, new Binding("Members"));
        // The clip list and the empty hint use opposite bindings on IsEmpty, so only one is shown
        // at a time.
        files.Bind(Visual.IsVisibleProperty, new Binding("!IsEmpty"));
        content.Children.Add(files);

        var emptyHint = new Border
        {
            Padding = new Thickness(8),
            Cursor = new Cursor(StandardCursorType.Hand),
            Tag = "0",
            Child = new TextBlock
            {
                Text = "(empty - click to select)",
                FontSize = 11,
                FontStyle = FontStyle.Italic,
                Foreground = new ImmutableSolidColorBrush(0xFF888888)
            }
        };
        emptyHint.Classes.Add("emptyGroup");
        emptyHint.Bind(Visual.IsVisibleProperty, new Binding("IsEmpty"));
        // Clicking the hint calls the empty-group handler, which makes empty groups selectable
        // even though they have no clip tiles.
        emptyHint.AddHandler(InputElement.PointerPressedEvent, OnEmptyGroupClick, handledRoutes);
        content.Children.Add(emptyHint);

        return expander;
    }
}
