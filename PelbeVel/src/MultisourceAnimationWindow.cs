/*
 * The "MS Anim" window over MultiSourceAnimationService: a numbered list of stored multi-source
 * layouts shown as cards with a small preview of the four windows. Store adds the device's current
 * layout (refused past the licence limit), Update re-reads it into the selected entry, Apply sends
 * the selected entry at once and Animate moves the device to it over the set duration; the list
 * is imported from and exported to a .vumsanimlist file. The service's events redraw the list, the
 * active/animating markers and the status line.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace PelbeVel;

/// <summary>
/// Window listing the multi-source animation presets.
/// </summary>
public class MultisourceAnimationWindow : Window
{
    private const double PreviewWidth = 144, PreviewHeight = 81;
    private static readonly IBrush[] WindowBrushes =
    {
        new SolidColorBrush(Color.Parse("#C07C363D")), new SolidColorBrush(Color.Parse("#C08E9045")),
        new SolidColorBrush(Color.Parse("#C0476448")), new SolidColorBrush(Color.Parse("#C0404477"))
    };
    private static readonly FilePickerFileType ListFileType = new("VU MultiSource animation list") { Patterns = new[] { "*.vumsanimlist" } };

    private readonly WrapPanel _cards = new() { Orientation = Orientation.Horizontal };
    private readonly TextBlock _status = new() { Foreground = Brushes.Gray, TextTrimming = TextTrimming.CharacterEllipsis };
    /// <summary>
    /// The entry the toolbar buttons act on, held by reference. While it is null, Update, Remove,
    /// Apply and Animate do nothing. RebuildCards clears it once the entry is no longer in the
    /// service's list.
    /// </summary>
    private AnimationPresetItem? _selected;

    /// <summary>
    /// Hands the bridge and view model to the service, so its sends go to the connected device.
    /// </summary>
    public MultisourceAnimationWindow(GoStreamCommandBridge commandBridge, MainViewModel viewModel)
    {
        // This runs before any other service call in the constructor, so the first card build and
        // the active-entry check below already see the bridge and view model.
        MultiSourceAnimationService.Initialize(commandBridge, viewModel);

        Title = "MultiSource Animation";
        Width = 700;
        Height = 460;
        MinWidth = 520;
        MinHeight = 300;

        // The stored duration is clamped only for display. For example, a stored 5000 shows as
        // 3000, but MainWindow.AnimationDuration keeps 5000 until the user changes the value.
        var duration = new NumericUpDown
        {
            Minimum = 100, Maximum = 3000, Increment = 100, FormatString = "F0", Width = 130,
            Value = Math.Clamp(MainWindow.AnimationDuration, 100, 3000)
        };
        // Value is a nullable decimal and becomes null when the field is cleared, which writes
        // 600. Increment and the F0 format keep it whole, so the int cast drops nothing.
        duration.ValueChanged += (_, _) => MainWindow.AnimationDuration = (int)(duration.Value ?? 600);
        var sources = new CheckBox { Content = "Sources", IsChecked = MultiSourceAnimationService.IncludeSourceValues };
        ToolTip.SetTip(sources, "Also send the window sources, fill source and placement");
        // Only a definite tick counts as true; an unchecked or null state writes false.
        sources.IsCheckedChanged += (_, _) => MultiSourceAnimationService.IncludeSourceValues = sources.IsChecked == true;

        var toolbar = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8) };
        toolbar.Children.Add(ToolButton("Store current", "StoreButton", OnStoreClick));
        toolbar.Children.Add(ToolButton("Update", "UpdateButton", OnUpdateClick));
        toolbar.Children.Add(ToolButton("Remove", "RemoveButton", OnRemoveClick));
        toolbar.Children.Add(ToolButton("Apply", "ApplyButton", OnApplyClick));
        toolbar.Children.Add(ToolButton("Animate", "AnimateButton", OnAnimateClick));
        toolbar.Children.Add(new TextBlock { Text = "Duration (ms)", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) });
        toolbar.Children.Add(duration);
        toolbar.Children.Add(sources);
        toolbar.Children.Add(ToolButton("Import…", "ImportButton", OnImportClick));
        toolbar.Children.Add(ToolButton("Export…", "ExportButton", OnExportClick));

        // The toolbar and status line are docked first, so the ScrollViewer, added last, fills the
        // remaining space.
        var root = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(_status, Dock.Bottom);
        _status.Margin = new Thickness(8, 4);
        root.Children.Add(toolbar);
        root.Children.Add(_status);
        root.Children.Add(new ScrollViewer { Content = _cards, Margin = new Thickness(8, 0) });
        Content = root;

        // The service raises its events from worker threads, so each handler is posted.
        void OnStatus(string text) => Dispatcher.UIThread.Post(() => _status.Text = text);
        // These are local functions rather than inline lambdas, so the same delegate instances can
        // be removed in Closed. OnMarkers serves both marker events.
        void OnPresets() => Dispatcher.UIThread.Post(RebuildCards);
        void OnMarkers() => Dispatcher.UIThread.Post(UpdateMarkers);
        MultiSourceAnimationService.StatusChanged += OnStatus;
        MultiSourceAnimationService.PresetsChanged += OnPresets;
        MultiSourceAnimationService.ActivePresetChanged += OnMarkers;
        MultiSourceAnimationService.AnimatingPresetChanged += OnMarkers;
        // The service's events are reached through the type, so they outlive this window.
        // Unsubscribing on close stops them from keeping the closed window alive or posting
        // redraws to it.
        Closed += (_, _) =>
        {
            MultiSourceAnimationService.StatusChanged -= OnStatus;
            MultiSourceAnimationService.PresetsChanged -= OnPresets;
            MultiSourceAnimationService.ActivePresetChanged -= OnMarkers;
            MultiSourceAnimationService.AnimatingPresetChanged -= OnMarkers;
        };

        // The current list is drawn at once instead of waiting for the first PresetsChanged.
        RebuildCards();
        MultiSourceAnimationService.ScheduleActivePresetCheck();
    }

    private Button ToolButton(string text, string name, EventHandler<RoutedEventArgs> onClick)
    {
        // The right and bottom margins space the buttons apart, including when the WrapPanel wraps
        // them onto a second row.
        var button = new Button { Content = text, Name = name, Margin = new Thickness(0, 0, 6, 4) };
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// Adds the device's current layout as a new entry, then reads the device once more so the
    /// entry holds its latest values.
    /// </summary>
    private async void OnStoreClick(object? sender, RoutedEventArgs e)
    {
        // The snapshot is taken before the add. If AddPreset returns false, the selection stays as
        // it was and nothing is refreshed.
        var item = new AnimationPresetItem { Preset = MultiSourceStateMonitor.GetSnapshot() };
        if (!MultiSourceAnimationService.AddPreset(item)) return;
        // The new entry is selected before the await, so the redraw that follows outlines it.
        _selected = item;
        await MultiSourceAnimationService.RefreshAsync(item);
        // This is raised only after RefreshAsync completes, so the rebuilt card preview shows the
        // refreshed values.
        MultiSourceAnimationService.NotifyListChanged();
    }

    private async void OnUpdateClick(object? sender, RoutedEventArgs e)
    {
        if (_selected == null) return;
        await MultiSourceAnimationService.RefreshAsync(_selected);
        MultiSourceAnimationService.NotifyListChanged();
    }

    private void OnRemoveClick(object? sender, RoutedEventArgs e)
    {
        // Remove returns false when the entry is no longer in the list. In that case the list is
        // not marked dirty and no redraw is requested.
        if (_selected == null || !MultiSourceAnimationService.Presets.Remove(_selected)) return;
        _selected = null;
        // The list is marked dirty before the redraw notice is raised.
        MultiSourceAnimationService.MarkDirty();
        MultiSourceAnimationService.NotifyListChanged();
    }

    private async void OnApplyClick(object? sender, RoutedEventArgs e)
    {
        if (_selected != null) await MultiSourceAnimationService.ApplyAsync(_selected);
    }

    private async void OnAnimateClick(object? sender, RoutedEventArgs e)
    {
        if (_selected != null) await MultiSourceAnimationService.AnimateToAsync(_selected);
    }

    private async void OnImportClick(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import animation list",
            AllowMultiple = false,
            FileTypeFilter = new[] { ListFileType }
        });
        // A cancelled picker returns no files, and TryGetLocalPath gives null for a location
        // without a local path. Either way the current list is left untouched.
        var path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        if (path == null) return;
        // The selection is cleared before loading, so no button acts on the previously selected
        // entry after the import.
        _selected = null;
        MultiSourceAnimationService.LoadListFromFile(path);
        // The loaded entries are checked against the device again so the left marker can follow
        // the new list.
        MultiSourceAnimationService.ScheduleActivePresetCheck();
    }

    private async void OnExportClick(object? sender, RoutedEventArgs e)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export animation list",
            DefaultExtension = "vumsanimlist",
            FileTypeChoices = new[] { ListFileType },
            SuggestedFileName = "MultiSourceAnimation"
        });
        // A null file means the save dialog was cancelled.
        var path = file?.TryGetLocalPath();
        if (path == null) return;
        try
        {
            // The list is serialized through the AppJsonContext type info and written
            // synchronously.
            File.WriteAllText(path, JsonSerializer.Serialize(MultiSourceAnimationService.BuildList(), AppJsonContext.Default.AnimationPresetList));
            // MarkSaved and the remembered path are set only after the write succeeds. On an
            // exception neither runs and only the status line changes.
            MultiSourceAnimationService.MarkSaved();
            MainWindow.AnimationListPath = path;
            _status.Text = $"{MultiSourceAnimationService.Presets.Count} preset(s) exported.";
        }
        catch (Exception ex)
        {
            _status.Text = "Export error: " + ex.Message;
        }
    }

    /// <summary>
    /// Builds one card per entry, numbered from 1; a click selects it and a double click animates
    /// to it.
    /// </summary>
    private void RebuildCards()
    {
        _cards.Children.Clear();
        // The list is copied first so the loop works on a fixed snapshot.
        var presets = MultiSourceAnimationService.Presets.ToArray();
        if (_selected != null && !presets.Contains(_selected)) _selected = null;
        for (int i = 0; i < presets.Length; i++)
        {
            var item = presets[i];
            // Each card's controls are stored on its entry, so UpdateMarkers can reach them
            // without a rebuild. Every rebuild replaces them with new ones.
            item.PreviewCanvas = BuildPreview(item.Preset);
            // Both markers start hidden; UpdateMarkers at the end of the rebuild decides which of
            // them show.
            item.MarkerLeft = new Border { Width = 4, Background = Brushes.LimeGreen, IsVisible = false };
            item.MarkerRight = new Border { Width = 4, Background = Brushes.Orange, IsVisible = false };
            var text = new StackPanel
            {
                Margin = new Thickness(6),
                Spacing = 4,
                Children =
                {
                    new TextBlock { Text = $"{i + 1}. {item.DisplayName}", FontWeight = FontWeight.Bold },
                    item.PreviewCanvas
                }
            };
            // The markers dock to the card's edges and the text panel, added last, fills the
            // middle.
            DockPanel.SetDock(item.MarkerLeft, Dock.Left);
            DockPanel.SetDock(item.MarkerRight, Dock.Right);
            item.Card = new Border
            {
                Margin = new Thickness(0, 0, 8, 8),
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(Color.Parse("#151922")),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = new DockPanel { Children = { item.MarkerLeft, item.MarkerRight, text } }
            };
            // A press changes only the selection and outlines, with no rebuild.
            item.Card.PointerPressed += (_, _) => { _selected = item; UpdateMarkers(); };
            // A double tap animates to this entry directly, whatever the current selection is. Its
            // first press has already selected it anyway.
            item.Card.DoubleTapped += async (_, _) => await MultiSourceAnimationService.AnimateToAsync(item);
            _cards.Children.Add(item.Card);
        }
        UpdateMarkers();
    }

    /// <summary>
    /// Outlines the selected card and shows the left marker on the entry matching the device and
    /// the right marker on the entry being animated to.
    /// </summary>
    private void UpdateMarkers()
    {
        var presets = MultiSourceAnimationService.Presets.ToArray();
        // i + 1 matches the number printed on the card. For example, ActivePresetNumber 2 shows
        // the left marker on card "2.", and a number outside 1..Count shows none.
        for (int i = 0; i < presets.Length; i++)
        {
            var item = presets[i];
            // Entries whose controls have not been built yet are skipped.
            if (item.Card != null)
                item.Card.BorderBrush = ReferenceEquals(item, _selected) ? Brushes.White : Brushes.Transparent;
            if (item.MarkerLeft != null) item.MarkerLeft.IsVisible = MultiSourceAnimationService.ActivePresetNumber == i + 1;
            if (item.MarkerRight != null) item.MarkerRight.IsVisible = MultiSourceAnimationService.AnimatingPresetNumber == i + 1;
        }
    }

    /// <summary>
    /// Draws the enabled windows of a preset on a small 16:9 canvas with the editor's geometry:
    /// scale around the centre, position on a 32x18 grid, crop taken off each side.
    /// </summary>
    private static Canvas BuildPreview(MultiSourcePreset preset)
    {
        // ClipToBounds cuts off windows that are moved or scaled past the canvas edge.
        var canvas = new Canvas { Width = PreviewWidth, Height = PreviewHeight, Background = Brushes.Black, ClipToBounds = true };
        // A preset with null Windows draws as an empty black canvas.
        var windows = preset.Windows ?? Array.Empty<VideoInputSnapshot>();
        // At most four windows are drawn, one for each brush in WindowBrushes.
        for (int i = 0; i < windows.Length && i < 4; i++)
        {
            var w = windows[i];
            if (w == null || !w.IsEnabled) continue;
            double s = w.Scale / 100.0;
            // For example, Scale 50 with CropLeft 10 and CropRight 10 gives 144 × 0.5 × 0.8 = 57.6
            // px.
            double width = PreviewWidth * s * (1 - (w.CropLeft + w.CropRight) / 100.0);
            double height = PreviewHeight * s * (1 - (w.CropTop + w.CropBottom) / 100.0);
            // Crops that add up to more than 100 give a negative size, so the size is floored at
            // zero.
            var rect = new Rectangle { Width = Math.Max(0, width), Height = Math.Max(0, height), Fill = WindowBrushes[i] };
            // The first term centres the unscaled-to-scaled shrink, each PositionX unit moves 144
            // / 32 = 4.5 px, and the last term adds the left crop. With Scale 50, PositionX 0 and
            // CropLeft 10, this gives 36 + 0 + 7.2 = 43.2.
            Canvas.SetLeft(rect, (PreviewWidth - PreviewWidth * s) / 2 + w.PositionX * PreviewWidth / 32 + PreviewWidth * s * w.CropLeft / 100.0);
            // This is the same rule vertically, where each PositionY unit moves 81 / 18 = 4.5 px,
            // matching the horizontal step.
            Canvas.SetTop(rect, (PreviewHeight - PreviewHeight * s) / 2 + w.PositionY * PreviewHeight / 18 + PreviewHeight * s * w.CropTop / 100.0);
            canvas.Children.Add(rect);
        }
        return canvas;
    }
}
