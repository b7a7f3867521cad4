/*
 * Lists one folder of the device's FTP storage and lets the user download, upload by drag and
 * drop, rename, delete and create folders there. LoadDirectoryAsync fills _fileList, which the
 * DataGrid shows through a filtered collection view driven by the search box and type dropdown.
 * Each FTP action opens its own anonymous, passive-mode FtpWebRequest to _ftpHost; short commands
 * run through Task.Run, while transfers stream 64 KB chunks and post progress to the UI at most
 * every 100 ms. Downloads and uploads share one cancellation source, the Stop button and the
 * progress bar. Every changing action first checks IsRecordingActive, and after a change the
 * folder is reloaded and the other storage device setting is switched away and back.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Controls.Primitives;

namespace PelbeVel;

// Window that lists the GoStream's FTP storage and downloads, uploads,
// renames and deletes files there. Downloads go to the local download
// folder chosen with the Browse button.
public partial class DownloadWindow : Window
{
    // Status-label brushes. Allocated once so we don't allocate per
    // status update.
    private static readonly IBrush _statusDefaultBrush = new SolidColorBrush(Color.Parse("#AAA"));
    private static readonly IBrush _statusErrorBrush = new SolidColorBrush(Color.Parse("#FF6666"));

    /// <summary>
    /// Extensions a listed file must have to be shown at all. The lookup strips the dot and ignores
    /// case, so "clip.MP4" is listed, while "notes.txt" or a name with no extension (empty string)
    /// is skipped.
    /// </summary>
    private static readonly HashSet<string> allowedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "mp4", "jpg", "png", "wav"
    };

    // File extensions the manual upload feature is allowed to push, keyed by
    // the *current folder name*, so the upload code can decide whether to
    // allow an upload into a folder at all and which extension(s) it
    // accepts there.
    private static readonly Dictionary<string, string[]> _uploadAllowedExtensions = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
    {
        ["videos 1"] = new[] { "mp4" },
        ["videos 2"] = new[] { "mp4" },
        ["player 1"] = new[] { "mp4" },
        ["player 2"] = new[] { "mp4" },
        ["images"]   = new[] { "jpg", "png" },
    };

    /// <summary>
    /// Runs when the window opens and, through the handler posted from the constructor, whenever
    /// IsRecordActive or IsIsoActive changes.
    /// </summary>
    private void UpdateRecordingState()
    {
        // Read once so every branch below works from the same recording state.
        var isRecording = IsRecordingActive();
        // Re-evaluate the New Folder button whenever recording state changes
        // too.
        UpdateNewFolderButton();
        if (isRecording) {
            DownloadButton.IsEnabled = false;
            StatusText.Text = RecordingBlockedMessage;
            StatusText.Foreground = _statusErrorBrush;
        }
        else {
            // A running transfer keeps the button disabled; DownloadFilesAsync and
            // UploadFilesAsync re-enable it themselves in their finally blocks.
            if (!_isDownloading && !_isUploading) {
                DownloadButton.IsEnabled = true;
            }
            StatusText.Foreground = _statusDefaultBrush;
            // Only the blocked message is replaced, so a status such as a finished download stays
            // visible after recording stops.
            if (StatusText.Text == RecordingBlockedMessage) {
                StatusText.Text = "Ready";
            }
        }
    }

    /// <summary>
    /// Lists the folder on a worker thread, keeps only the relevant folders and media files, then
    /// rebuilds the type filter and New Folder state from the new list.
    /// </summary>
    private async Task LoadDirectoryAsync(string path)
    {
        try
        {
            StatusText.Text = $"Loading {path}...";
            
            // The blocking FTP call runs on the thread pool; the await resumes on the UI thread,
            // so _fileList can be changed directly afterwards.
            var directories = await Task.Run(() => GetFtpDirectoryListing(path));
            // Stored once the listing succeeds so the folder checks used later (UpdateNewFolderButton,
            // upload rules, path building for downloads) refer to this folder.
            _currentPath = path;

            // Filter to show only working folders we need (hide system folders like TextFiles, PlaylistUploader, LicensePlayer)
            _fileList.Clear();
            // Folder names shown when browsing outside the root and outside the kept trees; the
            // comparison ignores case.
            var keepFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "ISO_record", "videos 1", "videos 2", "videos", "images", "player 1", "player 2", "record PGM&ISO"
            };
            // At the root every directory is listed, whatever its name.
            var atVeryRoot = path == "/" || string.IsNullOrEmpty(path);
            // Inside these folders every subfolder is shown.
            var unfilteredFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "ISO_record", "record PGM&ISO"
            };
            // True when any path segment is one of the unfiltered folders; for example
            // "/ISO_record/cam1" gives true and "/videos 1" gives false.
            var insideKeptTree = path.Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Any(segment => unfilteredFolders.Contains(segment));
            // Anything inside an "images" folder also shows every subfolder.
            insideKeptTree |= IsInsideImagesFolder(path);
            // Directories first, then files, each sorted naturally
            foreach (var item in directories
                .OrderByDescending(f => f.IsDirectory)
                .ThenBy(f => f.Name, NaturalStringComparer.Instance))
            {
                // Only the root and the kept trees show every directory
                if (!atVeryRoot && !insideKeptTree)
                {
                    // Example: at "/videos 1" a subfolder named "TextFiles" is skipped, while one
                    // named "images" is kept.
                    if (item.IsDirectory && !keepFolders.Contains(item.Name))
                    {
                        continue; // Skip system directories
                    }
                }
                // The extension filter applies to files at every level, including the root and the
                // kept trees.
                if (!item.IsDirectory)
                {
                    // Only show media files with allowed extensions
                    var ext = Path.GetExtension(item.Name).TrimStart('.');
                    // allowedFiles ignores case, so ".WAV" passes just as ".wav" does.
                    if (!allowedFiles.Contains(ext))
                    {
                        continue; // Skip other system files
                    }
                }
                // Each add updates the bound view, which applies MatchesSearch to the new item.
                _fileList.Add(item);
            }
            
            // Has to follow the fill so the dropdown lists the types present in this folder; it
            // also refreshes the view.
            RebuildTypeFilter();
            UpdateNewFolderButton();
            // Replaces any "Showing x of y" text that ApplySearch may have just written.
            StatusText.Text = $"Loaded {_fileList.Count} items from {path}";
        }
        catch (Exception ex)
        {
            // A failed load keeps the previous folder and its list.
            StatusText.Text = DescribeListingError(ex);
        }
    }

    // Turns a failed directory listing into an actionable message. FTP runs over
    // its own TCP connection (port 21), which over a remote network is usually
    // not reachable.
    private static string DescribeListingError(Exception ex)
    {
        // Only connection-level failures get the reachability hint; protocol errors from the
        // server, such as a missing folder, fall through to the raw message.
        if (ex is WebException web &&
            (web.Status == WebExceptionStatus.NameResolutionFailure
             || web.Status == WebExceptionStatus.ConnectFailure
             || web.Status == WebExceptionStatus.ConnectionClosed
             || web.Status == WebExceptionStatus.Timeout))
        {
            return "The FTP server of the GoStream (port 21) cannot be reached. Over a remote network, use a VPN - forwarding the control port is not enough.";
        }

        return $"Error: {ex.Message}";
    }

    /// <summary>
    /// Sends LIST with details and parses each returned line; lines ParseFtpLine cannot read, and
    /// the "." and ".." entries, are left out. Exceptions reach LoadDirectoryAsync.
    /// </summary>
    private List<FtpFileInfo> GetFtpDirectoryListing(string path)
    {
        var files = new List<FtpFileInfo>();

        try
        {
            // path is appended right after the host, so it must begin with "/", as every caller's
            // path does.
            var request = (FtpWebRequest)WebRequest.Create($"ftp://{_ftpHost}{path}");
            request.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
            request.Credentials = new NetworkCredential("anonymous", "");
            request.UseBinary = true;
            request.UsePassive = true;
            // 10 000 ms, that is 10 s before GetResponse gives up.
            request.Timeout = 10000;

            using (var response = (FtpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    var ftpFile = ParseFtpLine(line);
                    if (ftpFile != null && ftpFile.Name != "." && ftpFile.Name != "..")
                    {
                        files.Add(ftpFile);
                    }
                }
            }
        }
        catch (Exception)
        {
            throw;
        }

        return files;
    }

    /// <summary>
    /// Reads one Unix-style listing line. Example: "-rw-r--r-- 1 u g 1048576 Mar 5 14:30 clip
    /// 01.mp4" splits into size 1048576 (field 4), month "Mar", day "5", time "14:30" and name
    /// "clip 01.mp4" (fields 8 onwards).
    /// </summary>
    internal FtpFileInfo? ParseFtpLine(string line)
    {
        try
        {
            var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Lines with fewer than nine fields, such as a "total 12" header, are not entries.
            if (parts.Length < 9)
                return null;

            // Only a leading 'd' marks a directory; every other entry type counts as a file.
            bool isDirectory = line.StartsWith("d");
            long size = 0;
            // A size field that is not a number leaves the size at 0.
            long.TryParse(parts[4], out size);

            string month = parts[5];
            string day = parts[6];
            string timeOrYear = parts[7];
            // Fallback used when any part of the date below fails to parse.
            DateTime dateCreated = DateTime.Now;

            try
            {
                int monthNum = GetMonthNumber(month);
                int dayNum = int.Parse(day);
                // A "HH:mm" field carries no year, so the current year is assumed.
                int year = DateTime.Now.Year;
                int hour = 0, minute = 0;

                if (timeOrYear.Contains(":"))
                {
                    var timeParts = timeOrYear.Split(':');
                    hour = int.Parse(timeParts[0]);
                    minute = int.Parse(timeParts[1]);
                }
                else
                {
                    // A year in that field means no time is given, so the entry is dated at 00:00.
                    year = int.Parse(timeOrYear);
                }

                // Invalid combinations, such as day 31 in a 30-day month, throw and are caught
                // below, keeping the fallback date.
                dateCreated = new DateTime(year, monthNum, dayNum, hour, minute, 0);
            }
            catch { }

            // Fields 8 onwards are rejoined so names containing spaces survive.
            string name = string.Join(" ", parts.Skip(8));

            return new FtpFileInfo
            {
                Name = name,
                IsDirectory = isDirectory,
                Size = size,
                DateCreated = dateCreated
            };
        }
        catch
        {
            // Any other parse failure drops the line instead of aborting the whole listing.
            return null;
        }
    }

    /// <summary>
    /// Maps three-letter English month names in any case; an unknown value becomes January.
    /// </summary>
    private int GetMonthNumber(string month)
    {
        return month.ToLower() switch
        {
            "jan" => 1,
            "feb" => 2,
            "mar" => 3,
            "apr" => 4,
            "may" => 5,
            "jun" => 6,
            "jul" => 7,
            "aug" => 8,
            "sep" => 9,
            "oct" => 10,
            "nov" => 11,
            "dec" => 12,
            _ => 1
        };
    }

    /// <summary>
    /// Lets the user pick the local download folder; a cancelled picker returns no entries and
    /// leaves the current folder unchanged.
    /// </summary>
    private async void OnSelectDirectoryClick(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return;

        var folderDialog = topLevel.StorageProvider;
        var options = new FolderPickerOpenOptions
        {
            Title = "Select Download Directory",
            AllowMultiple = false
        };

        var result = await folderDialog.OpenFolderPickerAsync(options);
        if (result.Count > 0)
        {
            _downloadDir = result[0].Path.LocalPath;
            DirectoryTextBox.Text = _downloadDir;
            // Also stored on MainWindow so a later window instance starts with this folder.
            MainWindow.DownloadDir = _downloadDir;
        }
    }

    // Opens the currently selected download directory in the OS file
    // manager so the user can manually copy files in or out (instead
    // of using Download / Upload buttons).
    private void OnOpenDirectoryClick(object? sender, RoutedEventArgs e)
    {
        // "-" is the text box's initial text, so it counts as no folder chosen.
        if (string.IsNullOrEmpty(_downloadDir) || _downloadDir == "-") {
            StatusText.Text = "Please select a download directory first.";
            return;
        }

        try {
            // UseShellExecute on a folder path delegates to the OS file
            // manager.
            Process.Start(new ProcessStartInfo {
                FileName = _downloadDir,
                UseShellExecute = true,
            });
        } catch (Exception ex) {
            StatusText.Text = $"Error opening directory: {ex.Message}";
        }
    }
    
    /// <summary>
    /// A double tap on a directory opens it; on a file it downloads that one file after the same
    /// checks the Download button makes.
    /// </summary>
    private async void OnFileListDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (FileListGrid.SelectedItem is FtpFileInfo selectedItem)
        {
            if (selectedItem.IsDirectory)
            {
                // TrimEnd prevents a double slash at the root: "/" + "images" gives "/images", and
                // "/images" + "x" gives "/images/x".
                var newPath = _currentPath.TrimEnd('/') + "/" + selectedItem.Name;
                await LoadDirectoryAsync(newPath);
            }
            else
            {
                if (IsRecordingActive()) {
                    StatusText.Text = RecordingBlockedMessage;
                    StatusText.Foreground = _statusErrorBrush;
                    return;
                }
                if (string.IsNullOrEmpty(_downloadDir) || _downloadDir == "-")
                {
                    StatusText.Text = "Please select a download directory first.";
                    return;
                }
                await DownloadFilesAsync(new[] { selectedItem });
            }
        }
    }
    
    /// <summary>
    /// Downloads the selected files after the recording and download-folder checks.
    /// </summary>
    private async void OnDownloadClick(object? sender, RoutedEventArgs e)
    {
        if (IsRecordingActive()) {
            StatusText.Text = RecordingBlockedMessage;
            StatusText.Foreground = _statusErrorBrush;
            return;
        }
        if (string.IsNullOrEmpty(_downloadDir) || _downloadDir == "-")
        {
            StatusText.Text = "Please select a download directory first.";
            return;
        }

        // Selected directories are dropped; a selection of only folders ends in the message below.
        var selectedFiles = FileListGrid.SelectedItems?.Cast<FtpFileInfo>().Where(f => !f.IsDirectory).ToList();
        if (selectedFiles == null || selectedFiles.Count == 0)
        {
            StatusText.Text = "Please select files to download.";
            return;
        }

        await DownloadFilesAsync(selectedFiles);
    }
    
    /// <summary>
    /// Downloads the files one after another into _downloadDir under unique local names, while the
    /// Stop button is live.
    /// </summary>
    private async Task DownloadFilesAsync(IEnumerable<FtpFileInfo> files)
    {
        // A second call while a download is running returns at once.
        if (_isDownloading || _isUploading) return;
        
        _isDownloading = true;
        // A fresh source per batch; OnStopDownloadClick cancels it.
        _downloadCts = new CancellationTokenSource();
        DownloadButton.IsEnabled = false;
        StopButton.IsEnabled = true;
        
        try
        {
            // Copied once so the count and the loop see the same files.
            var filesToDownload = files.ToList();
            int totalFiles = filesToDownload.Count;
            int currentFileIndex = 0;

            foreach (var file in filesToDownload)
            {
                // Checked between files; a cancel during a file is handled inside
                // DownloadFileAsync through the same token.
                if (_downloadCts.Token.IsCancellationRequested)
                    break;
                
                currentFileIndex++;
                var filePath = _currentPath.TrimEnd('/') + "/" + file.Name;
                // Files with the same name may already be in the download
                // folder (for example from two different player folders).
                // A blind overwrite would lose one of them; instead pick
                // a numeric suffix (audiotrack01_1.wav, _2.wav, …) so
                // every download survives.
                var localPath = GetUniqueLocalPath(_downloadDir, file.Name);

                // Each file is awaited to completion before the next starts.
                await DownloadFileAsync(filePath, localPath, file.Size, currentFileIndex, totalFiles, _downloadCts.Token);
            }

            if (!_downloadCts.Token.IsCancellationRequested)
            {
                StatusText.Text = $"Download finished. Files saved to: {_downloadDir}";
            }
            else
            {
                StatusText.Text = "Download cancelled.";
            }
        }
        catch (OperationCanceledException)
        {
            // Raised by the token checks inside DownloadFileAsync, which has already removed that
            // file's partial copy.
            StatusText.Text = "Download cancelled.";
        }
        catch (Exception ex)
        {
            // Any other failure stops the batch; files finished earlier stay in the download
            // folder.
            StatusText.Text = $"Download error: {ex.Message}";
        }
        finally
        {
            _isDownloading = false;
            // Re-enabled only when no recording started during the transfer.
            DownloadButton.IsEnabled = !IsRecordingActive();
            StopButton.IsEnabled = false;
            DownloadProgressBar.Value = 0;
            // Nulling the field makes a later Stop click do nothing.
            _downloadCts?.Dispose();
            _downloadCts = null;
        }
    }

    // Returns a path inside `directory` that doesn't yet exist. If
    // `fileName` is free, returns it unchanged. Otherwise inserts
    // / increments a "_N" suffix before the extension until a free
    // name is found:
    //   audiotrack01.wav    -> audiotrack01_1.wav -> audiotrack01_2.wav -> …
    //   still0001.jpg       -> still0001_1.jpg    -> still0001_2.jpg    -> …
    private static string GetUniqueLocalPath(string directory, string fileName)
    {
        // Returns the first free path, trying the name as given and then numbered variants.
        var candidate = Path.Combine(directory, fileName);
        // Rejects names that resolve outside the folder, for example "../x.wav"; the IOException
        // ends the batch in DownloadFilesAsync with a download error message.
        if (!IsInsideDirectory(directory, candidate)) {
            throw new IOException($"Invalid file name: {fileName}");
        }
        if (!File.Exists(candidate)) {
            return candidate;
        }

        var baseName = Path.GetFileNameWithoutExtension(fileName);
        var ext      = Path.GetExtension(fileName);

        // Compute the starting "_N" by stripping an existing trailing
        // "_<digits>" from the base so we continue the existing
        // _1/_2/_3 chain instead of stacking "_1_1.wav".
        int n = 1;
        var stem = baseName;
        // The greedy first group takes everything up to the last underscore: "a_1_2" gives stem
        // "a_1" and next number 3.
        var trailing = Regex.Match(baseName, @"^(.*)_(\d+)$");
        if (trailing.Success) {
            stem = trailing.Groups[1].Value;
            // Example: if "still0001_3.jpg" is requested and exists, the stem becomes "still0001"
            // and the first try is "still0001_4.jpg".
            n    = int.Parse(trailing.Groups[2].Value) + 1;
        }

        // Ends as soon as a free name is found.
        while (true) {
            var nextName = $"{stem}_{n}{ext}";
            var nextPath = Path.Combine(directory, nextName);
            // The numbered name is checked again because it is built from the same file name.
            if (!IsInsideDirectory(directory, nextPath)) {
                throw new IOException($"Invalid file name: {fileName}");
            }
            if (!File.Exists(nextPath)) {
                return nextPath;
            }
            n++;
        }
    }

    // True when `path` resolves to an entry below `directory`.
    private static bool IsInsideDirectory(string directory, string path)
    {
        // GetFullPath resolves ".." segments before the comparison.
        var baseFull = Path.GetFullPath(directory);
        if (!Path.EndsInDirectorySeparator(baseFull)) {
            // The trailing separator keeps a sibling such as "dl2" from matching the base "dl":
            // "dl\" is not a prefix of "dl2\a.wav".
            baseFull += Path.DirectorySeparatorChar;
        }
        var full = Path.GetFullPath(path);
        // Ignores case on Windows, where file names usually ignore case; elsewhere the match is
        // exact.
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // The length test rejects the folder itself, which is what Path.Combine gives for an empty
        // file name.
        return full.Length > baseFull.Length && full.StartsWith(baseFull, comparison);
    }

    /// <summary>
    /// Streams one remote file into localPath, reporting speed, time left and percent on the UI
    /// thread.
    /// </summary>
    private async Task DownloadFileAsync(string remotePath, string localPath, long totalSize, int fileIndex, int totalFiles, CancellationToken ct)
    {
        var stopwatch = Stopwatch.StartNew();
        long downloadedBytes = 0;

        try
        {
            var request = (FtpWebRequest)WebRequest.Create($"ftp://{_ftpHost}{remotePath}");
            request.Method = WebRequestMethods.Ftp.DownloadFile;
            request.Credentials = new NetworkCredential("anonymous", "");
            request.UseBinary = true;
            request.UsePassive = true;

            using (var response = (FtpWebResponse)await request.GetResponseAsync())
            using (var ftpStream = response.GetResponseStream())
            using (var fileStream = File.Create(localPath))
            {
                // Each read is at most 65 536 bytes.
                byte[] buffer = new byte[65536]; // 64KB buffer
                int bytesRead;
                var lastUpdate = DateTime.Now;

                // The token is passed to the read, so Stop can end a read that is waiting on the
                // network.
                while ((bytesRead = await ftpStream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    
                    await fileStream.WriteAsync(buffer, 0, bytesRead, ct);
                    downloadedBytes += bytesRead;

                    // Limits UI updates to roughly ten per second, however fast the chunks arrive.
                    if ((DateTime.Now - lastUpdate).TotalMilliseconds > 100)
                    {
                        lastUpdate = DateTime.Now;
                        var elapsedSeconds = stopwatch.Elapsed.TotalSeconds;
                        // Average speed since the start in MiB/s; for example 50 MiB after 10 s
                        // gives 5.00.
                        var speedMBps = elapsedSeconds > 0 ? (downloadedBytes / 1024.0 / 1024.0) / elapsedSeconds : 0;
                        // Percent of the size from the listing; a listed size of 0 leaves the bar
                        // at 0.
                        var progress = totalSize > 0 ? (downloadedBytes / (double)totalSize) * 100 : 0;
                        
                        var remainingBytes = totalSize - downloadedBytes;
                        // Example: 100 MiB total, 40 MiB done at 5 MiB/s leaves 12 s, shown as
                        // "00:12".
                        var remainingSeconds = speedMBps > 0 ? (remainingBytes / 1024.0 / 1024.0) / speedMBps : 0;
                        var remainingTime = TimeSpan.FromSeconds(remainingSeconds).ToString(@"mm\:ss");

                        var fileName = Path.GetFileName(remotePath);
                        
                        // Awaiting the UI update makes the loop wait until the status and bar are
                        // written.
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            StatusText.Text = $"[{fileIndex}/{totalFiles}] {fileName} - {speedMBps:F2} MB/s - {remainingTime} remaining";
                            DownloadProgressBar.Value = progress;
                        });
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled download deletes its partial file, ignoring any error while deleting,
            // then rethrows so the batch reports the cancel.
            try { if (File.Exists(localPath)) File.Delete(localPath); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Cancels whichever transfer is running, since downloads and uploads share this source; null
    /// when nothing runs.
    /// </summary>
    private void OnStopDownloadClick(object? sender, RoutedEventArgs e)
    {
        _downloadCts?.Cancel();
    }

    private async void OnRootDirectoryClick(object? sender, RoutedEventArgs e)
    {
        await LoadDirectoryAsync("/");
    }

    /// <summary>
    /// Loads the parent of the current folder.
    /// </summary>
    private async void OnUpDirectoryClick(object? sender, RoutedEventArgs e)
    {
        // Already at root - nothing to go up to.
        if (_currentPath == "/" || _currentPath == "") {
            return;
        }

        // Path shape is "/foo/bar"; the segments are every entry between
        // slashes. Drop the last one and rejoin with a leading slash.
        var trimmed = _currentPath.TrimEnd('/');
        var segments = trimmed.Split('/');
        // Example: "/images/ISO_record/" trims to "/images/ISO_record", splits into "", "images",
        // "ISO_record", and the first two rejoin to "/images"; "/images" gives "/".
        var parent = "/" + string.Join("/", segments.Take(segments.Length - 1)).TrimStart('/');
        if (string.IsNullOrEmpty(parent)) {
            parent = "/";
        }
        await LoadDirectoryAsync(parent);
    }

    /// <summary>
    /// Returns the last path segment: "/videos 1/" gives "videos 1", and the root gives an empty
    /// string.
    /// </summary>
    private string CurrentFolderName()
    {
        var trimmed = _currentPath.TrimEnd('/');
        var idx = trimmed.LastIndexOf('/');
        return idx >= 0 ? trimmed[(idx + 1)..] : trimmed;
    }

    /// <summary>True when any ancestor folder in the current FTP path is named
    /// "images" (case-insensitive) - i.e. the user is browsing the stills
    /// (.jpg/.png) folder tree, which includes images/ISO_record too.</summary>
    private static bool IsInsideImagesFolder(string path)
    {
        // Any segment counts, so "/Images/ISO_record" is inside an images folder.
        return path.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Any(segment => segment.Equals("images", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Returns true when the manual-upload feature should be
    /// available in the currently displayed folder. Upload is allowed
    /// in `videos 1`, `videos 2`, `player 1`, `player 2`, and `images`
    /// (and anything inside an images folder) only. Any other folder is
    /// read-only from this UI's perspective.</summary>
    private bool IsUploadAllowedInCurrentFolder()
    {
        // Named upload folders, or anything inside an "images" folder.
        // The player/videos folders allow .mp4 only; images/* accepts
        // .jpg and .png.
        return _uploadAllowedExtensions.ContainsKey(CurrentFolderName())
               || IsInsideImagesFolder(_currentPath);
    }

    /// <summary>Returns the set of destination file extensions permitted
    /// in the currently displayed folder - 'mp4' for videos 1 / videos 2 /
    /// player 1 / player 2, 'jpg' / 'png' for images, or empty if
    /// upload is not permitted here.</summary>
    private string[] AllowedUploadExtensions()
    {
        // The folder's own name is checked first, so "/images/player 1" allows only mp4 even
        // though it sits inside images.
        if (_uploadAllowedExtensions.TryGetValue(CurrentFolderName(), out var exts)) {
            return exts;
        }
        // "images/ISO_record" and anything else nested inside images.
        return IsInsideImagesFolder(_currentPath)
            ? _uploadAllowedExtensions["images"]
            : Array.Empty<string>();
    }

    /// <summary>Single source of truth for the New Folder button's enabled
    /// state: only when the device supports upload, the current folder is
    /// 'images' and no recording is active. Called whenever the current
    /// path or recording state changes.</summary>
    private void UpdateNewFolderButton()
    {
        // All three must hold; the folder must itself be named images, so "/images/ISO_record"
        // disables the button.
        NewFolderButton.IsEnabled = DeviceCapabilities.Current.SupportsUpload
                                    && CurrentFolderName().Equals("images", StringComparison.OrdinalIgnoreCase)
                                    && !IsRecordingActive();
    }

    /// <summary>
    /// Creates a subfolder in the current images folder, named through the dialog, then reloads the
    /// listing.
    /// </summary>
    private async void OnNewFolderClick(object? sender, RoutedEventArgs e) {
        // Safety net behind the greyed-out button - current folder is
        // not 'images' (the only folder where creating subfolders is
        // permitted) or recording is active.
        UpdateNewFolderButton();
        // Re-reads the conditions so a click that arrives after recording started does nothing.
        if (!NewFolderButton.IsEnabled) {
            return;
        }

        // The current names are passed to the dialog.
        var existingNames = _fileList.Select(f => f.Name).ToList();
        var folderName = await RenameFileDialog.ShowNewFolderAsync(this, existingNames);
        // A null or empty result means the dialog was cancelled.
        if (string.IsNullOrEmpty(folderName)) {
            return;
        }

        try {
            var remotePath = _currentPath.TrimEnd('/') + "/" + folderName;
            // The blocking FTP command runs off the UI thread.
            await Task.Run(() => MakeFtpDirectory(remotePath));
            StatusText.Text = $"Folder created: {folderName}";
        }
        catch (Exception ex) {
            StatusText.Text = $"Create folder failed: {ex.Message}";
        }

        // Reloads whether or not the create succeeded, so the list matches the server.
        await LoadDirectoryAsync(_currentPath);
    }

    /// <summary>
    /// Sends a make-directory command; GetResponse throws a WebException when the server refuses
    /// it, and the response is disposed at once.
    /// </summary>
    private void MakeFtpDirectory(string remotePath) {
        var request = (FtpWebRequest)WebRequest.Create($"ftp://{_ftpHost}{remotePath}");
        request.Method = WebRequestMethods.Ftp.MakeDirectory;
        request.Credentials = new NetworkCredential("anonymous", "");
        request.UsePassive = true;
        request.Timeout = 10000;
        using ((FtpWebResponse)request.GetResponse()) { }
    }

    // Opens the combined Stills & Memory window.
    private void OnOpenStillsClick(object? sender, RoutedEventArgs e) {
        // Without a view model the button does nothing.
        _viewModel?.OpenStillsMemory();
    }

    /// <summary>
    /// Either recording flag blocks changes; without a view model recording never counts as active.
    /// </summary>
    private bool IsRecordingActive() {
        return _viewModel != null && (_viewModel.IsRecordActive || _viewModel.IsIsoActive);
    }

    // Returns the local files referenced by the drag.
    private static IReadOnlyList<IStorageItem> GetDraggedFiles(DragEventArgs e) {
        // Collects every dragged item that carries a file; other items are skipped, and a drag
        // without data gives an empty list.
        var dataTransfer = e.DataTransfer;
        if (dataTransfer is null)
            return Array.Empty<IStorageItem>();
        var paths = new List<IStorageItem>();
        foreach (var item in dataTransfer.Items) {
            if (!item.Contains(DataFormat.File))
                continue;
            var storage = item.TryGetValue(DataFormat.File);
            if (storage is not null)
                paths.Add(storage);
        }
        return paths;
    }
    
    /// <summary>
    /// Runs repeatedly while a drag moves over the window and sets the cursor effect, showing a
    /// reason label next to the cursor when a drop would be refused.
    /// </summary>
    private void OnDragOver(object? sender, DragEventArgs e)
    {
        var uploadAvailable = DeviceCapabilities.Current.SupportsUpload;
        var uploadAllowedInFolder = IsUploadAllowedInCurrentFolder();
        var files = GetDraggedFiles(e);
        var hasFiles = files.Count > 0;

        if (uploadAvailable && uploadAllowedInFolder && hasFiles) {
            // Even with the right folder selected, refuse the drop while
            // recording, AND refuse it if no dragged file matches the
            // folder's allowed extension. Lock down at drag time rather
            // than reject at drop time so the cursor visibly shows
            // "no" before the user releases.
            if (IsRecordingActive()) {
                e.DragEffects = DragDropEffects.None;
                ShowDragOverlayAt(e.GetPosition(DragOverlayCanvas),
                                  "Upload not allowed while recording");
                return;
            }
            var allowedDottedExt = AllowedUploadExtensions()
                .Select(x => "." + x)
                .ToHashSet(StringComparer.Ordinal);
            // TryGetLocalPath gives null for items without a local path. The ordinal match means
            // "A.JPG" does not count for ".jpg". One matching file is enough to allow the drop;
            // the rest are filtered in OnDrop.
            var anyAllowedFile = files
                .Select(f => f.TryGetLocalPath())
                .Any(p => p != null && allowedDottedExt.Contains(Path.GetExtension(p)));
            if (!anyAllowedFile) {
                var dottedList = string.Join(", ", AllowedUploadExtensions().Select(x => "." + x));
                e.DragEffects = DragDropEffects.None;
                ShowDragOverlayAt(e.GetPosition(DragOverlayCanvas),
                                  $"Only {dottedList} (lowercase) files allowed here");
                return;
            }
        }

        // Reached when the drop is allowed or upload is not possible here at all; in the second
        // case the cursor shows no drop but no label appears.
        HideDragOverlay();
        if (uploadAvailable && uploadAllowedInFolder && hasFiles) {
            e.DragEffects = DragDropEffects.Copy;
        }
        else {
            e.DragEffects = DragDropEffects.None;
        }
    }

    // Positions the DragOverlayLabel at the cursor (offset 16px right and
    // down) and sets its text. The overlay sits in a Canvas on top of the
    // window content.
    private void ShowDragOverlayAt(Point cursor, string message) {
        // Example: canvas 600 wide, label 200 wide, cursor at x 500 gives x 516; 516 + 200 passes
        // 600, so x becomes 400.
        DragOverlayText.Text = message;
        var x = cursor.X + 16;
        var y = cursor.Y + 16;
        // Keep the label fully inside the canvas. If the cursor is near
        // the right/bottom edge, shift it back inside instead of
        // letting it run off-screen with content clipped.
        var labelWidth = DragOverlayLabel.Bounds.Width;
        var labelHeight = DragOverlayLabel.Bounds.Height;
        var canvasWidth = DragOverlayCanvas.Bounds.Width;
        var canvasHeight = DragOverlayCanvas.Bounds.Height;
        // A zero width means the label has not been measured yet, so no clamping is done.
        if (labelWidth > 0 && x + labelWidth > canvasWidth)
            x = Math.Max(0, canvasWidth - labelWidth);
        if (labelHeight > 0 && y + labelHeight > canvasHeight)
            y = Math.Max(0, canvasHeight - labelHeight);
        Canvas.SetLeft(DragOverlayLabel, x);
        Canvas.SetTop(DragOverlayLabel, y);
        if (!DragOverlayLabel.IsVisible)
            DragOverlayLabel.IsVisible = true;
    }

    private void HideDragOverlay() {
        if (DragOverlayLabel.IsVisible)
            DragOverlayLabel.IsVisible = false;
    }

    /// <summary>
    /// Removes the label once the drag leaves the window.
    /// </summary>
    private void OnDragLeave(object? sender, RoutedEventArgs e) {
        HideDragOverlay();
    }

    /// <summary>
    /// Repeats the drag checks at drop time, reporting each refusal in the status line, then
    /// uploads the files whose extensions fit this folder.
    /// </summary>
    private async void OnDrop(object? sender, DragEventArgs e)
    {
        HideDragOverlay();

        if (!DeviceCapabilities.Current.SupportsUpload) {
            StatusText.Text = "Upload is not available on this device.";
            return;
        }

        if (IsRecordingActive()) {
            StatusText.Text = "Upload not allowed while recording";
            return;
        }

        if (!IsUploadAllowedInCurrentFolder()) {
            StatusText.Text = "Upload is not allowed in this folder.";
            return;
        }

        var storageFiles = GetDraggedFiles(e);
        if (storageFiles.Count == 0)
            return;

        // Filter by the allowed extension for THIS folder
        // (videos 1 / videos 2 / player 1 / player 2 = mp4 only, images
        // = jpg/png only). Case-sensitive match (lowercase only).
        var allowedDottedExt = AllowedUploadExtensions()
            .Select(x => "." + x)
            .ToHashSet(StringComparer.Ordinal);
        // Files with other extensions are left out of the batch: dropping "a.mp4" and "b.MOV" into
        // "videos 1" uploads only "a.mp4".
        var localFiles = storageFiles
            .Select(f => f.TryGetLocalPath())
            .Where(p => p != null && allowedDottedExt.Contains(Path.GetExtension(p!)))
            .Cast<string>()
            .ToList();

        // Every dropped file was refused, so nothing is sent.
        if (localFiles.Count == 0) {
            var dotted = string.Join(", ", AllowedUploadExtensions().Select(x => "." + x));
            StatusText.Text = $"Only {dotted} (lowercase) files can be uploaded.";
            return;
        }

        await UploadFilesAsync(localFiles);
    }

    /// <summary>
    /// Uploads the files one after another into the current folder, then reloads it and refreshes
    /// the other storage device.
    /// </summary>
    private async Task UploadFilesAsync(List<string> localFiles) {
        // Refused while either a download or an upload runs.
        if (_isUploading || _isDownloading)
            return;

        _isUploading = true;
        // Shares the download source so the same Stop button cancels the upload.
        _downloadCts = new CancellationTokenSource();
        DownloadButton.IsEnabled = false;
        StopButton.IsEnabled = true;

        try {
            int totalFiles = localFiles.Count;
            int currentFileIndex = 0;

            foreach (var localPath in localFiles) {
                if (_downloadCts.Token.IsCancellationRequested)
                    break;

                currentFileIndex++;
                var fileName = Path.GetFileName(localPath);
                // The local file name is kept unchanged on the device.
                var remotePath = _currentPath.TrimEnd('/') + "/" + fileName;

                await UploadFileAsync(localPath, remotePath, currentFileIndex, totalFiles, _downloadCts.Token);
            }

            if (!_downloadCts.Token.IsCancellationRequested) {
                StatusText.Text = $"Upload finished. {totalFiles} file(s) uploaded.";
                // Reload and refresh run only when every file was sent.
                await LoadDirectoryAsync(_currentPath);
                RefreshOtherStorageDevice();
            }
            else {
                StatusText.Text = "Upload cancelled.";
            }
        }
        catch (OperationCanceledException) {
            StatusText.Text = "Upload cancelled.";
        }
        catch (Exception ex) {
            // A failure stops the remaining files; files uploaded earlier stay on the device.
            StatusText.Text = $"Upload error: {ex.Message}";
        }
        finally {
            _isUploading = false;
            DownloadButton.IsEnabled = !IsRecordingActive();
            StopButton.IsEnabled = false;
            DownloadProgressBar.Value = 0;
            _downloadCts?.Dispose();
            _downloadCts = null;
        }
    }

    /// <summary>
    /// Streams one local file to remotePath with the same progress reporting as DownloadFileAsync.
    /// </summary>
    private async Task UploadFileAsync(string localPath, string remotePath, int fileIndex, int totalFiles, CancellationToken ct) {
        var stopwatch = Stopwatch.StartNew();
        long uploadedBytes = 0;
        // Read before the transfer so progress and time left have a total.
        long totalSize = new FileInfo(localPath).Length;

        try {
            var request = (FtpWebRequest)WebRequest.Create($"ftp://{_ftpHost}{remotePath}");
            request.Method = WebRequestMethods.Ftp.UploadFile;
            request.Credentials = new NetworkCredential("anonymous", "");
            request.UseBinary = true;
            request.UsePassive = true;

            using var fileStream = File.OpenRead(localPath);
            // Opening the request stream starts the FTP transfer.
            using var ftpStream = await request.GetRequestStreamAsync();

            byte[] buffer = new byte[65536];
            int bytesRead;
            var lastUpdate = DateTime.Now;

            while ((bytesRead = await fileStream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0) {
                ct.ThrowIfCancellationRequested();

                await ftpStream.WriteAsync(buffer, 0, bytesRead, ct);
                uploadedBytes += bytesRead;

                // Same 100 ms throttle and formulas as the download loop.
                if ((DateTime.Now - lastUpdate).TotalMilliseconds > 100) {
                    lastUpdate = DateTime.Now;
                    var elapsedSeconds = stopwatch.Elapsed.TotalSeconds;
                    var speedMBps = elapsedSeconds > 0 ? (uploadedBytes / 1024.0 / 1024.0) / elapsedSeconds : 0;
                    var progress = totalSize > 0 ? (uploadedBytes / (double)totalSize) * 100 : 0;

                    var remainingBytes = totalSize - uploadedBytes;
                    var remainingSeconds = speedMBps > 0 ? (remainingBytes / 1024.0 / 1024.0) / speedMBps : 0;
                    var remainingTime = TimeSpan.FromSeconds(remainingSeconds).ToString(@"mm\:ss");

                    var fileName = Path.GetFileName(localPath);

                    await Dispatcher.UIThread.InvokeAsync(() => {
                        StatusText.Text = $"Uploading [{fileIndex}/{totalFiles}] {fileName} - {speedMBps:F2} MB/s - {remainingTime} remaining";
                        DownloadProgressBar.Value = progress;
                    });
                }
            }

            // Requests the server's final response after all bytes have been written.
            using var response = (FtpWebResponse)await request.GetResponseAsync();
        }
        catch (OperationCanceledException) {
            throw;
        }
    }

    // Right-click on a file row disables Delete and Rename while
    // recording. Right-click on a directory shows no menu at all.
    private void OnFileListContextRequested(object? sender, ContextRequestedEventArgs e) {
        // Only the current row, SelectedItem, is checked here.
        if (FileListGrid.SelectedItem is FtpFileInfo selected && selected.IsDirectory) {
            e.Handled = true;
            return;
        }
        // The Delete item's header spells out why it is disabled.
        if (IsRecordingActive()) {
            DeleteMenuItem.IsEnabled = false;
            DeleteMenuItem.Header = "Delete  (Not allowed while recording)";
        }
        else {
            DeleteMenuItem.IsEnabled = true;
            DeleteMenuItem.Header = "Delete";
        }
        // Rename is only shown on devices that support upload, so the
        // right-click menu doesn't show a grayed-out entry that doesn't
        // explain why.
        RenameMenuItem.IsVisible = DeviceCapabilities.Current.SupportsUpload;
        // Rename only makes sense for one file at a time. Keep the item
        // disabled (and the header explaining why) when multiple items
        // are selected.
        var selectedFiles = FileListGrid.SelectedItems?.Cast<FtpFileInfo>().Where(f => !f.IsDirectory).ToList();
        // True only for exactly one selected file; a null selection compares as false.
        var renameable = selectedFiles?.Count == 1;
        if (IsRecordingActive()) {
            RenameMenuItem.IsEnabled = false;
            RenameMenuItem.Header = "Rename...  (Not allowed while recording)";
        }
        else {
            RenameMenuItem.IsEnabled = renameable;
            // Two or more files get the "Select one file" hint; none gets the plain header with
            // the item disabled.
            RenameMenuItem.Header = selectedFiles?.Count > 1
                ? "Rename...  (Select one file)"
                : "Rename...";
        }
    }

    /// <summary>
    /// Renames the one selected file through the dialog, then reloads the folder and refreshes the
    /// other storage device.
    /// </summary>
    private async void OnRenameClick(object? sender, RoutedEventArgs e) {
        if (IsRecordingActive()) {
            StatusText.Text = "Rename not allowed while recording";
            return;
        }
        var selectedFiles = FileListGrid.SelectedItems?.Cast<FtpFileInfo>()
            .Where(f => !f.IsDirectory).ToList();
        if (selectedFiles is null || selectedFiles.Count != 1) {
            return;   // The menu item is disabled then, but guard cheaply.
        }
        var file = selectedFiles[0];
        if (!DeviceCapabilities.Current.SupportsUpload) {
            return;   // Item is hidden on devices without upload support.
        }
        // The names already in the current folder - the rename dialog
        // uses that list for its collision check so the user can't
        // rename onto an existing file.
        var existingNames = _fileList.Select(f => f.Name).ToList();
        var newName = await RenameFileDialog.ShowAsync(this, file.Name, existingNames);
        // Cancelled dialog or unchanged name: no FTP call.
        if (string.IsNullOrEmpty(newName) || newName == file.Name) {
            return;
        }
        try {
            var remotePath = _currentPath.TrimEnd('/') + "/" + file.Name;
            // The old name goes into the path; RenameFtpFile receives only the new bare name.
            await Task.Run(() => RenameFtpFile(remotePath, newName));
            StatusText.Text = $"Renamed to {newName}";
        }
        catch (Exception ex) {
            StatusText.Text = $"Rename failed: {ex.Message}";
        }
        // Reloads even after a failed rename, so the list shows the server's state.
        await LoadDirectoryAsync(_currentPath);
        RefreshOtherStorageDevice();
    }

    // Search/filter: MatchesSearch is the DataGridCollectionView filter.
    // Directories always stay visible; files must match the selected type
    // and the search text (name or type).
    private bool MatchesSearch(object? item) {
        // Items that are not FtpFileInfo are never hidden.
        if (item is not FtpFileInfo file) {
            return true;
        }
        if (file.IsDirectory) {
            return true;
        }
        // No selection or "All types" skips the type test; otherwise file.TypeText must equal the
        // choice ignoring case, so "MP4" matches "mp4".
        if (TypeFilterCombo.SelectedItem is string selectedType
            && selectedType != AllTypes
            && !string.Equals(file.TypeText, selectedType, StringComparison.OrdinalIgnoreCase)) {
            return false;
        }
        // The query is trimmed, so "  clip " matches names containing "clip"; an empty query shows
        // every file that passed the type test.
        var query = (SearchBox.Text ?? "").Trim();
        return query.Length == 0
               || file.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
               || file.TypeText.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Rebuilds the Type dropdown from the types present in the current
    /// folder, keeping the user's selection when that type is still available.</summary>
    private void RebuildTypeFilter() {
        // Remembered so the user's choice survives a new folder's list.
        string? previous = TypeFilterCombo.SelectedItem as string;
        var types = new List<string> { AllTypes };
        // Types are deduplicated and sorted ignoring case, so "JPG" and "jpg" give one entry;
        // empty types are left out.
        types.AddRange(_fileList
            .Where(f => !f.IsDirectory)
            .Select(f => f.TypeText)
            .Where(t => t.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(t => t, StringComparer.OrdinalIgnoreCase));

        // Changing ItemsSource and SelectedItem raises SelectionChanged; the flag keeps
        // OnTypeFilterChanged from refreshing in between, and ApplySearch runs once at the end.
        _rebuildingTypeFilter = true;
        try {
            TypeFilterCombo.ItemsSource = types;
            // A type missing from the new folder falls back to "All types".
            TypeFilterCombo.SelectedItem = previous != null && types.Contains(previous)
                ? previous
                : AllTypes;
        }
        finally {
            _rebuildingTypeFilter = false;
        }

        ApplySearch();
    }

    private void ApplySearch() {
        // Null when the window was built with the parameterless constructor, which never creates
        // the view.
        if (_fileView == null) {
            return;
        }
        // Runs MatchesSearch again over every item in _fileList.
        _fileView.Refresh();
        // Any user-driven filter? Then say how many files are shown.
        bool filtering = (SearchBox.Text ?? "").Trim().Length > 0
                         || (TypeFilterCombo.SelectedItem as string) is string t && t != AllTypes;
        if (filtering) {
            // Counts files only, since directories always stay visible; for example "Showing 3 of
            // 10 files".
            var shown = _fileView.Cast<FtpFileInfo>().Count(f => !f.IsDirectory);
            var total = _fileList.Count(f => !f.IsDirectory);
            StatusText.Text = $"Showing {shown} of {total} files";
        }
    }

    private void OnSearchChanged(object? sender, TextChangedEventArgs e) {
        ApplySearch();
    }

    private void OnTypeFilterChanged(object? sender, SelectionChangedEventArgs e) {
        // Skipped while RebuildTypeFilter swaps the items; it applies the search itself
        // afterwards.
        if (!_rebuildingTypeFilter) {
            ApplySearch();
        }
    }

    /// <summary>
    /// Each of these two changes raises its own event, so the view is refreshed through those
    /// handlers.
    /// </summary>
    private void OnClearSearchClick(object? sender, RoutedEventArgs e) {
        SearchBox.Text = "";
        TypeFilterCombo.SelectedItem = AllTypes;
    }

    // Opens the Player window.
    private void OnOpenPlayerClick(object? sender, RoutedEventArgs e) {
        _viewModel?.OpenPlayer();
    }

    /// <summary>FTP rename of a file on the storage. Only the directory
    /// entry is changed; no file data is transferred.</summary>
    private void RenameFtpFile(string remotePath, string newName) {
        // Sends a rename for remotePath with RenameTo; a refusal throws from GetResponse and is
        // reported by OnRenameClick.
        var request = (FtpWebRequest)WebRequest.Create($"ftp://{_ftpHost}{remotePath}");
        request.Method = WebRequestMethods.Ftp.Rename;
        request.RenameTo = newName;
        request.Credentials = new NetworkCredential("anonymous", "");
        request.UseBinary = true;
        request.UsePassive = true;
        request.Timeout = 10000;
        using var response = (FtpWebResponse)request.GetResponse();
    }

    // Delete the selected files (directories are skipped) from the storage device
    private async void OnDeleteClick(object? sender, RoutedEventArgs e) {
        // Deletes the selected files one by one, then reloads the folder and refreshes the other
        // storage device.
        if (IsRecordingActive()) {
            StatusText.Text = "Delete not allowed while recording";
            return;
        }

        var selectedItems = FileListGrid.SelectedItems?.Cast<FtpFileInfo>().ToList();
        if (selectedItems == null || selectedItems.Count == 0) {
            return;
        }

        var selectedFiles = selectedItems.Where(f => !f.IsDirectory).ToList();
        if (selectedFiles.Count == 0)
        {
            return;
        }

        // Sequential deletes; when one fails the loop goes on with the next file.
        foreach (var file in selectedFiles) {
            try {
                var remotePath = _currentPath.TrimEnd('/') + "/" + file.Name;
                await Task.Run(() => DeleteFtpFile(remotePath));
            }
            catch (Exception) {
            }
        }

        // The reload shows which files are actually gone.
        await LoadDirectoryAsync(_currentPath);
        RefreshOtherStorageDevice();
    }

    // Forces a refresh of the other storage device after the FTP directory
    // on the device has changed (delete / upload / rename) by switching the
    // setting away and back to the current device.
    private void RefreshOtherStorageDevice() {
        // Nothing to refresh without a view model.
        if (_viewModel == null) {
            return;
        }
        // Kept so the setting can be restored after the switch below.
        string current = _viewModel.Settings.OtherStorageDevice;
        // Switches to this fixed value first.
        _viewModel.Settings.RequestSetOtherStorageDevice("G0stream");
        // When no device was set before, the setting stays on the fixed value.
        if (!string.IsNullOrEmpty(current)) {
            _viewModel.Settings.RequestSetOtherStorageDevice(current);
        }
    }
    
    private void DeleteFtpFile(string remotePath)
    {
        // Sends a delete command with a 10 s timeout; a refusal throws from GetResponse to the
        // caller.
        var request = (FtpWebRequest)WebRequest.Create($"ftp://{_ftpHost}{remotePath}");
        request.Method = WebRequestMethods.Ftp.DeleteFile;
        request.Credentials = new NetworkCredential("anonymous", "");
        request.UseBinary = true;
        request.UsePassive = true;
        request.Timeout = 10000;

        using ((FtpWebResponse)request.GetResponse()) { }
    }
}
