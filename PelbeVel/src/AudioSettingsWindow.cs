/*
 * Builds the audio settings window's whole visual tree in code. InitializeComponent sets the
 * window properties, adds styles and a row-template resource, then puts a header above a tab strip
 * on the left edge. Each tab holds a block made by one of the Create*Content factories. Every
 * control binds by path to the window's DataContext, so these methods hold no channel state of
 * their own. Tabs show or hide through the IsInput or IsPgm flags. Copy buttons carry their block
 * path in Tag, and OnCopyFromClick and OnCopyToClick read it from there.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using FlashCap;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using QRCoder;
using ValsaRo;
using PelbeVel.Controls;

namespace PelbeVel
{
    // ==================== Audio Settings Window ====================
    // Block editor for the selected channel: one tab per effect block (Channel / Low Cut / De-esser / Gate /
    // Compressor / Equalizer / Limiter), each with an enable switch, its parameter rows and copy-from/copy-to buttons.
    public partial class AudioSettingsWindow : Window
    {
        // Named parts the code above registers in the name scope and ShowChannel switches between.
        private TabControl BlocksTabControl;
        private TabItem ChannelTab;
        private TabItem LimiterTab;

        /// <summary>
        /// Assembles the window: a header with the channel label and master effects switch, docked
        /// above a bordered TabControl with seven block tabs. The ParamRowTemplate resource must be
        /// added before any tab is built, because CreateParamList looks it up while the tabs are
        /// being created. The equalizer block's local Width of NaN overrides the 460 width set by
        /// the "block" style, so that tab sizes to its content. The name scope is attached and
        /// completed last, after BlocksTabControl, ChannelTab and LimiterTab are registered.
        /// </summary>
        private void InitializeComponent()
        {
            var nameScope = new NameScope();

            Grid.SetIsSharedSizeScope(this, true);
            Title = "Audio settings";
            SizeToContent = SizeToContent.WidthAndHeight;
            CanResize = false;
            Background = new ImmutableSolidColorBrush(0xFF1E1E1E);

            AddStyles();
            Resources.Add("ParamRowTemplate", new FuncDataTemplate<object>((_, _) => new AudioParamRow()));

            // Header: channel name and master switch for all effects
            var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };

            var channelLabel = new TextBlock
            {
                FontSize = 16,
                FontWeight = FontWeight.SemiBold,
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                VerticalAlignment = VerticalAlignment.Center
            };
            channelLabel.Bind(TextBlock.TextProperty, new Binding("ChannelLabel"));
            headerGrid.Children.Add(AtColumn(channelLabel, 0));

            var effectsLabel = CreateRowLabel("Effects");
            effectsLabel.Margin = new Thickness(0, 0, 10, 0);
            effectsLabel.Bind(Visual.IsVisibleProperty, new Binding("IsInput"));
            headerGrid.Children.Add(AtColumn(effectsLabel, 1));

            var effectsToggle = CreateToggle("Effects.Enable.IsOn");
            effectsToggle.Bind(Visual.IsVisibleProperty, new Binding("IsInput"));
            ToolTip.SetTip(effectsToggle, "All effects of this channel on/off");
            headerGrid.Children.Add(AtColumn(effectsToggle, 2));

            var headerBorder = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF151922),
                Padding = new Thickness(14, 8, 14, 8),
                Child = headerGrid
            };
            DockPanel.SetDock(headerBorder, Dock.Top);

            // Effect blocks
            var tabs = new TabControl
            {
                Name = "BlocksTabControl",
                TabStripPlacement = Dock.Left,
                Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                Padding = new Thickness(0, 0, 0, 0)
            };
            nameScope.Register("BlocksTabControl", tabs);
            BlocksTabControl = tabs;

            var channelTab = CreateTab("Channel", "IsInput", CreateBlock(CreateChannelContent()));
            channelTab.Name = "ChannelTab";
            nameScope.Register("ChannelTab", channelTab);
            ChannelTab = channelTab;
            tabs.Items.Add(channelTab);

            tabs.Items.Add(CreateTab("Low Cut", "IsInput", CreateBlock(CreateLowCutContent())));
            tabs.Items.Add(CreateTab("De-esser", "IsInput", CreateBlock(CreateParamBlockContent("DeEsser"))));
            tabs.Items.Add(CreateTab("Gate", "IsInput", CreateBlock(CreateParamBlockContent("Gate"))));
            tabs.Items.Add(CreateTab("Compressor", "IsInput", CreateBlock(CreateCompressorContent())));

            var equalizerBlock = CreateBlock(CreateEqualizerContent());
            equalizerBlock.Width = double.NaN;
            tabs.Items.Add(CreateTab("Equalizer", "IsInput", equalizerBlock));

            var limiterTab = CreateTab("Limiter", "IsPgm", CreateBlock(CreateLimiterContent()));
            limiterTab.Name = "LimiterTab";
            nameScope.Register("LimiterTab", limiterTab);
            LimiterTab = limiterTab;
            tabs.Items.Add(limiterTab);

            var bodyBorder = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF151922),
                Child = tabs
            };

            Content = new DockPanel { Children = { headerBorder, bodyBorder } };

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Registers window-level styles for the tab strip and for the classes the factories assign
        /// ("block", "chevron", "copy", "rowLabel"). The class names here must match the strings
        /// passed to Classes.Add elsewhere.
        /// </summary>
        private void AddStyles()
        {
            // Removes the TabControl's border so the body border's background meets the tab strip
            // directly.
            Styles.Add(new Style(x => x.OfType<TabControl>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0))
                }
            });

            // Base look for every tab header: dark background, light grey text, and a minimum
            // height of 35 so the left strip has even rows.
            Styles.Add(new Style(x => x.OfType<TabItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 0, 10, 0)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF151922)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFCCCCCC)),
                    new Setter(TemplatedControl.FontSizeProperty, 15d),
                    new Setter(Layoutable.MinHeightProperty, 35d)
                }
            });

            // The leading colon makes this a pseudo-class selector, so it applies while the
            // pointer is over a tab.
            Styles.Add(new Style(x => x.OfType<TabItem>().Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF101010))
                }
            });

            // The selected tab gets a lighter background and white text, and this wins over the
            // pointer-over style.
            Styles.Add(new Style(x => x.OfType<TabItem>().Class(":selected"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF333333)),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF))
                }
            });

            // Gives every block a fixed width of 460 and a minimum height of 300, so switching
            // tabs does not resize the window; the window uses SizeToContent and cannot be
            // resized.
            Styles.Add(new Style(x => x.OfType<Border>().Class("block"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFF0F131E)),
                    new Setter(Decorator.PaddingProperty, new Thickness(16, 12, 16, 12)),
                    new Setter(Layoutable.WidthProperty, 460d),
                    new Setter(Layoutable.MinHeightProperty, 300d)
                }
            });

            // A filled downward triangle, 8 by 5 in path units, scaled uniformly into a 7 by 4.4
            // box next to the copy button text.
            Styles.Add(new Style(x => x.OfType<Avalonia.Controls.Shapes.Path>().Class("chevron"))
            {
                Setters =
                {
                    new Setter(Avalonia.Controls.Shapes.Path.DataProperty, Geometry.Parse("M0 0 L8 0 L4 5 Z")),
                    new Setter(Avalonia.Controls.Shapes.Shape.FillProperty, new ImmutableSolidColorBrush(0xFFD3D3D3)),
                    new Setter(Layoutable.WidthProperty, 7d),
                    new Setter(Layoutable.HeightProperty, 4.4),
                    new Setter(Avalonia.Controls.Shapes.Shape.StretchProperty, Stretch.Uniform),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            });

            // Small copy buttons that are skipped by Tab-key navigation, so keyboard focus moves
            // between parameter controls only.
            Styles.Add(new Style(x => x.OfType<Button>().Class("copy"))
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 24d),
                    new Setter(Layoutable.MinHeightProperty, 0d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 0, 8, 0)),
                    new Setter(TemplatedControl.FontSizeProperty, 11d),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(InputElement.IsTabStopProperty, false)
                }
            });

            // Shared look for row captions; CreateRowLabel applies this class.
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("rowLabel"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 14d),
                    new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            });
        }

        /// <summary>
        /// Channel tab: copy buttons, mic type and the Input and Delay rows sit in a section shown
        /// only while IsMic is true. Panning sits outside that section, so it stays visible for
        /// every channel that shows this tab.
        /// </summary>
        private StackPanel CreateChannelContent()
        {
            var micSection = new StackPanel { Spacing = 6 };
            micSection.Bind(Visual.IsVisibleProperty, new Binding("IsMic"));

            // The copy buttons sit inside the mic section, so they are hidden together with it.
            var copyButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(0, 0, 0, 6)
            };
            // The tag "Channel" is the value the copy handlers receive to identify this block.
            copyButtons.Children.Add(CreateCopyButton("Copy from", "Channel", OnCopyFromClick));
            copyButtons.Children.Add(CreateCopyButton("Copy to", "Channel", OnCopyToClick));
            micSection.Children.Add(copyButtons);

            var micTypeRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 0, 0, 6)
            };
            micTypeRow.Children.Add(AtColumn(CreateRowLabel("Mic Type"), 0));
            var micTypeBox = new ComboBox { Width = 160 };
            micTypeBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("MicTypes"));
            // Two-way binding on SelectedIndex, so picking an entry writes its position in
            // MicTypes back to MicTypeIndex.
            micTypeBox.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("MicTypeIndex") { Mode = BindingMode.TwoWay });
            micTypeRow.Children.Add(AtColumn(micTypeBox, 1));
            micSection.Children.Add(micTypeRow);

            // Each row binds to one element of a Parameters collection; here element 0 of Input
            // and, on the next line, element 0 of Delay.
            micSection.Children.Add(CreateParamRow("Input.Parameters[0]"));
            micSection.Children.Add(CreateParamRow("Delay.Parameters[0]"));

            var content = new StackPanel { Spacing = 6 };
            content.Children.Add(micSection);
            // Added after micSection, so panning always appears below the mic controls.
            content.Children.Add(CreateParamRow("Panning.Parameters[0]"));
            return content;
        }

        /// <summary>
        /// Low-cut tab: parameter 0 is shown as a normal row, and parameter 1 is shown as a fixed
        /// four-choice slope list.
        /// </summary>
        private StackPanel CreateLowCutContent()
        {
            var content = new StackPanel { Spacing = 6 };
            content.Children.Add(CreateBlockHeader("LowCut", "LowCut.Enable.IsOn"));
            content.Children.Add(CreateParamRow("LowCut.Parameters[0]"));

            var slopeRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 4, 0, 0)
            };
            slopeRow.Children.Add(AtColumn(CreateRowLabel("Slope"), 0));
            var slopeBox = new ComboBox { Width = 118 };
            // The slope is stored as an index into the item order below; for example, ChoiceIndex
            // 2 selects "18 dB/oct", and picking "6 dB/oct" writes 0.
            slopeBox.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("LowCut.Parameters[1].ChoiceIndex") { Mode = BindingMode.TwoWay });
            slopeBox.Items.Add(new ComboBoxItem { Content = "6 dB/oct" });
            slopeBox.Items.Add(new ComboBoxItem { Content = "12 dB/oct" });
            slopeBox.Items.Add(new ComboBoxItem { Content = "18 dB/oct" });
            slopeBox.Items.Add(new ComboBoxItem { Content = "24 dB/oct" });
            slopeRow.Children.Add(AtColumn(slopeBox, 1));
            content.Children.Add(slopeRow);
            return content;
        }

        /// <summary>
        /// Generic block made from one path that is used three ways: for "Gate", the copy tag is
        /// "Gate", the switch binds to Gate.Enable.IsOn and the rows come from Gate.Parameters.
        /// </summary>
        private StackPanel CreateParamBlockContent(string blockPath)
        {
            var content = new StackPanel { Spacing = 6 };
            content.Children.Add(CreateBlockHeader(blockPath, blockPath + ".Enable.IsOn"));
            content.Children.Add(CreateParamList(blockPath + ".Parameters"));
            return content;
        }

        /// <summary>
        /// Reuses the generic block for the compressor's parameter rows and then adds the curve
        /// editor and a usage hint beneath them.
        /// </summary>
        private StackPanel CreateCompressorContent()
        {
            var content = CreateParamBlockContent("Compressor");

            var curve = new CompressorCurveControl
            {
                Height = 200,
                Margin = new Thickness(0, 6, 0, 0)
            };
            // The curve's DataContext is the Compressor object itself rather than the window's
            // model, so the control works relative to that block.
            curve.Bind(StyledElement.DataContextProperty, new Binding("Compressor"));
            content.Children.Add(curve);

            content.Children.Add(CreateHint("Drag the orange point: threshold / gain  ·  Drag the blue point: ratio"));
            return content;
        }

        /// <summary>
        /// Equalizer tab: one header, three band panels side by side, then the curve editor.
        /// </summary>
        private StackPanel CreateEqualizerContent()
        {
            var content = new StackPanel { Spacing = 6 };
            content.Children.Add(CreateBlockHeader("Equalizer", "Equalizer.Enable.IsOn"));

            var bands = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            bands.Children.Add(CreateEqBand("Low", "EqLow"));
            bands.Children.Add(CreateEqBand("Mid", "EqMid"));
            bands.Children.Add(CreateEqBand("High", "EqHigh"));
            content.Children.Add(bands);

            // No DataContext is bound here, so the curve inherits the window's DataContext.
            content.Children.Add(new EqCurveControl
            {
                Height = 240,
                Margin = new Thickness(0, 6, 0, 0)
            });

            content.Children.Add(CreateHint("Drag a point: frequency / gain  ·  Mouse wheel over a point: Q  ·  Double-click: 0 dB"));
            return content;
        }

        /// <summary>
        /// Limiter tab: an enable row and the parameter list, with no copy buttons, unlike the
        /// other blocks.
        /// </summary>
        private StackPanel CreateLimiterContent()
        {
            var enableRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 0, 0, 6)
            };
            enableRow.Children.Add(AtColumn(CreateRowLabel("Enable"), 0));
            enableRow.Children.Add(AtColumn(CreateToggle("Limiter.Enable.IsOn"), 1));

            var content = new StackPanel { Spacing = 6 };
            content.Children.Add(enableRow);
            content.Children.Add(CreateParamList("Limiter.Parameters"));
            return content;
        }

        /// <summary>
        /// One equalizer band: a bold title with its own switch bound to bandPath.Enable.IsOn,
        /// above the rows from bandPath.Parameters.
        /// </summary>
        private Border CreateEqBand(string title, string bandPath)
        {
            var titleRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 0, 0, 4)
            };
            var titleLabel = CreateRowLabel(title);
            titleLabel.FontWeight = FontWeight.SemiBold;
            titleRow.Children.Add(AtColumn(titleLabel, 0));
            titleRow.Children.Add(AtColumn(CreateToggle(bandPath + ".Enable.IsOn"), 1));

            var content = new StackPanel { Spacing = 6 };
            content.Children.Add(titleRow);
            content.Children.Add(CreateParamList(bandPath + ".Parameters"));

            // Three bands at width 290 plus two gaps of 12 need 894 units, more than the 460 block
            // width, which is why the equalizer block's width is cleared.
            var panel = new Border
            {
                Width = 290,
                Padding = new Thickness(10, 8, 10, 8),
                Child = content
            };
            panel.Classes.Add("panel");
            return panel;
        }

        /// <summary>
        /// Header row for a block. In the column string "Auto,6,Auto,*,Auto,Auto", column 1 is a
        /// fixed 6-unit gap between the copy buttons, and the star column 3 pushes the Enable label
        /// and switch to the right edge.
        /// </summary>
        private Grid CreateBlockHeader(string tag, string enablePath)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,6,Auto,*,Auto,Auto"),
                Margin = new Thickness(0, 0, 0, 6)
            };
            grid.Children.Add(AtColumn(CreateCopyButton("Copy from", tag, OnCopyFromClick), 0));
            grid.Children.Add(AtColumn(CreateCopyButton("Copy to", tag, OnCopyToClick), 2));

            var enableLabel = CreateRowLabel("Enable");
            enableLabel.Margin = new Thickness(0, 0, 10, 0);
            grid.Children.Add(AtColumn(enableLabel, 4));

            grid.Children.Add(AtColumn(CreateToggle(enablePath), 5));
            return grid;
        }

        /// <summary>
        /// Builds a copy button with a caption and chevron and wires the given handler. The tag
        /// string is the block path the handler reads from the sender.
        /// </summary>
        private static Button CreateCopyButton(string text, string tag, EventHandler<RoutedEventArgs> onClick)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            var chevron = new Avalonia.Controls.Shapes.Path();
            chevron.Classes.Add("chevron");
            content.Children.Add(chevron);

            var button = new Button { Tag = tag, Content = content };
            button.Classes.Add("copy");
            button.Click += onClick;
            return button;
        }

        /// <summary>
        /// Binds the toggle two-way, so flipping it writes back to the IsOn path. The 18-high
        /// Viewbox scales the toggle uniformly to fit the rows.
        /// </summary>
        private static Viewbox CreateToggle(string isOnPath)
        {
            var toggle = new CustomToggle();
            toggle.Bind(CustomToggle.IsCheckedProperty, new Binding(isOnPath) { Mode = BindingMode.TwoWay });
            return new Viewbox { Height = 18, Stretch = Stretch.Uniform, Child = toggle };
        }

        private static TextBlock CreateRowLabel(string text)
        {
            var label = new TextBlock { Text = text };
            label.Classes.Add("rowLabel");
            return label;
        }

        private static TextBlock CreateHint(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 10,
                Foreground = new ImmutableSolidColorBrush(0xFF7A8499),
                HorizontalAlignment = HorizontalAlignment.Right
            };
        }

        /// <summary>
        /// Binding DataContext to a single parameter path makes the row see that one parameter
        /// object instead of the whole model.
        /// </summary>
        private static AudioParamRow CreateParamRow(string parameterPath)
        {
            var row = new AudioParamRow();
            row.Bind(StyledElement.DataContextProperty, new Binding(parameterPath));
            return row;
        }

        /// <summary>
        /// Instance method because FindResource searches upward from this window. If the template
        /// resource is missing, the as-cast gives null.
        /// </summary>
        private ItemsControl CreateParamList(string parametersPath)
        {
            var list = new ItemsControl { ItemTemplate = this.FindResource("ParamRowTemplate") as IDataTemplate };
            list.Bind(ItemsControl.ItemsSourceProperty, new Binding(parametersPath));
            return list;
        }

        /// <summary>
        /// Wraps content in a Border with the "block" class so the block style applies.
        /// </summary>
        private static Border CreateBlock(Control content)
        {
            var block = new Border { Child = content };
            block.Classes.Add("block");
            return block;
        }

        /// <summary>
        /// Binds each tab's visibility to a boolean path: "IsInput" for the effect tabs and "IsPgm"
        /// for the limiter.
        /// </summary>
        private static TabItem CreateTab(string header, string visibilityPath, Border block)
        {
            var tab = new TabItem { Header = header, Content = block };
            tab.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
            return tab;
        }

        /// <summary>
        /// Returns the same control after setting its column, so it can be placed inline inside
        /// Children.Add calls.
        /// </summary>
        private static T AtColumn<T>(T control, int column) where T : Control
        {
            Grid.SetColumn(control, column);
            return control;
        }
    }
}
