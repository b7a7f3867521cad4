/*
 * Builds the two-player window entirely in code. InitializeComponent sizes the window, adds inline
 * styles, then calls BuildPlayerColumn with index 0 and index 1 to produce two identical columns.
 * Each column registers its named controls in one shared NameScope under names ending in the
 * index, and InitializeComponent then reads them back into the typed fields. The same click and
 * selection handler methods are attached to the controls of both columns. The styles key on class
 * names such as fileItem, emptyGroup, playActive and dropTarget, while this file itself only adds
 * the panel, groupBox and groupBoxHeader classes.
 */
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using System;
using System.IO;
using System.Linq;
using Avalonia.Input;
using PelbeVel.Controls;

namespace PelbeVel
{
    public partial class PlayerWindow : Window
    {
        /// <summary>
        /// Path-geometry strings that CreateTransportButton passes to Geometry.Parse; their
        /// coordinates are laid out for the 24×24 canvas that holds each icon.
        /// </summary>
        private const string PrevIcon = "M 6 5 L 6 19 L 8 19 L 8 5 Z M 20 5 L 9 12 L 20 19 Z";
        private const string PlayIcon = "M 6 4 L 6 20 L 20 12 Z";
        private const string PauseIcon = "M 6 5 L 6 19 L 10 19 L 10 5 Z M 14 5 L 14 19 L 18 19 L 18 5 Z";
        private const string NextIcon = "M 4 5 L 4 19 L 15 12 Z M 16 5 L 16 19 L 18 19 L 18 5 Z";
        private const string StopIcon = "M 6 6 L 6 18 L 18 18 L 18 6 Z";

        private Grid MainGrid;
        private Border RightColumn;

        /// <summary>
        /// Controls of the left player (index 0), assigned by name lookup in InitializeComponent
        /// rather than at construction.
        /// </summary>
        private TextBlock CurrentTime0;
        private TextBlock RemainingTime0;
        private Button PrevButton0;
        private Button PlayButton0;
        private Button PauseButton0;
        private Button NextButton0;
        private Button StopButton0;
        private ComboBox PlayMode0;
        private TextBlock EndActionLabel0;
        private ComboBox playbackCutLogic0;
        private CustomToggle CustomToggle_SendVideoPGM_0;
        private CustomToggle CustomToggle_PlayVideo_0;
        private Button CreateGroupButton0;
        private Button RemoveGroupButton0;
        private ToggleButton AbcSortToggle0;
        private ItemsControl playGroup0;

        /// <summary>
        /// Controls of the right player (index 1), filled the same way; every name must match the
        /// string BuildPlayerColumn builds with index 1.
        /// </summary>
        private TextBlock CurrentTime1;
        private TextBlock RemainingTime1;
        private Button PrevButton1;
        private Button PlayButton1;
        private Button PauseButton1;
        private Button NextButton1;
        private Button StopButton1;
        private ComboBox PlayMode1;
        private TextBlock EndActionLabel1;
        private ComboBox playbackCutLogic1;
        private CustomToggle CustomToggle_SendVideoPGM_1;
        private CustomToggle CustomToggle_PlayVideo_1;
        private Button CreateGroupButton1;
        private Button RemoveGroupButton1;
        private ToggleButton AbcSortToggle1;
        private ItemsControl playGroup1;

        /// <summary>
        /// Order matters: styles and resources are added before any control exists, both columns
        /// must be built and registered before the Find calls, and the scope is attached and
        /// completed only after every Register call, since a completed NameScope accepts no further
        /// registrations. The two Expander resources repeat the values that the ExpanderHeader
        /// style below also sets.
        /// </summary>
        private void InitializeComponent()
        {
            var scope = new NameScope();

            Title = "Player";
            MinWidth = 550;
            Width = 550;
            MinHeight = 650;
            Height = 650;
            CanResize = true;
            WindowState = WindowState.Normal;

            Resources["ExpanderMinHeight"] = 24d;
            Resources["ExpanderHeaderPadding"] = new Thickness(4, 2, 4, 2);

            AddStyles();

            MainGrid = Register(new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                Margin = new Thickness(10),
                ColumnSpacing = 10
            }, "MainGrid", scope);
            Content = MainGrid;

            var leftColumn = BuildPlayerColumn(0, scope);
            Grid.SetColumn(leftColumn, 0);
            MainGrid.Children.Add(leftColumn);

            RightColumn = Register(BuildPlayerColumn(1, scope), "RightColumn", scope);
            Grid.SetColumn(RightColumn, 1);
            MainGrid.Children.Add(RightColumn);

