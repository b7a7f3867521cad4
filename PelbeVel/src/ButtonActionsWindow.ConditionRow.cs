/*
 * Builds the condition header row as a dock panel: a fixed-size edit button docked right whose
 * clicks go to OnEditConditionsClick, and a label filling the remaining width that shows
 * ConditionLabel from the inherited data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace PelbeVel;

public partial class ButtonActionsWindow : Window
{
    private Control BuildConditionRow()
    {
        var panel = new DockPanel { LastChildFill = true };

        var editButton = new Button
        {
            Content = "Edit…",
            Width = 50,
            Height = 22,
            MinHeight = 22,
            Padding = new Thickness(0),
            Margin = new Thickness(2, 0, 2, 0),
            FontSize = 12,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        panel.Children.Add(editButton);
        // The button is added before the label, because LastChildFill stretches only the last
        // child.
        DockPanel.SetDock(editButton, Dock.Right);
        ToolTip.SetTip(editButton, "Edit the conditions of this step.");
        ToolTip.SetShowDelay(editButton, 2000);
        editButton.AddHandler(Button.ClickEvent, OnEditConditionsClick,
                              RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var label = new TextBlock();
        panel.Children.Add(label);
        label.Bind(TextBlock.TextProperty, new Binding("ConditionLabel"));
        // The tooltip repeats the bound text so a trimmed condition can still be read in full.
        label.Bind(ToolTip.TipProperty, new Binding("ConditionLabel"));
        label.VerticalAlignment = VerticalAlignment.Center;
        label.Margin = new Thickness(6, 0, 4, 0);
        label.TextTrimming = TextTrimming.CharacterEllipsis;

        return panel;
    }
}
