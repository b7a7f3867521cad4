/*
 * Holds the window's shared state: the device address, the current FTP path and local download
 * folder, the transfer flags with their shared cancellation source, the listed items and the
 * filtered view over them, and the view-model subscription used for the recording checks.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Input;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace PelbeVel;

public partial class DownloadWindow : Window
{
    // FTP host of the device, passed in by the constructor.
    private string _ftpHost = string.Empty;
    private string _deviceName = string.Empty;
    /// <summary>
    /// Always begins with "/"; the path-building code in the window appends "/name" after trimming
    /// trailing slashes.
    /// </summary>
    private string _currentPath = "/";
    /// <summary>
    /// Empty until a folder is picked or restored from MainWindow.DownloadDir; download checks
    /// treat empty or "-" as unset.
    /// </summary>
    private string _downloadDir = string.Empty;
    /// <summary>
    /// Set for the whole run of DownloadFilesAsync and cleared in its finally block.
    /// </summary>
    private bool _isDownloading;
    // The upload direction of the same pane. An upload does not start
    // while a download is running.
    private bool _isUploading;
    // Wrapped by _fileView; populated with FtpFileInfo items by LoadDirectoryAsync.
    private ObservableCollection<FtpFileInfo> _fileList = new ObservableCollection<FtpFileInfo>();
    /// <summary>
    /// One source for whichever transfer is running; null when idle, so Stop then does nothing.
    /// </summary>
    private System.Threading.CancellationTokenSource? _downloadCts;

    // Bound to the ViewModel's recording-state flags. Captured as a delegate so the
    // unsubscribe in Closed sees the same reference we attached in the constructor.
    private MainViewModel? _viewModel;
    /// <summary>
    /// Kept so Closed can remove exactly the handler the constructor attached.
    /// </summary>
    private PropertyChangedEventHandler? _vmPropertyChangedHandler;
    /// <summary>
    /// UpdateRecordingState compares the status text with this message to decide whether to restore
    /// "Ready".
    /// </summary>
    private const string RecordingBlockedMessage = "Download not allowed while recording";

    // Search/filter state for the File Manager toolbar. The
    // DataGridCollectionView wraps _fileList once in the constructor and
    // exposes the filtered view to the DataGrid; the Type dropdown is rebuilt
    // on every directory load because different folders hold different types.
    private DataGridCollectionView? _fileView;
    /// <summary>
    /// First dropdown entry, meaning no type filter; MatchesSearch and ApplySearch compare against
    /// it.
    /// </summary>
    private const string AllTypes = "All types";
    /// <summary>
    /// True only while RebuildTypeFilter replaces the dropdown items.
    /// </summary>
    private bool _rebuildingTypeFilter;
}