            CurrentTime0 = scope.Find<TextBlock>("CurrentTime0");
            RemainingTime0 = scope.Find<TextBlock>("RemainingTime0");
            PrevButton0 = scope.Find<Button>("PrevButton0");
            PlayButton0 = scope.Find<Button>("PlayButton0");
            PauseButton0 = scope.Find<Button>("PauseButton0");
            NextButton0 = scope.Find<Button>("NextButton0");
            StopButton0 = scope.Find<Button>("StopButton0");
            PlayMode0 = scope.Find<ComboBox>("PlayMode0");
            EndActionLabel0 = scope.Find<TextBlock>("EndActionLabel0");
            playbackCutLogic0 = scope.Find<ComboBox>("playbackCutLogic0");
            CustomToggle_SendVideoPGM_0 = scope.Find<CustomToggle>("CustomToggle_SendVideoPGM_0");
            CustomToggle_PlayVideo_0 = scope.Find<CustomToggle>("CustomToggle_PlayVideo_0");
            CreateGroupButton0 = scope.Find<Button>("CreateGroupButton0");
            RemoveGroupButton0 = scope.Find<Button>("RemoveGroupButton0");
            AbcSortToggle0 = scope.Find<ToggleButton>("AbcSortToggle0");
            playGroup0 = scope.Find<ItemsControl>("playGroup0");

            CurrentTime1 = scope.Find<TextBlock>("CurrentTime1");
            RemainingTime1 = scope.Find<TextBlock>("RemainingTime1");
            PrevButton1 = scope.Find<Button>("PrevButton1");
            PlayButton1 = scope.Find<Button>("PlayButton1");
            PauseButton1 = scope.Find<Button>("PauseButton1");
            NextButton1 = scope.Find<Button>("NextButton1");
            StopButton1 = scope.Find<Button>("StopButton1");
            PlayMode1 = scope.Find<ComboBox>("PlayMode1");
            EndActionLabel1 = scope.Find<TextBlock>("EndActionLabel1");
            playbackCutLogic1 = scope.Find<ComboBox>("playbackCutLogic1");
            CustomToggle_SendVideoPGM_1 = scope.Find<CustomToggle>("CustomToggle_SendVideoPGM_1");
            CustomToggle_PlayVideo_1 = scope.Find<CustomToggle>("CustomToggle_PlayVideo_1");
            CreateGroupButton1 = scope.Find<Button>("CreateGroupButton1");
            RemoveGroupButton1 = scope.Find<Button>("RemoveGroupButton1");
            AbcSortToggle1 = scope.Find<ToggleButton>("AbcSortToggle1");
            playGroup1 = scope.Find<ItemsControl>("playGroup1");

            NameScope.SetNameScope(this, scope);
            scope.Complete();
        }

