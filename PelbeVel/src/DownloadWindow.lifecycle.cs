/*
 * Builds the window. The parameterless constructor only loads the XAML controls; the main one
 * stores the device address and view model, wraps _fileList in the filtered view, restores the
 * saved download folder, attaches the window-wide drag-and-drop handlers and subscribes to the
 * recording flags. The first recording check and root listing wait for Opened, and Closed removes
 * the view-model subscription.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Threading;
using System;
using System.IO;
using System.Linq;
using Avalonia.Collections;

namespace PelbeVel;

public partial class DownloadWindow : Window
{
    public DownloadWindow()
    {
        // Creates the named controls that every other constructor and handler uses.
        InitializeComponent();
    }

    /// <summary>Opens the file manager for the device at the given FTP
    /// address. The optional view model supplies the recording state and
    /// opens the Player and Stills windows.</summary>
    public DownloadWindow(string? ipAddress, string? deviceName, MainViewModel? viewModel = null) : this()
    {
        // A null address becomes an empty host.
        _ftpHost = ipAddress ?? string.Empty;
        _deviceName = deviceName ?? string.Empty;
        _viewModel = viewModel;

        // Wrap the FTP list once and let DataGrid bind to the wrapper.
        // The filter inspects IsDirectory + Type + Search query at
        // filter time, so live edits to the search box / type dropdown
        // just call _fileView.Refresh() instead of rebuilding the
        // ObservableCollection.
        _fileView = new DataGridCollectionView(_fileList) { Filter = MatchesSearch };
        // The grid binds to the view, not to _fileList, so filtering never changes the underlying
        // list.
        FileListGrid.ItemsSource = _fileView;
        // With the list still empty this leaves only "All types" in the dropdown, selected.
        RebuildTypeFilter();

        // Show the previously picked download folder (set in a prior session) instead of '-'
        if (!string.IsNullOrEmpty(MainWindow.DownloadDir))
        {
            // A folder saved earlier is used only if it still exists.
            if (Directory.Exists(MainWindow.DownloadDir))
            {
                _downloadDir = MainWindow.DownloadDir;
                DirectoryTextBox.Text = _downloadDir;
            }
            else
            {
                // Reset stale path so the textbox does not show a deleted folder
                MainWindow.DownloadDir = string.Empty;
            }
        }

        // Drag-and-drop upload: whole-window handlers so a drag works
        // from anywhere in the pane. OnDragOver still gates on the
        // current FTP folder so a drop into a read-only folder is
        // rejected while dragging.
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Registered on the window for direct and bubbled events, so drags over any child control
        // reach these handlers.
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragLeaveEvent, OnDragLeave, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Refresh New Folder / recording UI when the recording state changes.
        if (_viewModel != null) {
            // Only the two recording flags matter; Post moves the update onto the UI thread
            // whichever thread raises the event.
            _vmPropertyChangedHandler = (_, e) => {
                if (e.PropertyName == nameof(MainViewModel.IsRecordActive)
                    || e.PropertyName == nameof(MainViewModel.IsIsoActive)) {
                    Dispatcher.UIThread.Post(UpdateRecordingState);
                }
            };
            _viewModel.PropertyChanged += _vmPropertyChangedHandler;
        }
        // Without this the view model would keep calling into the closed window.
        Closed += (_, _) => {
            if (_viewModel != null && _vmPropertyChangedHandler != null) {
                _viewModel.PropertyChanged -= _vmPropertyChangedHandler;
            }
        };

        // The recording state is applied before the first listing, so the Download button and
        // status are right while the root folder loads.
        Opened += async (_, _) =>
        {
            UpdateRecordingState();
            await LoadDirectoryAsync("/");
        };
    }
}
