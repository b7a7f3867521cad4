/*
 * Runs a folder-browsing dialog: a lazily filled tree of ready drives plus Desktop, Documents and
 * OneDrive, beside a panel of cards for the .vumspreset files in the current folder, each card
 * with a scaled preview of up to four enabled windows. Tree selection, the Back, Forward and Up
 * buttons and the constructor all funnel into NavigateToFolder, which sets _currentPath, updates
 * the history list and rebuilds the cards. Back, Forward and Up then re-sync the tree through
 * SelectTreeViewPath, with _isNavigating set so that any SelectionChanged this raises adds no
 * second history entry. The start folder comes from the static MainWindow.PresetBrowserPath and is
 * written back on close. Double-tapping a card sets SelectedPresetPath and closes the window.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace PelbeVel
{
    public partial class PresetBrowserWindow : Window
    {
        /// <summary>
        /// Set only when a card is double-tapped, just before Close. It stays null if the window is
        /// closed any other way, so callers read it after the dialog ends to learn whether a preset
        /// was chosen.
        /// </summary>
        public string? SelectedPresetPath { get; private set; }
        
        /// <summary>
        /// Folder whose presets are on screen. It is empty until the first successful
        /// NavigateToFolder, which keeps Up disabled and stops OnClosed from saving anything.
        /// </summary>
        private string _currentPath = "";
        /// <summary>
        /// True while Back, Forward or SelectTreeViewPath changes the tree selection from code;
        /// OnFolderSelectionChanged then navigates without adding a history entry.
        /// </summary>
        private bool _isNavigating = false;
        private List<string> _navigationHistory = new List<string>();
        /// <summary>
        /// Index of the current entry in _navigationHistory, where -1 means the history is empty.
        /// Back is possible when it is above 0 and Forward when it is below the last index.
        /// </summary>
        private int _historyIndex = -1;

        public PresetBrowserWindow()
        {
            InitializeComponent();
            // The tree must be built before ExpandToPath runs below, because that method reads
            // FolderTree.ItemsSource.
            InitializeFolderTree();
            
            // Navigate to the preset browser path if it exists
            if (!string.IsNullOrEmpty(MainWindow.PresetBrowserPath) && Directory.Exists(MainWindow.PresetBrowserPath))
            {
                // Expand tree to the preset browser folder and select it
                ExpandToPath(MainWindow.PresetBrowserPath);
                // Navigate to the folder (this will show its presets)
                NavigateToFolder(MainWindow.PresetBrowserPath, addToHistory: true);
            }
        }
        
        /// <summary>
        /// Expands the tree view to show and select the specified path.
        /// </summary>
        private void ExpandToPath(string targetPath)
        {
            if (string.IsNullOrEmpty(targetPath))
                return;
            
            // Split the path into components
            var pathParts = targetPath.Split(System.IO.Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
            if (pathParts.Length == 0)
                return;
            
            // Find the root drive
            var rootDrive = pathParts[0];
            // Gives the first part the colon form that drive Tags start with. For example,
            // "C:\Presets\Live" splits into "C:", "Presets" and "Live", and rootDrive "C:" matches
            // the drive item tagged "C:\".
            if (!rootDrive.EndsWith(":"))
                rootDrive += ":";
            
            // Get the tree items
            var rootItems = FolderTree.ItemsSource as List<TreeViewItem>;
            // ItemsSource is the List built in InitializeFolderTree; the cast yields null only if
            // that list was never assigned.
            if (rootItems == null)
                return;
            
            // Find the matching root item (This PC or quick access)
            foreach (var item in rootItems)
            {
                // "This PC" is first in the list, so a drive match wins over a Desktop or
                // Documents match. If no drive item matches, the loop goes on to the quick-access
                // entries.
                if (item.Tag?.ToString() == "ROOT")
                {
                    // This PC - expand it and find the drive
                    item.IsExpanded = true;
                    // Drive items are built up front in InitializeFolderTree, so this search needs
                    // no lazy loading.
                    var driveItem = item.Items.OfType<TreeViewItem>()
                        .FirstOrDefault(i => i.Tag?.ToString()?.StartsWith(rootDrive, StringComparison.OrdinalIgnoreCase) == true);
                    if (driveItem != null)
                    {
                        ExpandTreeViewItemToPath(driveItem, targetPath);
                        break;
                    }
                }
                else if (item.Tag is string folderPath && targetPath.StartsWith(folderPath, StringComparison.OrdinalIgnoreCase))
                {
                    // Quick access folder that matches
                    ExpandTreeViewItemToPath(item, targetPath);
                    // Stops at the first quick-access root whose path is a prefix of the target,
                    // so only one root is expanded per call.
                    break;
                }
            }
        }
        
        /// <summary>
        /// Recursively expands a tree item to reveal the target path.
        /// </summary>
        private void ExpandTreeViewItemToPath(TreeViewItem item, string targetPath)
        {
            var itemPath = item.Tag as string;
            // Placeholder "Loading..." items carry a null Tag, and the descent ends on them.
            if (itemPath == null)
                return;
            
            // Load subfolders if needed
            LoadSubfolders(item, itemPath);
            
            // Expand this item
            item.IsExpanded = true;
            
            // Check if this is the target
            if (itemPath.Equals(targetPath, StringComparison.OrdinalIgnoreCase))
            {
                item.IsSelected = true;
                return;
            }
            
            // Check children
            foreach (var childItem in item.Items.OfType<TreeViewItem>())
            {
                var childPath = childItem.Tag as string;
                // Descends into the first child whose path is a prefix of the target. From "C:\"
                // with target "C:\Presets\Live", it goes to "C:\Presets" and then to
                // "C:\Presets\Live", where the equality check selects it. If no child matches, the
                // walk ends with this item expanded and nothing selected.
                if (childPath != null && targetPath.StartsWith(childPath, StringComparison.OrdinalIgnoreCase))
                {
                    ExpandTreeViewItemToPath(childItem, targetPath);
                    break;
                }
            }
        }
        
        /// <summary>
        /// Runs on every close, including after a preset is picked, so the next dialog opens in the
        /// last folder shown.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            
            // Save the current path to MainWindow's static property
            if (!string.IsNullOrEmpty(_currentPath) && Directory.Exists(_currentPath))
            {
                // MainWindow.PresetBrowserPath is static, so the folder carries over to every
                // later PresetBrowserWindow in the same process. A folder that has been removed
                // since it was shown is not saved.
                MainWindow.PresetBrowserPath = _currentPath;
            }
        }

        /// <summary>
        /// Initializes the folder tree with drives and common locations.
        /// Uses lazy loading for Windows Explorer-like behavior.
        /// </summary>
        private void InitializeFolderTree()
        {
            // The top-level nodes are one "This PC" node with a child per drive, then Desktop,
            // Documents and OneDrive when those folders exist.
            var rootItems = new List<TreeViewItem>();

            // Add "This PC" style root with drives
            var thisPC = new TreeViewItem { Header = "This PC", Tag = "ROOT" };
            
            // Drives that report not ready are left out of the tree entirely.
            var drives = DriveInfo.GetDrives().Where(d => d.IsReady);
            foreach (var drive in drives)
            {
                // The Header shows the drive name and volume label, while the Tag holds the root
                // path that ExpandToPath and LoadSubfolders work with.
                var driveItem = new TreeViewItem
                {
                    Header = $"{drive.Name} ({drive.VolumeLabel})",
                    Tag = drive.RootDirectory.FullName
                };
                // Add a dummy child to show expand arrow (lazy loading)
                driveItem.Items.Add(new TreeViewItem { Header = "Loading...", Tag = null });
                thisPC.Items.Add(driveItem);
            }
            rootItems.Add(thisPC);

            // Add Desktop
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            if (Directory.Exists(desktop))
            {
                var desktopItem = new TreeViewItem { Header = "Desktop", Tag = desktop };
                desktopItem.Items.Add(new TreeViewItem { Header = "Loading...", Tag = null });
                rootItems.Add(desktopItem);
            }

            // Add Documents
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (Directory.Exists(documents))
            {
                var docsItem = new TreeViewItem { Header = "Documents", Tag = documents };
                docsItem.Items.Add(new TreeViewItem { Header = "Loading...", Tag = null });
                rootItems.Add(docsItem);
            }

            // Add OneDrive if available
            var oneDrive = Environment.GetEnvironmentVariable("OneDrive");
            // OneDrive is located through the OneDrive environment variable and shown only if that
            // folder exists.
            if (!string.IsNullOrEmpty(oneDrive) && Directory.Exists(oneDrive))
            {
                var oneDriveItem = new TreeViewItem { Header = "OneDrive", Tag = oneDrive };
                oneDriveItem.Items.Add(new TreeViewItem { Header = "Loading...", Tag = null });
                rootItems.Add(oneDriveItem);
            }

            // ExpandToPath and CollapseAllBelowPath cast ItemsSource back to List<TreeViewItem>,
            // so it must stay that type.
            FolderTree.ItemsSource = rootItems;

            // Handle tree expanded event for lazy loading
            FolderTree.AddHandler(TreeViewItem.ExpandedEvent, OnTreeItemExpanded, Avalonia.Interactivity.RoutingStrategies.Bubble);
        }

        /// <summary>
        /// Called when a tree item is expanded - lazy loads subfolders.
        /// </summary>
        private void OnTreeItemExpanded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // The "This PC" node is skipped because its drive children are built up front and
            // "ROOT" is not a folder. Placeholder items have a null Tag and fail the string test.
            if (e.Source is TreeViewItem item && item.Tag is string path && path != "ROOT")
            {
                LoadSubfolders(item, path);
            }
        }

        /// <summary>
        /// Loads subfolders into a tree item (lazy loading).
        /// </summary>
        private void LoadSubfolders(TreeViewItem parentItem, string path)
        {
            // Errors from listing a folder are swallowed, so expanding an unreadable folder raises
            // nothing to the caller.
            try
            {
                // Check if already loaded (has more than just the dummy item)
                if (parentItem.Items.Count == 1 && parentItem.Items[0] is TreeViewItem dummy && dummy.Header?.ToString() == "Loading...")
                {
                    // Clearing the placeholder first makes this load run once per item, since
                    // later expansions no longer find a lone placeholder and skip the block.
                    parentItem.Items.Clear();
                    
                    // Hidden folders are dropped and the rest are sorted by folder name.
                    var subDirs = Directory.GetDirectories(path)
                        .Where(d => !new DirectoryInfo(d).Attributes.HasFlag(FileAttributes.Hidden))
                        .OrderBy(d => Path.GetFileName(d));

                    foreach (var subDir in subDirs)
                    {
                        var dirName = Path.GetFileName(subDir);
                        var subItem = new TreeViewItem { Header = dirName, Tag = subDir };
                        
                        // Check if has subdirectories (for expand arrow)
                        try
                        {
                            var hasSubDirs = Directory.GetDirectories(subDir).Any();
                            if (hasSubDirs)
                            {
                                subItem.Items.Add(new TreeViewItem { Header = "Loading...", Tag = null });
                            }
                        }
                        catch { }
                        
                        // The subfolder is added whether or not its own listing failed; one that
                        // cannot be listed just shows no expand arrow.
                        parentItem.Items.Add(subItem);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Called when a tree item is selected - actually navigates upon selection.
        /// </summary>
        private void OnFolderSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Ignores "This PC" and placeholder items. While _isNavigating is set, the selection
            // came from code that manages history itself, so no entry is added.
            if (FolderTree.SelectedItem is TreeViewItem item && item.Tag is string path && path != "ROOT")
            {
                NavigateToFolder(path, addToHistory: !_isNavigating);
            }
        }

        /// <summary>
        /// Navigates to a folder and shows presets.
        /// </summary>
        private void NavigateToFolder(string path, bool addToHistory = true)
        {
            // A folder deleted since it entered the history or tree is ignored, leaving the
            // current view and history unchanged.
            if (!Directory.Exists(path))
                return;

            _currentPath = path;
            CurrentPathText.Text = path;

            if (addToHistory)
            {
                // Remove forward history if navigating to new folder
                if (_historyIndex < _navigationHistory.Count - 1)
                {
                    // For history [A, B, C] at index 0 after two Backs, this removes 2 entries
                    // from index 1, so adding D gives [A, D] with index 1.
                    _navigationHistory.RemoveRange(_historyIndex + 1, _navigationHistory.Count - _historyIndex - 1);
                }
                _navigationHistory.Add(path);
                _historyIndex = _navigationHistory.Count - 1;
            }

            // Buttons are refreshed after the index moves, so Back, Forward and Up match the new
            // position.
            UpdateNavigationButtons();
            // Cards are rebuilt on every navigation, including Back and Forward.
            LoadPresets(path);
        }

        /// <summary>
        /// Loads .vumspreset files from the specified folder.
        /// </summary>
        private void LoadPresets(string folderPath)
        {
            // Old cards are removed first, so a folder that cannot be read shows an empty panel
            // rather than the previous folder's presets.
            PresetPanel.Children.Clear();

            try
            {
                // Only this folder is searched, not its subfolders, and cards appear in order of
                // file name without the extension.
                var presetFiles = Directory.GetFiles(folderPath, "*.vumspreset")
                    .OrderBy(f => Path.GetFileNameWithoutExtension(f));

                foreach (var file in presetFiles)
                {
                    var presetCard = CreatePresetCard(file);
                    PresetPanel.Children.Add(presetCard);
                }
            }
            catch { }
        }

        /// <summary>
        /// Creates a preset card with visual preview using Canvas (Avalonia-compatible).
        /// </summary>
        private Border CreatePresetCard(string filePath)
        {
            // The Tag carries the preset's full path, which OnPresetCardDoubleTapped reads back as
            // the selection.
            var card = new Border
            {
                Width = 180,
                Margin = new Thickness(5),
                Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#333")),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(5),
                Cursor = new Cursor(StandardCursorType.Hand),
                Tag = filePath
            };

            var cardContent = new StackPanel { Spacing = 5 };

            // Preview area with windows drawn on Canvas
            var previewBorder = new Border
            {
                Width = 170,
                Height = 95,
                Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#1a1a2e")),
                CornerRadius = new CornerRadius(3),
                ClipToBounds = true
            };

            // The canvas size matches canvasW and canvasH in DrawPreviewWindows; changing one
            // without the other misplaces or clips the preview rectangles.
            var previewCanvas = new Canvas
            {
                Width = 170,
                Height = 95
            };

            // Try to load and draw preset preview on canvas
            try
            {
                var json = File.ReadAllText(filePath);
                // Parses with the AppJsonContext type info for MultiSourcePreset. A file that
                // cannot be read or parsed still gets a card, just with an empty preview.
                var preset = JsonSerializer.Deserialize<MultiSourcePreset>(json, AppJsonContext.Default.MultiSourcePreset);
                if (preset?.Windows != null)
                {
                    DrawPreviewWindows(previewCanvas, preset.Windows);
                }
            }
            catch { }

            previewBorder.Child = previewCanvas;
            cardContent.Children.Add(previewBorder);

            // Name label
            var nameLabel = new TextBlock
            {
                Text = Path.GetFileNameWithoutExtension(filePath),
                Foreground = new SolidColorBrush(Colors.White),
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            cardContent.Children.Add(nameLabel);

            card.Child = cardContent;

            // Double-click to select
            card.DoubleTapped += OnPresetCardDoubleTapped;

            return card;
        }

        /// <summary>
        /// Draws preview windows on a Canvas using Avalonia shapes.
        /// </summary>
        private void DrawPreviewWindows(Canvas canvas, VideoInputSnapshot[] windows)
        {
            // The preview maps a 1920×1080 layout onto the 170×95 canvas, so one layout unit
            // becomes about 0.0885 pixels across and 0.088 pixels down.
            const double canvasW = 170;
            const double canvasH = 95;
            const double logicalW = 1920;
            const double logicalH = 1080;
            
            double scaleX = canvasW / logicalW;
            double scaleY = canvasH / logicalH;

            // One fill colour per window slot; the loop below draws at most four windows, so the
            // index never runs past this array.
            string[] colors = { "#807C363D", "#808E9045", "#80476448", "#80404477" };

            for (int i = 0; i < windows.Length && i < 4; i++)
            {
                var w = windows[i];
                // Disabled windows are skipped but keep their slot, so numbers and colours stay
                // tied to each window's position in the array.
                if (!w.IsEnabled) continue;

                // Scale is a percentage of the full layout size; Scale 50 gives 960×540.
                double effectiveWidth = logicalW * (w.Scale / 100.0);
                double effectiveHeight = logicalH * (w.Scale / 100.0);

                // Crops are percentages of the scaled size; with CropLeft and CropRight both 10,
                // the width of 960 shrinks to 768.
                double cropLeft = w.CropLeft / 100.0;
                double cropRight = w.CropRight / 100.0;
                double cropTop = w.CropTop / 100.0;
                double cropBottom = w.CropBottom / 100.0;

                double croppedWidth = effectiveWidth * (1 - cropLeft - cropRight);
                double croppedHeight = effectiveHeight * (1 - cropTop - cropBottom);

                // PositionX and PositionY are offsets from the centred placement, in units of 1/32
                // of the width and 1/18 of the height; PositionX 8 moves the window 480 to the
                // right.
                double positionX = (w.PositionX / 32.0) * logicalW;
                double positionY = (w.PositionY / 18.0) * logicalH;

                // The window starts centred; with Scale 50, baseLeft is (1920 − 960) / 2 = 480 and
                // baseTop is 270.
                double baseLeft = (logicalW - effectiveWidth) / 2.0;
                double baseTop = (logicalH - effectiveHeight) / 2.0;
                double cropOffsetX = effectiveWidth * cropLeft;
                double cropOffsetY = effectiveHeight * cropTop;

                // A left crop moves the visible part right. With CropLeft 10 and PositionX 0, x =
                // 480 + 0 + 96 = 576, which becomes rectX 51 on the canvas, with rectW 768 ×
                // 0.0885 ≈ 68.
                double x = baseLeft + positionX + cropOffsetX;
                double y = baseTop + positionY + cropOffsetY;

                // Kept at least one pixel, so a heavily cropped or tiny window still shows.
                double rectW = Math.Max(1, croppedWidth * scaleX);
                double rectH = Math.Max(1, croppedHeight * scaleY);
                double rectX = x * scaleX;
                double rectY = y * scaleY;

                // Use Avalonia Rectangle shape
                var rect = new Avalonia.Controls.Shapes.Rectangle
                {
                    Width = rectW,
                    Height = rectH,
                    Fill = new SolidColorBrush(Avalonia.Media.Color.Parse(colors[i])),
                    RadiusX = w.CornerRadius * scaleX,
                    RadiusY = w.CornerRadius * scaleY
                };
                Canvas.SetLeft(rect, rectX);
                Canvas.SetTop(rect, rectY);
                canvas.Children.Add(rect);

                // Add window index text
                var text = new TextBlock
                {
                    Text = (i + 1).ToString(),
                    Foreground = new SolidColorBrush(Colors.White),
                    FontSize = Math.Min(rectW, rectH) * 0.5,
                    FontWeight = Avalonia.Media.FontWeight.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The TextBlock's width is unknown before layout, so the number is placed roughly
                // centred by shifting it left 0.3 and up 0.6 of the font size from the rectangle's
                // centre.
                double textX = rectX + rectW / 2 - text.FontSize * 0.3;
                double textY = rectY + rectH / 2 - text.FontSize * 0.6;
                Canvas.SetLeft(text, textX);
                Canvas.SetTop(text, textY);
                canvas.Children.Add(text);
            }
        }

        /// <summary>
        /// Double-click on preset card selects it.
        /// </summary>
        private void OnPresetCardDoubleTapped(object? sender, TappedEventArgs e)
        {
            // The sender is the card Border, because CreatePresetCard attaches this handler to
            // each card.
            if (sender is Border card && card.Tag is string path)
            {
                SelectedPresetPath = path;
                // The path is stored before Close, so it is already in place when the caller
                // resumes after the dialog ends.
                Close();
            }
        }

        /// <summary>
        /// Back navigation.
        /// </summary>
        private void OnBackClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Back moves the index first and passes addToHistory false, so the list stays intact
            // for Forward.
            if (_historyIndex > 0)
            {
                _historyIndex--;
                _isNavigating = true;
                var path = _navigationHistory[_historyIndex];
                NavigateToFolder(path, addToHistory: false);
                // Re-syncs the tree with the folder now shown; any SelectionChanged this raises
                // reloads the same folder without adding history.
                SelectTreeViewPath(path);
                _isNavigating = false;
            }
        }

        /// <summary>
        /// Forward navigation.
        /// </summary>
        private void OnForwardClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Forward mirrors Back, stepping the index up within the existing list without
            // changing it.
            if (_historyIndex < _navigationHistory.Count - 1)
            {
                _historyIndex++;
                _isNavigating = true;
                var path = _navigationHistory[_historyIndex];
                NavigateToFolder(path, addToHistory: false);
                SelectTreeViewPath(path);
                _isNavigating = false;
            }
        }

        /// <summary>
        /// Navigate to parent folder.
        /// </summary>
        private void OnUpClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_currentPath))
            {
                // GetParent returns null at a drive root, so Up does nothing there.
                var parent = Directory.GetParent(_currentPath);
                if (parent != null)
                {
                    // Up counts as a new navigation, so it adds a history entry and drops any
                    // forward entries.
                    NavigateToFolder(parent.FullName);
                    SelectTreeViewPath(parent.FullName);
                }
            }
        }
        
        /// <summary>
        /// Selects the tree view item for the given path and ensures it's visible.
        /// Collapses nodes that aren't needed for navigation (like Windows Explorer).
        /// </summary>
        private void SelectTreeViewPath(string targetPath)
        {
            if (string.IsNullOrEmpty(targetPath))
                return;
                
            // Both collapsing and expanding can change the selection, and the flag keeps the
            // resulting SelectionChanged events from adding history.
            _isNavigating = true;
            
            // First, collapse everything except the path we need to show
            CollapseAllBelowPath(targetPath);
            
            // Now expand to show the target path
            ExpandToPath(targetPath);
            
            // Resets the flag unconditionally, which also ends the flag that OnBackClick and
            // OnForwardClick set before their own reset.
            _isNavigating = false;
        }
        
        /// <summary>
        /// Collapses all tree items that are not in the path to the target.
        /// </summary>
        private void CollapseAllBelowPath(string targetPath)
        {
            // Get all root items
            var rootItems = FolderTree.ItemsSource as List<TreeViewItem>;
            if (rootItems == null)
                return;
                
            foreach (var rootItem in rootItems)
            {
                CollapseItemsNotInPath(rootItem, targetPath);
            }
        }
        
        /// <summary>
        /// Recursively collapses items that are not needed to show the target path.
        /// </summary>
        private void CollapseItemsNotInPath(TreeViewItem item, string targetPath)
        {
            var itemPath = item.Tag as string;
            
            // Skip root items (This PC)
            if (itemPath == null || itemPath == "ROOT")
            {
                // "This PC" and placeholder items have no folder path, so they are never collapsed
                // themselves; only their children are tested.
                foreach (var childItem in item.Items.OfType<TreeViewItem>())
                {
                    CollapseItemsNotInPath(childItem, targetPath);
                }
                return;
            }
            
            // If this item is NOT an ancestor of (or equal to) the target path, collapse it
            bool isAncestorOrSelf = targetPath.StartsWith(itemPath, StringComparison.OrdinalIgnoreCase) ||
                                    itemPath.Equals(targetPath, StringComparison.OrdinalIgnoreCase);
            
            // For target "C:\Presets\Live", "C:\" is kept open while "D:\" is collapsed and
            // deselected. A collapsed item's subtree is not visited, since its children are hidden
            // anyway.
            if (!isAncestorOrSelf)
            {
                item.IsExpanded = false;
                item.IsSelected = false;
                return;
            }
            
            // This item is an ancestor of the target - keep expanded and check children
            foreach (var childItem in item.Items.OfType<TreeViewItem>())
            {
                CollapseItemsNotInPath(childItem, targetPath);
            }
        }

        /// <summary>
        /// Updates the state of back/forward/up navigation buttons.
        /// </summary>
        private void UpdateNavigationButtons()
        {
            // Back and Forward follow the history index. Up is enabled only when the current
            // folder has a parent, so it is off at a drive root or before any folder is shown.
            BackButton.IsEnabled = _historyIndex > 0;
            ForwardButton.IsEnabled = _historyIndex < _navigationHistory.Count - 1;
            var parentDir = string.IsNullOrEmpty(_currentPath) ? null : Directory.GetParent(_currentPath);
            UpButton.IsEnabled = !string.IsNullOrEmpty(_currentPath) && parentDir != null;
        }
    }
}