        /// <summary>
        /// Styles are applied in the order added, and a later matching style wins. Each
        /// :pointerover variant repeats its base brush so hovering leaves the colour unchanged. For
        /// a fileItem that is selected, active and hovered, the last matching rule is
        /// selected.active, so active colour wins over selected.
        /// </summary>
        private void AddStyles()
        {
            AddStyle(x => x.OfType<Border>().Class("fileItem"),
                (Border.BackgroundProperty, Brush(0xFF1E2637)));
            AddStyle(x => x.OfType<Border>().Class("fileItem").Class(":pointerover"),
                (Border.BackgroundProperty, Brush(0xFF1E2637)));
            AddStyle(x => x.OfType<Border>().Class("fileItem").Class("selected"),
                (Border.BackgroundProperty, Brush(0xFF2D333F)));
            AddStyle(x => x.OfType<Border>().Class("fileItem").Class("selected").Class(":pointerover"),
                (Border.BackgroundProperty, Brush(0xFF2D333F)));
            AddStyle(x => x.OfType<Border>().Class("fileItem").Class("active"),
                (Border.BackgroundProperty, Brush(0xFF6C3745)));
            AddStyle(x => x.OfType<Border>().Class("fileItem").Class("active").Class(":pointerover"),
                (Border.BackgroundProperty, Brush(0xFF6C3745)));
            AddStyle(x => x.OfType<Border>().Class("fileItem").Class("selected").Class("active"),
                (Border.BackgroundProperty, Brush(0xFF6C3745)));

            // Template() selectors reach into parts of the Expander's control template by their
            // template names, so they only take effect when the theme's template uses the names
            // ToggleButtonBackground, ExpanderHeader and PART_ContentPresenter.
            AddStyle(x => x.OfType<Expander>().Class("dropTarget").Template().OfType<Border>().Name("ToggleButtonBackground"),
                (Border.BackgroundProperty, Brush(0xFF2E5E2E)));
            AddStyle(x => x.OfType<Expander>().Class("dropTarget"),
                (TemplatedControl.BorderBrushProperty, Brush(0xFF4CAF50)),
                (TemplatedControl.BorderThicknessProperty, new Thickness(1)));
            AddStyle(x => x.OfType<Expander>().Template().OfType<ToggleButton>().Name("ExpanderHeader"),
                (Layoutable.MinHeightProperty, 24d),
                (TemplatedControl.PaddingProperty, new Thickness(4, 2, 4, 2)));
            AddStyle(x => x.OfType<Expander>().Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                (ContentPresenter.PaddingProperty, new Thickness(0)),
                (Layoutable.MarginProperty, new Thickness(0)));
            // Zero padding on every Expander works together with the zero content presenter
            // padding and margin above to remove all inner spacing.
            AddStyle(x => x.OfType<Expander>(),
                (TemplatedControl.PaddingProperty, new Thickness(0)));

            // The background is set both on the button and on its template's ContentPresenter.
            // Descendant() reaches the icon Path created in CreateTransportButton, so the icon
            // turns white while playActive is present.
            AddStyle(x => x.OfType<Button>().Class("playActive"),
                (TemplatedControl.BackgroundProperty, Brush(0xFF42272E)),
                (TemplatedControl.BorderBrushProperty, Brush(0xFFD97777)),
                (TemplatedControl.BorderThicknessProperty, new Thickness(1)));
            AddStyle(x => x.OfType<Button>().Class("playActive").Template().OfType<ContentPresenter>(),
                (ContentPresenter.BackgroundProperty, Brush(0xFF42272E)));
            AddStyle(x => x.OfType<Button>().Class("playActive").Descendant().OfType<Avalonia.Controls.Shapes.Path>(),
                (Avalonia.Controls.Shapes.Shape.FillProperty, Brush(0xFFFFFFFF)));

            // The base brush has alpha 00, so it is fully transparent but not null, which lets an
            // empty group's border still receive pointer input.
            AddStyle(x => x.OfType<Border>().Class("emptyGroup"),
                (Border.BackgroundProperty, Brush(0x00FFFFFF)));
            AddStyle(x => x.OfType<Border>().Class("emptyGroup").Class(":pointerover"),
                (Border.BackgroundProperty, Brush(0xFF2A2A2A)));
            AddStyle(x => x.OfType<Border>().Class("emptyGroup").Class("selected"),
                (Border.BackgroundProperty, Brush(0xFF3E3E3E)));
            AddStyle(x => x.OfType<Border>().Class("emptyGroup").Class("selected").Class(":pointerover"),
                (Border.BackgroundProperty, Brush(0xFF3E3E3E)));

            // DynamicResourceExtension values are resolved by resource key from the surrounding
            // resource tree at runtime, so BorderSoft and BgPanel must be defined somewhere above
            // this window.
            AddStyle(x => x.OfType<Border>().Class("groupBox"),
                (Border.BorderBrushProperty, new DynamicResourceExtension("BorderSoft")),
                (Border.BorderThicknessProperty, new Thickness(1)),
                (Border.CornerRadiusProperty, new CornerRadius(4)),
                (Decorator.PaddingProperty, new Thickness(8, 12, 8, 8)));
            // The -7 top margin lifts the header text over the top edge of the groupBox border.
            // Its BgPanel background hides the border line behind the text, and the groupBox top
            // padding of 12 keeps the buttons clear of it.
            AddStyle(x => x.OfType<TextBlock>().Class("groupBoxHeader"),
                (TextBlock.FontSizeProperty, 11d),
                (TextBlock.ForegroundProperty, Brush(0xFFAAAAAA)),
                (TextBlock.BackgroundProperty, new DynamicResourceExtension("BgPanel")),
                (TextBlock.PaddingProperty, new Thickness(4, 0, 4, 0)),
                (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top),
                (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                (Layoutable.MarginProperty, new Thickness(14, -7, 0, 0)));
        }

        /// <summary>
        /// The selector function receives null as its starting selector and chains from there. Each
        /// (property, value) tuple becomes one Setter, and the style is appended to the window's
        /// Styles, so call order sets precedence.
        /// </summary>
        private void AddStyle(Func<Selector?, Selector> selector, params (AvaloniaProperty Property, object Value)[] setters)
        {
            var style = new Style(selector);
            foreach (var (property, value) in setters)
            {
                style.Setters.Add(new Setter(property, value));
            }
            Styles.Add(style);
        }

        /// <summary>
        /// Six Auto rows take their natural height and the final star row gives the play-group list
        /// all remaining height. All names get the index suffix, for example index 1 gives
        /// "PlayButton1", so calling this twice with the same index would register a name twice in
        /// one scope.
        /// </summary>
        private Border BuildPlayerColumn(int index, INameScope scope)
        {
            var rows = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,*"),
                RowSpacing = 10
            };

            // Fixed 60-wide side columns keep the title centred no matter how wide the two time
            // texts render.
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("60,*,60") };
            Grid.SetRow(header, 0);
            header.Children.Add(CreateTimeText($"CurrentTime{index}", 0, scope));
            var title = new TextBlock
            {
                Text = $"Player {index + 1}",
                FontWeight = FontWeight.Bold,
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetColumn(title, 1);
            header.Children.Add(title);
            header.Children.Add(CreateTimeText($"RemainingTime{index}", 2, scope));
            rows.Children.Add(header);

            // Five equal columns, with the column indices 0 to 4 passed to CreateTransportButton
            // in button order.
            var transport = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*"),
                ColumnSpacing = 15
            };
            Grid.SetRow(transport, 1);
            transport.Children.Add(CreateTransportButton($"PrevButton{index}", 0, "Previous", PrevIcon, OnPrevClick, scope));
            transport.Children.Add(CreateTransportButton($"PlayButton{index}", 1, "Play", PlayIcon, OnPlayClick, scope));
            transport.Children.Add(CreateTransportButton($"PauseButton{index}", 2, "Pause", PauseIcon, OnPauseClick, scope));
            transport.Children.Add(CreateTransportButton($"NextButton{index}", 3, "Next", NextIcon, OnNextClick, scope));
            transport.Children.Add(CreateTransportButton($"StopButton{index}", 4, "Stop", StopIcon, OnStopClick, scope));
            rows.Children.Add(transport);

