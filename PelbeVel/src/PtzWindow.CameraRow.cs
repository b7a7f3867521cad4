/*
 * Builds in code the visual tree for one camera row of the PTZ window: a fixed-width camera button
 * beside a list of preset cells. Each visual state is a style class bound to a flag on the row or
 * cell data, so styles defined elsewhere decide how it looks. Clicks and context requests are sent
 * to handlers on the owning window, which is why the builders take that window. Preset cells are
 * laid out ten to a row, and a five-column panel builder is also provided.
 */
using System;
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

#nullable enable

namespace PelbeVel;

public partial class PtzWindow : Window
{
    private static class PtzTemplates
    {
        public static Control BuildCameraRow(PtzWindow owner)
        {
            // Column 0 is fixed at 160 pixels for the camera button, and the star column gives all
            // remaining width to the preset matrix.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(160, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                },
                ColumnSpacing = 4
            };

            var cameraButton = new Button
            {
                Height = 42,
                Margin = new Thickness(0, 2, 0, 2)
            };
            // The button's DataContext becomes the row's Camera, so every later binding on the
            // button and its label text resolves against Camera, not the row.
            cameraButton.Bind(StyledElement.DataContextProperty, new Binding("Camera"));
            cameraButton.Classes.Add("vucam");
            cameraButton.BindClass("active", new Binding("IsActive"), null);
            cameraButton.BindClass("virtual", new Binding("IsScaling"), null);
            // The camera's Index is kept in Tag, where a handler can read it from the sender.
            cameraButton.Bind(Control.TagProperty, new Binding("Index"));
            cameraButton.Bind(ToolTip.TipProperty, new Binding("VuTooltip"));
            cameraButton.AddHandler(Button.ClickEvent, owner.OnVuCameraClick,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);

            var labelStack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center
            };

            var labelText = new TextBlock
            {
                FontSize = 13
            };
            labelText.Bind(TextBlock.TextProperty, new Binding("Label"));
            labelStack.Children.Add(labelText);

            // MaxWidth 136 keeps the caption inside the 160-pixel column, and longer captions end
            // in an ellipsis.
            var captionText = new TextBlock
            {
                FontSize = 11,
                Opacity = 0.8,
                MaxWidth = 136,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            captionText.Bind(TextBlock.TextProperty, new Binding("Caption"));
            // With no caption the line is hidden and takes no space, so the label sits alone and
            // centred.
            captionText.Bind(Visual.IsVisibleProperty, new Binding("HasCaption"));
            labelStack.Children.Add(captionText);

            cameraButton.Content = labelStack;
            grid.Children.Add(cameraButton);

            var cells = new ItemsControl();
            Grid.SetColumn(cells, 1);
            cells.Bind(ItemsControl.ItemsSourceProperty, new Binding("Cells"));
            cells.ItemsPanel = new FuncTemplate<Panel?>(BuildMatrixPanel);
            // The template ignores its item, and each built cell gets its item as DataContext, so
            // its bindings read that cell's flags.
            cells.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildMatrixCell(owner));
            grid.Children.Add(cells);

            return grid;
        }

        public static Panel BuildMatrixPanel()
        {
            var panel = new UniformGrid();
            // Template priority lets a local value set later override the column count. With ten
            // columns, 20 presets make two rows.
            panel.SetValue(UniformGrid.ColumnsProperty, 10, BindingPriority.Template);
            return panel;
        }

        public static Control BuildMatrixCell(PtzWindow owner)
        {
            var cellButton = new Button();
            cellButton.Classes.Add("vucell");
            // Each flag toggles its own class independently, so a cell can carry several at once,
            // such as saved and last.
            cellButton.BindClass("saved", new Binding("IsVuSaved"), null);
            cellButton.BindClass("active", new Binding("IsCurrent"), null);
            cellButton.BindClass("last", new Binding("IsLast"), null);
            cellButton.BindClass("applied", new Binding("IsApplied"), null);
            cellButton.BindClass("empty", new Binding("IsEmpty"), null);
            cellButton.Bind(ToolTip.TipProperty, new Binding("Tooltip"));
            cellButton.AddHandler(Button.ClickEvent, owner.OnMatrixCellClick,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);
            // ContextRequested is raised by a right-click and by the keyboard context-menu key,
            // and both open a rename.
            cellButton.AddHandler(Control.ContextRequestedEvent, owner.OnPresetRenameRequested,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // MaxWidth 84 limits long preset names to one trimmed line per cell.
            var nameText = new TextBlock
            {
                MaxWidth = 84,
                TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            cellButton.Content = nameText;

            return cellButton;
        }

        public static Panel BuildFiveColumnPanel()
        {
            var panel = new UniformGrid();
            // Same as the matrix panel, but with five columns.
            panel.SetValue(UniformGrid.ColumnsProperty, 5, BindingPriority.Template);
            return panel;
        }
    }
}
