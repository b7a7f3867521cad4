/*
 * Runs the preset and layout side of the multi-source editor. Save and load move a JSON preset
 * between a file and the view model's four video inputs, and a load first pushes an undo snapshot
 * for every window. Every change ends in UpdateVideoRectangle, which turns each input's position,
 * scale, crop, corner radius and border into canvas geometry. The selection highlight and the
 * resize handles are then placed from that geometry. Pointer handlers for rectangles and handles
 * share the selection set, the primary SelectedWindowIndex and the drag and resize start fields,
 * so a press must come before its move and release.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
#nullable disable
namespace PelbeVel;

public partial class MultiSourceWindow : Window
{
    /// <summary>
    /// Asks for a target file, then writes the current layout as one preset holding PlaceIn, the
    /// fill source and a snapshot of each of the four inputs. A cancelled picker or a missing
    /// TopLevel returns before anything is built.
    /// </summary>
    private async void OnMultiPresetSaveClick(object sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return;

        var storageProvider = topLevel.StorageProvider;

        var options = new FilePickerSaveOptions
        {
            Title = "MultiSource Preset mentése",
            DefaultExtension = "vumspreset",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("VU MultiSource Preset")
                {
                    Patterns = new[] { "*.vumspreset" }
                }
            },
            SuggestedFileName = "MultiSourcePreset"
        };

        var file = await storageProvider.SaveFilePickerAsync(options);
        if (file == null) return;

        try
        {
            // Version is always written as "1.0", and the loader accepts any non-empty Version.
            // Windows always holds four entries, the count both loaders require.
            var preset = new MultiSourcePreset
            {
                Version = "1.0",
                PlaceIn = _viewModel.PlaceIn,
                FillSource = _viewModel.SelectedFillSource,
                Windows = new VideoInputSnapshot[4]
            };

            // Snapshots are stored by index, so slot i of the file goes back to VideoInputs[i] on
            // load.
            for (int i = 0; i < 4; i++)
            {
                preset.Windows[i] = CreateSnapshot(_viewModel.VideoInputs[i]);
            }

            // Serialises through the source-generated AppJsonContext metadata, not reflection, so
            // MultiSourcePreset must stay registered in that context.
            var json = System.Text.Json.JsonSerializer.Serialize(preset, AppJsonContext.Default.MultiSourcePreset);
            // The writer is declared after the stream, so it is disposed first and flushes its
            // buffer into the stream before the stream closes.
            await using var stream = await file.OpenWriteAsync();
            await using var writer = new System.IO.StreamWriter(stream);
            await writer.WriteAsync(json);
        }
        catch (Exception ex)
        {
            // Hiba esetén nem csinálunk semmit
        }
    }

    /// <summary>
    /// Loads a preset chosen in a file picker. A file is applied only if it parses and has a
    /// non-empty Version and exactly four window entries; otherwise, and on any exception, the
    /// method returns silently and the layout stays as it was.
    /// </summary>
    private async void OnMultiPresetLoadClick(object sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return;

        var storageProvider = topLevel.StorageProvider;

        var options = new FilePickerOpenOptions
        {
            Title = "MultiSource Preset betöltése",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("VU MultiSource Preset")
                {
                    Patterns = new[] { "*.vumspreset" }
                }
            }
        };

        var files = await storageProvider.OpenFilePickerAsync(options);
        if (files == null || files.Count == 0) return;

        try
        {
            await using var stream = await files[0].OpenReadAsync();
            using var reader = new System.IO.StreamReader(stream);
            var json = await reader.ReadToEndAsync();

            var preset = System.Text.Json.JsonSerializer.Deserialize(json, AppJsonContext.Default.MultiSourcePreset);
            if (preset == null) return;

            // Ellenőrizni, hogy érvényes preset-e (van version és windows)
            if (string.IsNullOrEmpty(preset.Version) || preset.Windows == null || preset.Windows.Length != 4)
                return;
            
            // UNDO snapshot létrehozása (mindegyik windownak)
            for (int i = 0; i < 4; i++)
            {
                // Each window's current state is pushed as an undo step before anything changes,
                // so one undo per window restores the layout from before the load. Redo history is
                // cleared because it no longer follows from the new state.
                SaveUndoSnapshot(i);
                _redoStacks[i].Clear();
            }
            
            // Global settings betöltése
            _isApplyingSnapshot = true;
            // _isApplyingSnapshot stays raised for every property write below, and the finally
            // lowers it again even if ApplySnapshot throws.
            try
            {
                // Older or hand-edited files without these fields fall back to "Background" and
                // "Black". The fill source name is passed through CanonicalSourceName before it
                // reaches the view model.
                _viewModel.PlaceIn = preset.PlaceIn ?? "Background";
                _viewModel.SelectedFillSource = MultiSourceViewModel.CanonicalSourceName(preset.FillSource ?? "Black");
            
                // Kiegészítő videó window-ok betöltése
                for (int i = 0; i < 4; i++)
                {
                    // A null entry leaves that input's current settings untouched instead of
                    // resetting it.
                    if (preset.Windows[i] != null)
                    {
                        ApplySnapshot(_viewModel.VideoInputs[i], preset.Windows[i]);
                    }
                }

            }
            finally
            {
                _isApplyingSnapshot = false;
            }
            
            // Téglalapok újrarajzolása
            
            UpdateAllVideoRectangles();

            // Gombok frissítése
            UpdateUndoRedoButtons();
            
            // „Utoljára módosított” gomb visszaállítása
            _lastModifiedProperty = null;
            // Clears the last-modified tracking so nothing edited before the load stays marked as
            // the most recent change.
            _lastModifiedWindowIndex = -1;
            
            // Preset név kiírása
            var fileName = files[0].Name;
            // Shows the file name without its extension, e.g. "Studio.vumspreset" shows as
            // "Studio".
            PresetNameText.Text = System.IO.Path.GetFileNameWithoutExtension(fileName);
        }
        catch (System.Text.Json.JsonException)
        {
            // JSON parsing hiba - nem érvényes preset fájl
            // Silent fail - nem csináljuk semmit
        }
        catch (Exception ex)
        {
            // Egyéb hibák (pl. fájl nem olvasható)
            // Silent fail
        }
    }
    
    /// <summary>
    /// Opens the preset browser as a modal dialog and waits until it closes. A preset is loaded
    /// only if the dialog left a non-empty SelectedPresetPath.
    /// </summary>
    private async void OnBrowsePresetsClick(object sender, RoutedEventArgs e)
    {
        var browserWindow = new PresetBrowserWindow();
        await browserWindow.ShowDialog(this);
        
        // Ha van kiválasztott preset, betöltjük
        if (!string.IsNullOrEmpty(browserWindow.SelectedPresetPath))
        {
            await LoadPresetFromFile(browserWindow.SelectedPresetPath);
        }
    }
    
    /// <summary>
    /// Loads a preset straight from a path, with the same undo, apply and redraw sequence as the
    /// picker path. It requires exactly four window entries but does not check Version, and any
    /// read or parse failure is swallowed.
    /// </summary>
    private async Task LoadPresetFromFile(string filePath)
    {
        try
        {
            var json = await System.IO.File.ReadAllTextAsync(filePath);
            var preset = System.Text.Json.JsonSerializer.Deserialize(json, AppJsonContext.Default.MultiSourcePreset);
            if (preset == null || preset.Windows == null || preset.Windows.Length != 4) return;

            // UNDO snapshot létrehozása
            for (int i = 0; i < 4; i++)
            {
                SaveUndoSnapshot(i);
                _redoStacks[i].Clear();
            }

            // Global settings betöltése
            _isApplyingSnapshot = true;
            try
            {
                _viewModel.PlaceIn = preset.PlaceIn ?? "Background";
                _viewModel.SelectedFillSource = MultiSourceViewModel.CanonicalSourceName(preset.FillSource ?? "Black");

                // Kiegészítő videó window-ok betöltése
                for (int i = 0; i < 4; i++)
                {
                    if (preset.Windows[i] != null)
                    {
                        ApplySnapshot(_viewModel.VideoInputs[i], preset.Windows[i]);
                    }
                }
            }
            finally
            {
                _isApplyingSnapshot = false;
            }

            // Preset név kiírása
            PresetNameText.Text = System.IO.Path.GetFileNameWithoutExtension(filePath);

            // Téglalapok újrarajzolása
            UpdateAllVideoRectangles();

            // Gombok frissítése
            UpdateUndoRedoButtons();
            
            // „Utoljára módosított” gomb visszaállítása
            _lastModifiedProperty = null;
            _lastModifiedWindowIndex = -1;
        }
        catch (Exception ex)
        {
            // Hiba esetén nem csinálunk semmit
        }
    }
    
    /// <summary>
    /// Refreshes the geometry of all four rectangles in index order.
    /// </summary>
    private void UpdateAllVideoRectangles()
    {
        for (int i = 0; i < 4; i++)
        {
            UpdateVideoRectangle(i);
        }
    }
    
    /// <summary>
    /// Maps one input's model values onto its canvas rectangle and number label. Indices outside
    /// 0–3 are ignored, and a disabled input only has both elements hidden.
    /// </summary>
    private void UpdateVideoRectangle(int index)
    {
        if (index < 0 || index >= 4) return;
        
        var input = _viewModel.VideoInputs[index];
        var rect = _videoRectangles[index];
        var number = _videoRectNumbers[index];
        
        // Láthatóság beállítása
        rect.IsVisible = input.IsEnabled;
        number.IsVisible = input.IsEnabled;
        
        if (!input.IsEnabled) return;
        
        // Canvas méretek (letterboxed terület)
        double canvasWidth = CANVAS_WIDTH;
        // Position values use a 32 by 18 grid over the canvas, so one unit is CANVAS_WIDTH/32
        // across and CANVAS_HEIGHT/18 down.
        double canvasHeight = CANVAS_HEIGHT;
        
        // Canvas skálázás a 32:18 -> letterboxed terület konvertáláshoz
        double scaleX = canvasWidth / 32.0;
        double scaleY = canvasHeight / 18.0;
        
        // Position konvertálása canvas koordinátákra
        double posX = input.PositionX * scaleX;
        double posY = input.PositionY * scaleY;
        
        // Scale alapú méret számítása (Canvas méretéhez képest)
        double baseWidth = CANVAS_WIDTH;
        double baseHeight = CANVAS_HEIGHT;
        // Scale is a percentage of the full canvas size: 100 fills the canvas, and 50 gives a
        // rectangle half as wide and half as high.
        double scale = input.Scale / 100.0;
        double scaledWidth = baseWidth * scale;
        double scaledHeight = baseHeight * scale;
        
        // Crop-kal való összeadás
        double cropLeft = input.CropLeft / 100.0;
        double cropRight = input.CropRight / 100.0;
        double cropTop = input.CropTop / 100.0;
        double cropBottom = input.CropBottom / 100.0;
        
        // Crop-olt méretek
        double finalWidth = Math.Max(0.0, scaledWidth * (1.0 - cropLeft - cropRight));
        // Crops are percentages of the scaled size taken off each side. With Scale 50, CropLeft 10
        // and CropRight 10, the width is 0.5 × 0.8 = 0.4 of the canvas width.
        double finalHeight = Math.Max(0.0, scaledHeight * (1.0 - cropTop - cropBottom));
        
        // Crop offset
        double offsetLeft = (CANVAS_WIDTH - scaledWidth) / 2;
        // The uncropped rectangle is centred first, so position 0,0 means centred. With Scale 50
        // the left offset is a quarter of the canvas width.
        double offsetTop = (CANVAS_HEIGHT - scaledHeight) / 2;
        double cropOffsetX = scaledWidth * cropLeft;
        double cropOffsetY = scaledHeight * cropTop;
        
        // Pozíció számítás (position + crop offset)
        double canvasX = offsetLeft + posX + cropOffsetX;
        // The left crop shifts the visible part right by the cropped amount, so cropping does not
        // move the remaining content. In the example above, canvasX = 0.25W + posX + 0.05W.
        double canvasY = offsetTop + posY + cropOffsetY;
        
        rect.Width = finalWidth;
        rect.Height = finalHeight;
        Canvas.SetLeft(rect, canvasX);
        Canvas.SetTop(rect, canvasY);
        
        double shortSide = Math.Min(finalWidth, finalHeight);
        double numberSize = shortSide * 0.3; // 30%
        // The label size is 30% of the shorter side, clamped to 20–150. A short side of 200 gives
        // 60, 40 gives 12 which is raised to 20, and 600 gives 180 which is cut to 150.
        numberSize = Math.Max(20.0, Math.Min(numberSize, 150.0)); // Max 150px!
        number.FontSize = numberSize;
        
        // Center pozíció
        double numberCenterX = canvasX + finalWidth / 2;
        double numberCenterY = canvasY + finalHeight / 2;
        
        // A TextBlock pozícionálása (akkor korrigálunk hogy középre kerüljön)
        // Mivel TextBlock-nak nincs node point-ja, manuálisan kell pozícionálni
        double numberLeft = numberCenterX - (numberSize * 0.3);
        // The label is placed by its top-left corner, so it is moved left by 0.3 and up by 0.5 of
        // its font size from the rectangle centre.
        double numberTop = numberCenterY - (numberSize * 0.5);
        Canvas.SetLeft(number, numberLeft);
        Canvas.SetTop(number, numberTop);
        
        // ZIndex - szám mindig a rectangle FELETT
        number.ZIndex = rect.ZIndex + 1;
        
        // Lekerekített sarkok - relatív a rektangle méretéhez
        double halfSide = Math.Min(finalWidth, finalHeight) / 2;
        // The radius is capped at half the shorter side, so a 100×60 rectangle never gets a radius
        // above 30 whatever CornerRadius holds.
        double cornerRadius = Math.Min(input.CornerRadius, halfSide);
        rect.RadiusX = cornerRadius;
        rect.RadiusY = cornerRadius;
        
        // Keret megjelenítése és HSV szín alkalmazása
        if (input.BorderWidth > 0)
        {
            // A border width of 0 or less sets the stroke thickness to 0 instead of drawing the
            // border.
            rect.StrokeThickness = input.BorderWidth;
            
            // Keret színének HSV alapján
            Color borderColor = HsvToRgb(input.BorderHue, input.BorderSaturation, input.BorderBrightness);
            rect.Stroke = new SolidColorBrush(borderColor);
        }
        else
        {
            rect.StrokeThickness = 0;
        }
        
        // Select highlight boundary frissítése ha szükséges
        if (Array.IndexOf(_videoRectangles, rect) == _viewModel.SelectedWindowIndex)
        {
            // When the refreshed rectangle is the primary selection, the overlays and handles are
            // moved to follow its new geometry.
            UpdateSelectedRectangleHighlight();
        }
    }
    
    /// <summary>
    /// Converts hue in degrees and saturation and brightness in percent into RGB using the standard
    /// six-sector HSV formula.
    /// </summary>
    private Color HsvToRgb(int hue, int saturation, int brightness)
    {
        double h = hue / 360.0;
        double s = saturation / 100.0;
        double v = brightness / 100.0;
        
        double r, g, b;
        
        // Zero saturation gives grey, with all three channels equal to the brightness.
        if (s == 0)
        {
            r = g = b = v;
        }
        else
        {
            h *= 6;
            // Hue 120 at full saturation and brightness gives h = 2, i = 2 and f = 0, which
            // selects r = p = 0, g = v = 1, b = t = 0, pure green. Hue 360 gives i = 6, and 6 % 6
            // wraps it back to sector 0, red.
            int i = (int)Math.Floor(h);
            double f = h - i;
            double p = v * (1 - s);
            double q = v * (1 - s * f);
            double t = v * (1 - s * (1 - f));
            
            switch (i % 6)
            {
                case 0: r = v; g = t; b = p; break;
                case 1: r = q; g = v; b = p; break;
                case 2: r = p; g = v; b = t; break;
                case 3: r = p; g = q; b = v; break;
                case 4: r = t; g = p; b = v; break;
                default: r = v; g = p; b = q; break;
            }
        }
        
        // The byte casts truncate, so a channel value of 0.5 becomes 127, not 128.
        return Color.FromRgb(
            (byte)(r * 255),
            (byte)(g * 255),
            (byte)(b * 255)
        );
    }

    /// <summary>
    /// Restacks the rectangles and places one outline overlay around each selected rectangle, with
    /// the primary one drawn heavier. Nothing happens unless SelectedWindowIndex is 0–3.
    /// </summary>
    private void UpdateSelectedRectangleHighlight()
    {
        int selectedIndex = _viewModel.SelectedWindowIndex;
        if (selectedIndex < 0 || selectedIndex >= 4) return;

        if (_selectedIndices.Count == 0)
        {
            // An empty selection set is given the primary index, so a valid selection always has
            // at least one outlined rectangle.
            _selectedIndices.Add(selectedIndex);
        }
        
        var selectedRect = _videoRectangles[selectedIndex];
        
        // Normál ZIndex: ahogy most van
        for (int i = 0; i < 4; i++)
        {
            // Selected rectangles are raised to 10 + i above unselected ones at i, and each number
            // sits one level above its rectangle. The overlays at 20 and up stay above all of
            // them.
            _videoRectangles[i].ZIndex = _selectedIndices.Contains(i) ? (10 + i) : i;
            _videoRectNumbers[i].ZIndex = _videoRectangles[i].ZIndex + 1;
        }
        
        var overlays = new[] { SelectionOverlay, SelectionOverlay2, SelectionOverlay3, SelectionOverlay4 };

        foreach (var ov in overlays)
            ov.IsVisible = false;

        int overlayIdx = 0;
        // Overlays are handed out in ascending window order. Four overlays cover four windows, so
        // the break guards only against a larger set.
        foreach (var idx in _selectedIndices.OrderBy(x => x))
        {
            if (overlayIdx >= overlays.Length) break;

            var selectedRectToHighlight = _videoRectangles[idx];
            var overlay = overlays[overlayIdx];

            // The outline is 4 units larger on every side and copies the rectangle's corner
            // radius, so it traces a rounded rectangle just outside it.
            double overlayPadding = 4.0;
            double left = Canvas.GetLeft(selectedRectToHighlight) - overlayPadding;
            double top = Canvas.GetTop(selectedRectToHighlight) - overlayPadding;
            double width = selectedRectToHighlight.Width + (overlayPadding * 2);
            double height = selectedRectToHighlight.Height + (overlayPadding * 2);

            overlay.Width = width;
            overlay.Height = height;
            Canvas.SetLeft(overlay, left);
            Canvas.SetTop(overlay, top);
            overlay.RadiusX = selectedRectToHighlight.RadiusX;
            overlay.RadiusY = selectedRectToHighlight.RadiusY;

            overlay.ZIndex = 20 + overlayIdx;
            overlay.IsVisible = true;
            
            // The primary window gets a 3-unit lighter stroke, and the other selected windows get
            // a 2-unit darker one.
            if (idx == selectedIndex)
            {
                overlay.StrokeThickness = 3.0;
                overlay.Stroke = new SolidColorBrush(Color.Parse("#BBBBBB"));
            }
            else
            {
                overlay.StrokeThickness = 2.0;
                overlay.Stroke = new SolidColorBrush(Color.Parse("#999999"));
            }

            overlayIdx++;
        }
        
        // Called last, so the handles read the rectangle positions this refresh has just set.
        UpdateResizeHandles();
    }
    
    /// <summary>
    /// Shows the eight resize handles only when exactly one window is selected and its rectangle is
    /// visible, because resizing works on SelectedWindowIndex alone.
    /// </summary>
    private void UpdateResizeHandles()
    {
        int selectedIndex = _viewModel.SelectedWindowIndex;
        var handles = new[] { HandleTL, HandleTR, HandleBL, HandleBR, HandleT, HandleB, HandleL, HandleR };
        
        // Ha több ablak van kiválasztva, ne mutasd a handle-okat!
        if (_selectedIndices.Count != 1 || selectedIndex < 0 || selectedIndex >= 4 || !_videoRectangles[selectedIndex].IsVisible)
        {
            foreach (var h in handles) h.IsVisible = false;
            return;
        }
        
        var selectedRect = _videoRectangles[selectedIndex];
        double left = Canvas.GetLeft(selectedRect);
        double top = Canvas.GetTop(selectedRect);
        double width = selectedRect.Width;
        double height = selectedRect.Height;
        // Each handle's top-left is placed 10 units up and left of its anchor point, which is a
        // corner or an edge midpoint of the selected rectangle.
        double handleOffsetX = 20 / 2.0;
        
        Canvas.SetLeft(HandleTL, left - handleOffsetX); Canvas.SetTop(HandleTL, top - handleOffsetX);
        Canvas.SetLeft(HandleTR, left + width - handleOffsetX); Canvas.SetTop(HandleTR, top - handleOffsetX);
        Canvas.SetLeft(HandleBL, left - handleOffsetX); Canvas.SetTop(HandleBL, top + height - handleOffsetX);
        Canvas.SetLeft(HandleBR, left + width - handleOffsetX); Canvas.SetTop(HandleBR, top + height - handleOffsetX);
        Canvas.SetLeft(HandleT, left + width/2 - handleOffsetX); Canvas.SetTop(HandleT, top - handleOffsetX);
        Canvas.SetLeft(HandleB, left + width/2 - handleOffsetX); Canvas.SetTop(HandleB, top + height - handleOffsetX);
        Canvas.SetLeft(HandleL, left - handleOffsetX); Canvas.SetTop(HandleL, top + height/2 - handleOffsetX);
        Canvas.SetLeft(HandleR, left + width - handleOffsetX); Canvas.SetTop(HandleR, top + height/2 - handleOffsetX);
        
        foreach (var h in handles) h.IsVisible = true;
    }
    
    /// <summary>
    /// Selects window 1 alone. The selection set and index are updated first so the undo buttons,
    /// border colour preview and highlight all read the new selection.
    /// </summary>
    private void OnWindow1Click(object sender, RoutedEventArgs e)
    {
        _selectedIndices.Clear();
        _selectedIndices.Add(0);
        _viewModel.SelectedWindowIndex = 0;
        UpdateUndoRedoButtons();
        UpdateBorderColorPreview();
        UpdateSelectedRectangleHighlight();
    }

    private void OnWindow2Click(object sender, RoutedEventArgs e)
    {
        _selectedIndices.Clear();
        _selectedIndices.Add(1);
        _viewModel.SelectedWindowIndex = 1;
        UpdateUndoRedoButtons();
        UpdateBorderColorPreview();
        UpdateSelectedRectangleHighlight();
    }
    
    private void OnWindow3Click(object sender, RoutedEventArgs e)
    {
        _selectedIndices.Clear();
        _selectedIndices.Add(2);
        _viewModel.SelectedWindowIndex = 2;
        UpdateUndoRedoButtons();
        UpdateBorderColorPreview();
        UpdateSelectedRectangleHighlight();
    }
    
    private void OnWindow4Click(object sender, RoutedEventArgs e)
    {
        _selectedIndices.Clear();
        _selectedIndices.Add(3);
        _viewModel.SelectedWindowIndex = 3;
        UpdateUndoRedoButtons();
        UpdateBorderColorPreview();
        UpdateSelectedRectangleHighlight();
    }
    
    /// <summary>
    /// Starts a resize from a handle whose Tag names the corner or edge (TL, TR, BL, BR, T, B, L or
    /// R). It records the pointer position and every value a move can change, because each move
    /// works from these start values rather than step by step.
    /// </summary>
    private void OnResizeHandlePressed(object sender, PointerPressedEventArgs e)
    {
        if (sender is not Rectangle handle || handle.Tag == null) return;
        
        int selectedIndex = _viewModel.SelectedWindowIndex;
        if (selectedIndex < 0 || selectedIndex >= 4) return;
        
        _isResizing = true;
        _resizeHandle = handle.Tag.ToString() ?? "";
        _resizeStartPoint = e.GetPosition(EditorCanvas);
        _resizingIndex = selectedIndex;
        
        var input = _viewModel.VideoInputs[selectedIndex];
        _resizeStartScale = input.Scale;
        _resizeStartCropLeft = input.CropLeft;
        _resizeStartCropRight = input.CropRight;
        _resizeStartCropTop = input.CropTop;
        _resizeStartCropBottom = input.CropBottom;
        _resizeStartPositionX = input.PositionX;
        _resizeStartPositionY = input.PositionY;
        
        // Undo/Redo: mentés az eredeti állapotról a drag kezdetén
        _resizeStartSnapshot = CreateSnapshot(input);
        
        _isDraggingRect = true;
        handle.PointerMoved += OnResizeHandleMoved;
        handle.PointerReleased += OnResizeHandleReleased;
        // Capturing the pointer keeps moves and the release on the handle even when the pointer
        // leaves it. The move and release handlers are attached per press and removed on release.
        e.Pointer.Capture(handle);
        e.Handled = true;
    }
    
    /// <summary>
    /// Works out new scale or crop values for the input being resized from the total pointer offset
    /// since the press, so dragging back to the start restores the original values.
    /// </summary>
    private void OnResizeHandleMoved(object sender, PointerEventArgs e)
    {
        if (!_isResizing || _resizingIndex < 0)
            return;
        
        var point = e.GetPosition(EditorCanvas);
        double dx = point.X - _resizeStartPoint.X;
        double dy = point.Y - _resizeStartPoint.Y;
        
        bool shiftPressed = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        var input = _viewModel.VideoInputs[_resizingIndex];
        
        if (_resizeHandle == "TL" || _resizeHandle == "TR" || _resizeHandle == "BL" || _resizeHandle == "BR")
        {
            // Sarok skálázása
            if (shiftPressed)
            {
                // Scale mód
                double scaleDelta = 0;
                // With Shift, a corner drag scales the window. The delta averages the two axes,
                // with signs set so that dragging outward from that corner enlarges it; dragging
                // BR by (50, 50) gives a delta of 50.
                if (_resizeHandle == "BR")
                    scaleDelta = (dx + dy) / 2.0;
                else if (_resizeHandle == "TL")
                    scaleDelta = -(dx + dy) / 2.0;
                else if (_resizeHandle == "TR")
                    scaleDelta = (dx - dy) / 2.0;
                else if (_resizeHandle == "BL")
                    scaleDelta = (-dx + dy) / 2.0;
                
                // The delta becomes a share of the canvas width, doubled and added to the start
                // scale, then clamped to 1–200. If CANVAS_WIDTH were 800, a delta of 50 would add
                // 50/800 × 100 × 2 = 12.5.
                double scaleMultiplier = (scaleDelta / CANVAS_WIDTH*100.0)*2;
                double newScale = Math.Max(1, Math.Min(200, _resizeStartScale + scaleMultiplier));
                input.Scale = newScale;
            }
            else
            {
                // Crop mód
                double baseWidth = CANVAS_WIDTH * (_resizeStartScale / 100.0);
                // Crop deltas are percentages of the rectangle's size at the start scale. Dragging
                // right or down raises the left and top crops, while the right and bottom crops
                // rise when dragging left or up. Each crop is clamped to 0–99.
                double baseHeight = CANVAS_HEIGHT * (_resizeStartScale / 100.0);
                
                double deltaX = (dx / baseWidth) * 100.0;
                double deltaY = (dy / baseHeight) * 100.0;
                
                if (_resizeHandle == "TL")
                {
                    input.CropLeft = Math.Max(0, Math.Min(99, _resizeStartCropLeft + deltaX));
                    input.CropTop = Math.Max(0, Math.Min(99, _resizeStartCropTop + deltaY));
                }
                else if (_resizeHandle == "TR")
                {
                    input.CropRight = Math.Max(0, Math.Min(99, _resizeStartCropRight - deltaX));
                    input.CropTop = Math.Max(0, Math.Min(99, _resizeStartCropTop + deltaY));
                }
                else if (_resizeHandle == "BL")
                {
                    input.CropLeft = Math.Max(0, Math.Min(99, _resizeStartCropLeft + deltaX));
                    input.CropBottom = Math.Max(0, Math.Min(99, _resizeStartCropBottom - deltaY));
                }
                else if (_resizeHandle == "BR")
                {
                    input.CropRight = Math.Max(0, Math.Min(99, _resizeStartCropRight - deltaX));
                    input.CropBottom = Math.Max(0, Math.Min(99, _resizeStartCropBottom - deltaY));
                }
            }
        }
        else
        {
            // Oldal crop
            double baseWidth = CANVAS_WIDTH * (_resizeStartScale / 100.0);
            // Edge handles crop one side. With Shift, the same percentage is added to the opposite
            // side as well, so both sides shrink together. Dragging L right by 10% of the width
            // raises both CropLeft and CropRight by 10.
            double baseHeight = CANVAS_HEIGHT * (_resizeStartScale / 100.0);
            
            if (_resizeHandle == "L")
            {
                double deltaPercent = (dx / baseWidth) * 100.0;
                double newLeft = Math.Max(0, Math.Min(99, _resizeStartCropLeft + deltaPercent));
                input.CropLeft = newLeft;
                
                if (shiftPressed)
                {
                    double newRight = Math.Max(0, Math.Min(99, _resizeStartCropRight + deltaPercent));
                    input.CropRight = newRight;
                }
            }
            else if (_resizeHandle == "R")
            {
                double deltaPercent = (-dx / baseWidth) * 100.0;
                double newRight = Math.Max(0, Math.Min(99, _resizeStartCropRight + deltaPercent));
                input.CropRight = newRight;
                
                if (shiftPressed)
                {
                    double newLeft = Math.Max(0, Math.Min(99, _resizeStartCropLeft + deltaPercent));
                    input.CropLeft = newLeft;
                }
            }
            else if (_resizeHandle == "T")
            {
                double deltaPercent = (dy / baseHeight) * 100.0;
                double newTop = Math.Max(0, Math.Min(99, _resizeStartCropTop + deltaPercent));
                input.CropTop = newTop;
                
                if (shiftPressed)
                {
                    double newBottom = Math.Max(0, Math.Min(99, _resizeStartCropBottom + deltaPercent));
                    input.CropBottom = newBottom;
                }
            }
            else if (_resizeHandle == "B")
            {
                double deltaPercent = (-dy / baseHeight) * 100.0;
                double newBottom = Math.Max(0, Math.Min(99, _resizeStartCropBottom + deltaPercent));
                input.CropBottom = newBottom;
                
                if (shiftPressed)
                {
                    double newTop = Math.Max(0, Math.Min(99, _resizeStartCropTop + deltaPercent));
                    input.CropTop = newTop;
                }
            }
        }
    }
    
    /// <summary>
    /// Ends a resize: it removes the handlers added on press and records the undo step, and it
    /// resets all resize and drag state whatever happened in between.
    /// </summary>
    private void OnResizeHandleReleased(object sender, PointerReleasedEventArgs e)
    {
        if (sender is Rectangle handle)
        {
            handle.PointerMoved -= OnResizeHandleMoved;
            handle.PointerReleased -= OnResizeHandleReleased;
        }
        
        // Undo/Redo: mentés a drag utáni állapotot (ha volt valódi változás)
        if (_resizeStartSnapshot != null && _resizingIndex >= 0 && _resizingIndex < 4)
        {
            // The state from before the drag is pushed as one undo step. Beyond MAX_UNDO_STEPS the
            // oldest entry is dropped, and any redo history is cleared by the new edit.
            _undoStacks[_resizingIndex].Add(_resizeStartSnapshot);
            if (_undoStacks[_resizingIndex].Count > MAX_UNDO_STEPS)
            {
                _undoStacks[_resizingIndex].RemoveAt(0);
            }
            _redoStacks[_resizingIndex].Clear();
        }
        _resizeStartSnapshot = null;
        
        _isResizing = false;
        _isDraggingRect = false;
        _resizingIndex = -1;
        _resizeHandle = "";
        UpdateUndoRedoButtons();
    }
    
    private void OnSnappingIsCheckedChanged(object sender, RoutedEventArgs e)
    {
        // A null IsChecked counts as off.
        _isSnappingEnabled = BtnSnapping.IsChecked ?? false;

        if (_isSnappingEnabled)
        {
            BtnSnapping.Background = new SolidColorBrush(Color.Parse("#42272E"));
        }
        else
        {
            // Clearing the local value lets the button's style set the background again.
            BtnSnapping.ClearValue(TemplatedControl.BackgroundProperty);
        }
    }
    
    /// <summary>
    /// Handles a press on one of the four video rectangles, matched by element name. It updates the
    /// selection, records undo snapshots and drag start data, and attaches the move and release
    /// handlers that carry out the drag.
    /// </summary>
    private void OnVideoRectPointerPressed(object sender, PointerPressedEventArgs e)
    {
        if (sender is not Rectangle rect) return;
        
        int index = rect.Name switch
        {
            "VideoRect1" => 0,
            "VideoRect2" => 1,
            "VideoRect3" => 2,
            "VideoRect4" => 3,
            _ => -1
        };
        
        if (index >= 0)
        {
            // Ctrl toggles the clicked window in the selection, but never removes the last
            // selected window. If the primary window is removed, the primary moves to whichever
            // index the set yields first.
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                if (_selectedIndices.Contains(index))
                {
                    if (_selectedIndices.Count > 1)
                    {
                        _selectedIndices.Remove(index);
                        if (_viewModel.SelectedWindowIndex == index)
                        {
                            _viewModel.SelectedWindowIndex = _selectedIndices.First();
                        }
                    }
                }
                else
                {
                    _selectedIndices.Add(index);
                    _viewModel.SelectedWindowIndex = index;
                }
            }
            else
            {
                // Without Ctrl, clicking a window that is already part of a multi-selection keeps
                // the group and only makes it primary, so the whole group can be dragged. Any
                // other click selects the clicked window alone.
                if (_selectedIndices.Count > 1 && _selectedIndices.Contains(index))
                {
                    _viewModel.SelectedWindowIndex = index;
                    // Drag indul a kiválasztott ablakok között
                }
                else if (_selectedIndices.Count > 1 && !_selectedIndices.Contains(index))
                {
                    // Ha bármely másik (nem kijelölt) ablakra kattintunk, csak azt jelöljük ki!
                    _selectedIndices.Clear();
                    _selectedIndices.Add(index);
                    _viewModel.SelectedWindowIndex = index;
                }
                else
                {
                    _selectedIndices.Clear();
                    _selectedIndices.Add(index);
                    _viewModel.SelectedWindowIndex = index;
                }
            }
            
            UpdateUndoRedoButtons();
            UpdateBorderColorPreview();
            // The highlight is refreshed before the drag state is recorded, so the restacking and
            // handle layout already match the new selection.
            UpdateSelectedRectangleHighlight();
            
            // Undo snapshot mindegyik kiválasztott ablakra
            foreach (var idx in _selectedIndices)
            {
                var input = _viewModel.VideoInputs[idx];
                // Every selected window gets an undo snapshot of its state before any movement,
                // since a group drag moves all of them.
                SaveUndoSnapshot(idx, input);
            }

            _isDragging = true;
            _isDraggingRect = true;
            _draggedRectIndex = index;
            _dragStartPoint = e.GetPosition(EditorCanvas);
            _dragStartLeft = Canvas.GetLeft(rect);
            _dragStartTop = Canvas.GetTop(rect);
            
            // Elmentjük az összes kijelölt rect kezdő pozícióját
            _multiDragStartPositions.Clear();
            foreach (var idx in _selectedIndices)
            {
                var selRect = _videoRectangles[idx];
                // Start positions are stored for every selected rectangle, keyed by window index,
                // so each one can be offset by the same pointer delta during the move.
                _multiDragStartPositions[idx] = (Canvas.GetLeft(selRect), Canvas.GetTop(selRect));
            }

            // The axis lock starts free on every new drag.
            _axisLocked = false;
            _lockedToXAxis = false;

            rect.PointerMoved += OnVideoRectPointerMoved;
            rect.PointerReleased += OnVideoRectPointerReleased;
        }
    }
}