            var playMode = Register(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }, $"PlayMode{index}", scope);
            // The same OnPlayModeChanged handler is attached to both columns' combo boxes.
            playMode.SelectionChanged += OnPlayModeChanged;
            rows.Children.Add(CreateOptionRow(2, CreateLabel("Mode"), playMode));

            // Unlike the Mode label, this label is registered by name so it can be reached through
            // the EndActionLabel fields.
            var endActionLabel = Register(CreateLabel("End Action"), $"EndActionLabel{index}", scope);
            var cutLogic = Register(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }, $"playbackCutLogic{index}", scope);
            cutLogic.SelectionChanged += OnCutLogicChanged;
            rows.Children.Add(CreateOptionRow(3, endActionLabel, cutLogic));

            var toggles = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                ColumnSpacing = 8
            };
            Grid.SetRow(toggles, 4);
            // Default states: Send to PGM starts off and Play after click starts on.
            toggles.Children.Add(CreateToggleOption(0, "Send to PGM", $"CustomToggle_SendVideoPGM_{index}", false, scope));
            toggles.Children.Add(CreateToggleOption(1, "Play after click", $"CustomToggle_PlayVideo_{index}", true, scope));
            rows.Children.Add(toggles);

            var groupButtons = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*,*"),
                ColumnSpacing = 6
            };
            var createGroup = Register(CreateGroupButton<Button>("Create"), $"CreateGroupButton{index}", scope);
            createGroup.Click += OnCreateGroupClick;
            Grid.SetColumn(createGroup, 0);
            groupButtons.Children.Add(createGroup);
            var removeGroup = Register(CreateGroupButton<Button>("Remove"), $"RemoveGroupButton{index}", scope);
            removeGroup.Click += OnRemoveGroupClick;
            Grid.SetColumn(removeGroup, 1);
            groupButtons.Children.Add(removeGroup);
            var sortToggle = Register(CreateGroupButton<ToggleButton>("Sort A–Z"), $"AbcSortToggle{index}", scope);
            // IsCheckedChanged is raised on any change of IsChecked, including changes made from
            // code, not only on user clicks.
            sortToggle.IsCheckedChanged += OnAbcSortToggled;
            Grid.SetColumn(sortToggle, 2);
            groupButtons.Children.Add(sortToggle);

            // The box and its header share the single cell of the group grid. The header is added
            // second so it draws on top of the border.
            var groupBox = new Border { Child = groupButtons };
            groupBox.Classes.Add("groupBox");
            var groupHeader = new TextBlock { Text = "Group" };
            groupHeader.Classes.Add("groupBoxHeader");
            var group = new Grid { Margin = new Thickness(0, 5, 0, 0) };
            Grid.SetRow(group, 5);
            group.Children.Add(groupBox);
            group.Children.Add(groupHeader);
            rows.Children.Add(group);

            var playGroup = Register(new ItemsControl { HorizontalAlignment = HorizontalAlignment.Stretch }, $"playGroup{index}", scope);
            // Disabling horizontal scrolling constrains the list items to the column width, and
            // vertical scrolling appears only when the list overflows the last row.
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = playGroup
            };
            Grid.SetRow(scroll, 6);
            rows.Children.Add(scroll);

            // A MinWidth of 230 per column fits the window minimum: 2 × 230 + 10 column spacing +
            // 2 × 10 grid margin = 490, which is below the 550 MinWidth.
            var column = new Border
            {
                MinWidth = 230,
                Padding = new Thickness(10),
                Child = rows
            };
            // No style in this file targets the panel class.
            column.Classes.Add("panel");
            return column;
        }

        /// <summary>
        /// Starts at a zero placeholder, left-aligned within its 60-wide header column.
        /// </summary>
        private static TextBlock CreateTimeText(string name, int column, INameScope scope)
        {
            var text = Register(new TextBlock
            {
                Text = "00:00:00",
                FontSize = 14,
                Foreground = Brush(0xFFAAAAAA),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            }, name, scope);
            Grid.SetColumn(text, column);
            return text;
        }

        /// <summary>
        /// The 24×24 canvas gives the path its coordinate box, and the Viewbox scales it uniformly
        /// down to 14×14, a factor of 14/24. The caller's handler is attached directly to Click,
        /// and the tooltip is plain text.
        /// </summary>
        private static Button CreateTransportButton(string name, int column, string tip, string icon, EventHandler<RoutedEventArgs> onClick, INameScope scope)
        {
            var path = new Avalonia.Controls.Shapes.Path
            {
                Fill = Brush(0xFFF8F8FF),
                Data = Geometry.Parse(icon)
            };
            var canvas = new Canvas { Width = 24, Height = 24 };
            canvas.Children.Add(path);

            var button = Register(new Button
            {
                Height = 24,
                MinHeight = 24,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Content = new Viewbox
                {
                    Width = 14,
                    Height = 14,
                    Stretch = Stretch.Uniform,
                    Child = canvas
                }
            }, name, scope);
            Grid.SetColumn(button, column);
            ToolTip.SetTip(button, tip);
            button.Click += onClick;
            return button;
        }

        /// <summary>
        /// A fixed width of 80 makes the combo boxes in both option rows start at the same
        /// horizontal position.
        /// </summary>
        private static TextBlock CreateLabel(string text)
        {
            return new TextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center,
                Width = 80,
                Foreground = Brush(0xFFAAAAAA)
            };
        }

        /// <summary>
        /// The label sits in the Auto column at its fixed width, and the combo box stretches across
        /// the rest.
        /// </summary>
        private static Grid CreateOptionRow(int row, TextBlock label, ComboBox comboBox)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 8
            };
            Grid.SetRow(grid, row);
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);
            Grid.SetColumn(comboBox, 1);
            grid.Children.Add(comboBox);
            return grid;
        }

        private static StackPanel CreateToggleOption(int column, string text, string toggleName, bool isChecked, INameScope scope)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(panel, column);
            panel.Children.Add(new TextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
                Foreground = Brush(0xFFAAAAAA)
            });
            // The toggle is registered and given its initial state before it joins the panel, so
            // it is added to the visual tree already checked or unchecked.
            var toggle = Register(new CustomToggle(), toggleName, scope);
            toggle.IsChecked = isChecked;
            panel.Children.Add(toggle);
            return panel;
        }

        /// <summary>
        /// The new() constraint lets Button and ToggleButton share one sizing and alignment setup.
        /// Content is plain text.
        /// </summary>
        private static T CreateGroupButton<T>(string content) where T : ContentControl, new()
        {
            return new T
            {
                Height = 24,
                MinHeight = 24,
                Content = content,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
        }

        /// <summary>
        /// Sets Name and registers the element under that same name, then returns the element so
        /// calls can wrap a constructor inline. Registering a different element under a name
        /// already used in the scope throws.
        /// </summary>
        private static T Register<T>(T element, string name, INameScope scope) where T : StyledElement
        {
            element.Name = name;
            scope.Register(name, element);
            return element;
        }

        /// <summary>
        /// The uint is read as ARGB, with alpha in the top byte, so 0xFF… values are opaque.
        /// </summary>
        private static IBrush Brush(uint argb)
        {
            return new ImmutableSolidColorBrush(argb);
        }
    }
}
