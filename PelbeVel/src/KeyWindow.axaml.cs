/*
 * Builds parts of the key window in code. A group button's click handler opens a flyout of
 * checkboxes, one for each other channel. The Copy button is enabled only while at least one box
 * is ticked, and on Copy it passes each ticked channel to the view model's CopyGroup, along with
 * the group name and the channel that was current when the flyout opened. The factory methods
 * return the audio row template, the horizontal key panel and the key card, which binds its label,
 * type combo and selected class to each item.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
using Avalonia.Media;
using PelbeVel.Controls;

namespace PelbeVel
{
    public partial class KeyWindow : Window
    {
        // Copy Group flyout: lists every other channel of the group and copies
        // the group's fields from the current channel to the checked ones.
        private void OnGroupCopyClick(object? sender, RoutedEventArgs e)
        {
            // The group name comes from the button's Tag; if the sender is not a Button or the Tag
            // is not a string, the handler returns without showing anything.
            if (sender is not Button btn || btn.Tag is not string group) return;

            // Captured once, so every copy uses this channel as its source even if CurrentChannel
            // changes while the flyout is open.
            var current = _viewModel.CurrentChannel;
            // The current channel is left out so it is never offered as a target, and each box
            // keeps its channel in Tag for the copy handler to read back.
            var boxes = _viewModel.GroupChannels().Where(k => k != current)
                .Select(k => new CheckBox { Content = k.Label, Tag = k }).ToList();

            var selectAll = new CheckBox
            {
                Content = "Select All", IsThreeState = false, IsChecked = false,
                Margin = new Avalonia.Thickness(4, 6, 4, 2),
                FontWeight = Avalonia.Media.FontWeight.SemiBold
            };
            selectAll.Click += (_, _) =>
            {
                // Ticking select-all sets every box to ticked, and unticking it clears them all.
                foreach (var b in boxes) b.IsChecked = selectAll.IsChecked == true;
            };

            var copyButton = new Button
            {
                Content = "Copy", IsEnabled = false,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                Margin = new Avalonia.Thickness(4, 6, 4, 0)
            };
            void UpdateCopy(object? s, RoutedEventArgs args)
            {
                copyButton.IsEnabled = boxes.Any(c => c.IsChecked == true);
            }
            foreach (var b in boxes) b.Click += UpdateCopy;
            selectAll.Click += UpdateCopy;

            var panel = new StackPanel { Margin = new Avalonia.Thickness(6) };
            // Select-all is added only when there are two or more boxes; with none, the panel
            // holds just the disabled Copy button.
            if (boxes.Count > 1) panel.Children.Add(selectAll);
            foreach (var b in boxes) panel.Children.Add(b);
            panel.Children.Add(copyButton);

            var flyout = new Flyout { Content = panel };
            EventHandler<RoutedEventArgs> handler = (_, _) =>
            {
                // Each ticked box's Tag is cast back to KeyChannel, and the copies run in the
                // order the boxes are listed.
                foreach (var target in boxes.Where(static e => e.IsChecked == true).Select(g => (KeyChannel)g.Tag!))
                {
                    _viewModel.CopyGroup(group, current, target);
                }
                flyout.Hide();
            };
            copyButton.Click += handler;
            flyout.ShowAt(btn);
        }

        /// <summary>
        /// Runs once KeyWindow.axaml is loaded: the parameter row template and the key cards the
        /// markup refers to are built here.
        /// </summary>
        private void BuildCodeParts()
        {
            Resources["ParamRowTemplate"] = CreateAudioParamTemplate();
            KeysList.ItemsPanel = CreateKeyPanelTemplate();
            KeysList.ItemTemplate = CreateKeyCardTemplate();
        }

        // Row template for the audio parameters
        private static IDataTemplate CreateAudioParamTemplate() =>
            new FuncDataTemplate<object>((_, _) => new AudioParamRow());

        // Horizontal items panel for the key list
        private static ITemplate<Panel?> CreateKeyPanelTemplate() =>
            new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 });

        // Card template for a single key
        private IDataTemplate CreateKeyCardTemplate() =>
            new FuncDataTemplate<object>((_, _) =>
            {
                var label = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Bindings resolve against the item each card is built for.
                label.Bind(TextBlock.TextProperty, new Binding("Label"));

                var typeCombo = new ComboBox { Width = 110 };
                ToolTip.SetTip(typeCombo, "Key type");
                typeCombo.Bind(ComboBox.ItemsSourceProperty, new Binding("TypeOptions"));
                // TwoWay, so picking an entry writes the index back to TypeIndex.
                typeCombo.Bind(ComboBox.SelectedIndexProperty, new Binding("TypeIndex") { Mode = BindingMode.TwoWay });
                typeCombo.DropDownOpened += OnTypeComboOpened;

                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                row.Children.Add(label);
                row.Children.Add(typeCombo);

                var card = new Border { Child = row };
                card.Classes.Add("keyCard");
                // Adds the selected class while IsSelected is true, so styles for keyCard can mark
                // the chosen card.
                card.BindClass("selected", new Binding("IsSelected"), null);
                card.PointerPressed += OnKeyCardPressed;
                return card;
            });
    }
}
