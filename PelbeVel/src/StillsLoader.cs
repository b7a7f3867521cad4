/*
 * Copies a folder of still images on the device's own storage into its numbered still slots,
 * confirming each load. FindFolder locates the folder through FTP listings under a storage's
 * 'images' folder. LoadAllAsync maps the images to consecutive slots and hands them to
 * LoadSequenceAsync. That method sends set requests through the view model, keeps a bounded number
 * unconfirmed, and counts a slot as loaded only when StillInfoReceived reports that slot holding
 * the same file name. A static flag lets one sequence run at a time, because every reply arrives
 * through one shared event. Pixel sizes are read from the first bytes of each file over FTP, and
 * only feed the log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PelbeVel;

/// <summary>
/// Loads still images from the GoStream's storage into its still slots and
/// confirms each load by what the device reports back for the slot.
/// </summary>
public static class StillsLoader
{
    /// <summary>
    /// Extensions are stored without the dot and matched in any case, so "PHOTO.JPG" and "a.png"
    /// both count as images.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        { "jpg", "jpeg", "png" };

    // A sequence is stopped once this long passes without a single confirmation.
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(30);

    // After a cancel the run waits for what is already in flight to resolve, but
    // only this long.
    private static readonly TimeSpan FinalQuiet = TimeSpan.FromSeconds(2);
    /// <summary>
    /// After a cancel or a stall, the final per-slot check is cut off once it has run this long.
    /// </summary>
    private static readonly TimeSpan FinalCheckAfterCancel = TimeSpan.FromSeconds(5);

    // Images larger than this are reported as a warning before a load.
    public const int LargeImageWidth = 2400;
    public const int LargeImageHeight = 1350;
    public const long LargeImageBytes = 1_048_576;                 // 1 MB

    /// <summary>
    /// Lists a directory on the GoStream over FTP.
    /// </summary>
    public static List<FtpFileInfo> ListDirectory(string host, string path)
    {
        var files = new List<FtpFileInfo>();
        // The path is appended directly after the host, so it must start with "/".
        var request = (System.Net.FtpWebRequest)System.Net.WebRequest.Create($"ftp://{host}{path}");
        request.Method = System.Net.WebRequestMethods.Ftp.ListDirectoryDetails;
        request.Credentials = new System.Net.NetworkCredential("anonymous", "");
        request.UseBinary = true;
        request.UsePassive = true;
        // The timeout is in milliseconds, so an unanswered listing fails with an exception after
        // 10 seconds.
        request.Timeout = 10000;

        using (var response = (System.Net.FtpWebResponse)request.GetResponse())
        using (var reader = new StreamReader(response.GetResponseStream()))
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                var fileInfo = ParseFtpLine(line);
                // Lines that do not parse come back null and are dropped, along with the "." and
                // ".." entries.
                if (fileInfo != null && fileInfo.Name != "." && fileInfo.Name != "..")
                    files.Add(fileInfo);
            }
        }
        return files;
    }

    /// <summary>
    /// Expects a Unix-style listing line of at least nine space-separated fields. The entry is a
    /// folder when the line starts with "d", the size comes from the fifth field (0 if it is not a
    /// number), and the name is everything from the ninth field on. Example: "-rw-r--r-- 1 0 0
    /// 52431 a b c photo 1.jpg" gives the name "photo 1.jpg" and the size 52431.
    /// </summary>
    private static FtpFileInfo? ParseFtpLine(string line)
    {
        // Any parse failure returns null, so one odd line never fails the whole listing.
        try
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 9) return null;
            bool isDir = line.StartsWith("d");
            long.TryParse(parts[4], out long size);
            string name = string.Join(" ", System.Linq.Enumerable.Skip(parts, 8));
            return new FtpFileInfo { Name = name, IsDirectory = isDir, Size = size, DateCreated = DateTime.Now };
        }
        catch { return null; }
    }

    /// <summary>
    /// Keeps only the JPEG and PNG images, sorted by name, dropping folders
    /// and any other file.
    /// </summary>
    public static List<FtpFileInfo> ImagesOf(IEnumerable<FtpFileInfo> files) =>
        files.Where(f => !f.IsDirectory && ImageExtensions.Contains(
                Path.GetExtension(f.Name).TrimStart('.')))
             .OrderBy(f => f.Name, NaturalStringComparer.Instance).ToList();

    /// <summary>
    /// Makes one FTP listing of the folder and keeps only its images, in natural name order.
    /// </summary>
    public static List<FtpFileInfo> ListImages(string host, string folderPath) =>
        ImagesOf(ListDirectory(host, folderPath));

    /// <summary>
    /// Scans the root of the GoStream's storage for folders that carry an
    /// 'images' folder inside.
    /// </summary>
    public static List<string> FindStorages(string host)
    {
        var found = new List<string>();
        // Each root folder costs one more listing, so the time grows with the number of storages.
        foreach (var root in ListDirectory(host, "/").Where(f => f.IsDirectory))
        {
            // A root folder that cannot be listed is skipped, and the scan goes on to the others.
            try
            {
                if (ListDirectory(host, "/" + root.Name)
                        .Any(f => f.IsDirectory && f.Name.Equals("images", StringComparison.OrdinalIgnoreCase)))
                    found.Add(root.Name);
            }
            catch (Exception) { }
        }
        return found;
    }

    /// <summary>
    /// Loads every image from <paramref name="folder"/> into consecutive
    /// slots from <paramref name="firstSlot"/>, up to the device's last slot,
    /// and reports the first problem found.
    /// </summary>
    public static async Task<string?> LoadAllAsync(
        MainViewModel vm, string host, string folder, int firstSlot, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(host))
            return "the GoStream IP address is not known";
        // Two sequences sharing the one connection would mix up each other's replies.
        if (IsSequenceRunning)
            return "another still load is running - wait for it to finish";

        // Slot numbers are counted from 1 to the device's slot count, inclusive.
        int lastSlot = DeviceCapabilities.Current.StillSlotCount;
        if (firstSlot < 1 || firstSlot > lastSlot)
            return $"slot {firstSlot} is out of range (1-{lastSlot})";

        // A slow folder is a network round trip - run it off the UI thread so
        // the window stays responsive while it is waited on.
        string? usedFolder; List<FtpFileInfo> files; string? folderError;
        // Cancellation is rethrown so the caller sees the cancel. Any other failure of the folder
        // search becomes an error message instead of an exception.
        try
        {
            (usedFolder, files, folderError) = await Task.Run(() => FindFolder(host, folder), token);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return "cannot reach the GoStream storage: " + ex.Message; }
        if (folderError != null || usedFolder is null)
            return folderError ?? "folder not found: " + folder;

        var images = ImagesOf(files);
        if (images.Count == 0)
            return "there are no images in " + usedFolder;

        // Images beyond the last slot are left out. Example: 20 slots, firstSlot 18 and 10 images
        // give min(3, 10) = 3, filling slots 18 to 20.
        int count = Math.Min(lastSlot - firstSlot + 1, images.Count);
        StillsDiagnostics.MarkActive();
        StillsDiagnostics.Write($"LOADALL command: {count} image(s) from {usedFolder} into slots {firstSlot}-{firstSlot + count - 1}");

        var items = new List<StillLoadItem>();
        for (int k = 0; k < count; k++)
        {
            // The folder path is the FTP view, and "/mnt" is prefixed to it to form the device's
            // path. ReadImageSizes strips that prefix again.
            string devicePath = usedFolder.TrimEnd('/') + "/" + images[k].Name;
            // The device counts slots from 0, the slot numbers count from 1.
            items.Add(new StillLoadItem(firstSlot - 1 + k, firstSlot + k, "/mnt" + devicePath, images[k].Size));
        }
        // Read the pixel dimensions once, before the sequence, to warn about
        // large images in the log.
        if (StillsDiagnostics.Enabled)
        {
            // The sizes are read only when diagnostics logging is on, and for at most 10 seconds.
            var sizes = await Task.Run(() => ReadImageSizes(host, items.Select(i => i.DevicePath), TimeSpan.FromSeconds(10)), token);
            int large = sizes.Values.Count(s => IsLarge(s));
            if (large > 0)
            {
                // The area is computed as a long, so large dimensions cannot overflow int before
                // the comparison.
                var worst = sizes.Values.MaxBy(s => (long)s.Width * s.Height);
                StillsDiagnostics.Write($"LOADALL command: warning - {large} image(s) larger than {LargeImageWidth}×{LargeImageHeight}, largest {worst.Width}×{worst.Height}");
            }
        }

        // No progress callback is passed here, so this path reports only through the returned text
        // and the log.
        var result = await LoadSequenceAsync(vm, items, null, token);
        // A cancel surfaces as an exception only after the sequence has released its flag and
        // unsubscribed.
        token.ThrowIfCancellationRequested();
        // Disconnect is reported before stall, and stall before unconfirmed slots. Null means all
        // count images were confirmed.
        if (result.Disconnected)
            return $"the GoStream disconnected after {result.Confirmed} of {count} image(s)";
        if (result.Stalled)
            return $"the GoStream stopped answering - {result.Confirmed} of {count} image(s) loaded";
        if (result.Unconfirmed.Count > 0)
            return $"slot(s) {string.Join(", ", result.Unconfirmed)} did not load ({result.Confirmed} of {count} loaded)";
        return null;
    }

    /// <summary>
    /// One image handed to <see cref="LoadSequenceAsync"/>.
    /// </summary>
    public sealed record StillLoadItem(int DeviceIndex, int SlotNumber, string DevicePath, long Size)
    {
        /// <summary>
        /// The bare file name is what ReplyNamesImage compares device replies against.
        /// </summary>
        public string Name => Path.GetFileName(DevicePath);
    }

    // Up to this many loads are sent ahead of confirmations.
    private static int _maxInFlight = 4;
    public static int MaxInFlight
    {
        get => Volatile.Read(ref _maxInFlight);
        // Out-of-range values are clamped rather than rejected: 0 becomes 1 and 100 becomes 32. A
        // sequence reads the value once, when it starts.
        set => Volatile.Write(ref _maxInFlight, Math.Clamp(value, 1, 32));
    }

    /// <summary>
    /// 1 while a sequence owns the shared reply event, 0 otherwise. It is claimed atomically in
    /// LoadSequenceAsync and cleared in its finally block.
    /// </summary>
    private static int _sequenceRunning;
    public static bool IsSequenceRunning => Volatile.Read(ref _sequenceRunning) != 0;

    /// <summary>
    /// Built up during a sequence and returned to the caller. Unconfirmed holds slot numbers
    /// (counted from 1) of loads that were sent but never confirmed.
    /// </summary>
    public sealed class StillLoadResult
    {
        public int Confirmed { get; set; }
        public List<int> Unconfirmed { get; } = new();
        public bool Stalled { get; set; }
        public bool Cancelled { get; set; }
        public bool Disconnected { get; set; }
        /// <summary>How many loads were sent at all.</summary>
        public int Sent { get; set; }
    }

    /// <summary>
    /// Loads the given images with up to <see cref="MaxInFlight"/> sent
    /// before confirmations catch up, then asks for every slot once more
    /// and reports which were not confirmed.
    /// </summary>
    public static async Task<StillLoadResult> LoadSequenceAsync(
        MainViewModel vm,
        IReadOnlyList<StillLoadItem> items,
        Action<int, int, int, StillLoadItem>? progress,
        CancellationToken token)
    {
        var result = new StillLoadResult();
        // The atomic exchange catches a second caller even if both passed the IsSequenceRunning
        // check. The throw happens before the try, so it never clears the flag held by the running
        // sequence.
        if (Interlocked.Exchange(ref _sequenceRunning, 1) != 0)
            throw new InvalidOperationException("a still load is already running");
        int window = MaxInFlight;
        var gate = new object();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // All three collections are keyed by the device's 0-based slot index and are touched only
        // under gate, because replies can arrive on another thread.
        var expected = new Dictionary<int, StillLoadItem>();          // device slot index
        var pending = new Dictionary<int, TaskCompletionSource<bool>>();
        var verified = new HashSet<int>();
        // lastProgress is the time of the last confirmation and drives the stall test. lastAnswer
        // is the time of any reply for a sent slot. finalAnswers stays at -1 until the final check
        // starts and then counts replies.
        long lastProgress = 0;
        long lastAnswer = 0;
        int finalAnswers = -1;
        var inFlight = new List<Task<bool>>();
        StillsDiagnostics.Write($"SEQUENCE: {items.Count} image(s), at most {window} in flight");

        // Handler for every still info reply. Replies for slots this sequence did not send are
        // ignored. A reply for a sent slot counts as an answer even if it names another file. A
        // second confirmation of the same slot is dropped by verified.Add. Logging and progress
        // run after the lock is released.
        void onInfo(int index, string path)
        {
            StillLoadItem? verifiedItem = null;
            lock (gate)
            {
                if (!expected.TryGetValue(index, out var item)) return;
                lastAnswer = clock.ElapsedMilliseconds;
                if (finalAnswers >= 0) finalAnswers++;
                // A reply naming another image is not a confirmation.
                if (!ReplyNamesImage(item, path) || !verified.Add(index)) return;
                lastProgress = clock.ElapsedMilliseconds;
                result.Confirmed = verified.Count;
                verifiedItem = item;
                if (pending.Remove(index, out var tcs)) tcs.TrySetResult(true);
            }
            StillsDiagnostics.Write($"SEQUENCE: slot {verifiedItem.SlotNumber} confirmed");
            progress?.Invoke(result.Sent, result.Confirmed, items.Count, verifiedItem);
        }

        bool stalled()
        {
            // True once more than 30 s have passed since the last confirmation, or since the first
            // send if nothing has been confirmed yet.
            lock (gate) return clock.ElapsedMilliseconds - lastProgress > StallTimeout.TotalMilliseconds;
        }

        // Returns false on a stall or cancel rather than throwing.
        async Task<bool> awaitConfirmation(TaskCompletionSource<bool> tcs)
        {
            // Polls every 250 ms, so a stall or cancel is noticed without waiting on the
            // completion source forever. A cancelled delay only wakes WhenAny and does not throw
            // here.
            while (!tcs.Task.IsCompleted && !token.IsCancellationRequested && !stalled())
                await Task.WhenAny(tcs.Task, Task.Delay(250, token)).ConfigureAwait(false);
            return tcs.Task.IsCompleted;
        }

        // Subscribed before the first request, so a fast reply cannot be lost; unsubscribed in
        // finally.
        vm.StillInfoReceived += onInfo;
        try
        {
            for (int i = 0; i < items.Count && !token.IsCancellationRequested; i++)
            {
                // This loop is the sliding window. With window 4, items 1 to 4 are sent at once,
                // and item 5 waits until one of them resolves. A false result without a cancel
                // means no confirmation came for 30 s.
                while (inFlight.Count >= window && !token.IsCancellationRequested && !result.Stalled)
                {
                    var done = await Task.WhenAny(inFlight);
                    inFlight.Remove(done);
                    if (!await done && !token.IsCancellationRequested) result.Stalled = true;
                }
                if (token.IsCancellationRequested) { result.Cancelled = true; break; }
                if (result.Stalled)
                {
                    StillsDiagnostics.Write($"SEQUENCE: the GoStream confirmed nothing for {StallTimeout.TotalSeconds:0} s - no more images are sent");
                    break;
                }
                // The connection is checked before each send, so a drop stops sending and marks
                // Disconnected.
                if (!vm.IsConnected) { result.Disconnected = true; break; }

                var item = items[i];
                // Continuations run asynchronously, so TrySetResult inside onInfo's lock never
                // runs awaiting code while gate is held.
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                lock (gate)
                {
                    // The slot is registered before the request goes out, so a reply that arrives
                    // at once finds it.
                    expected[item.DeviceIndex] = item;
                    pending[item.DeviceIndex] = tcs;
                    // The stall is measured from the first load rather than from the start.
                    if (result.Sent == 0) lastProgress = clock.ElapsedMilliseconds;
                }
                result.Sent++;
                progress?.Invoke(result.Sent, result.Confirmed, items.Count, item);
                var devicePath = item.DevicePath;
                StillsDiagnostics.Write($"SEQUENCE: slot {item.SlotNumber} ({i + 1}/{items.Count}) {item.DevicePath}" +
                    (item.Size > 0 ? $", {(item.Size / 1024.0):0} KB" : ""));
                // The confirmation wait starts before the request, for the same reason.
                inFlight.Add(awaitConfirmation(tcs));
                vm.RequestSetStill(item.DeviceIndex, devicePath);
            }

            // Drains the remaining window. It stops early on cancel or at the first stall.
            while (inFlight.Count > 0 && !token.IsCancellationRequested && !result.Stalled)
            {
                var done = await Task.WhenAny(inFlight);
                inFlight.Remove(done);
                if (!await done && !token.IsCancellationRequested) result.Stalled = true;
            }
            if (token.IsCancellationRequested)
            {
                result.Cancelled = true;
                StillsDiagnostics.Write("SEQUENCE: cancelled - checking what was loaded");
            }

            // One check per slot, after everything has been attempted.
            if (vm.IsConnected && result.Sent > 0)
            {
                // Counting final answers from 0 and resetting lastAnswer starts the quiet-period
                // measurement.
                lock (gate) { finalAnswers = 0; lastAnswer = clock.ElapsedMilliseconds; }
                foreach (var index in expected.Keys.ToList())
                    vm.RequestGetStill(index);
                // Waits for every slot to be confirmed, or for the replies to
                // go quiet.
                var waitClock = System.Diagnostics.Stopwatch.StartNew();
                // Polls every 200 ms. It ends when every sent slot is verified, when at least as
                // many replies as slots have come in and 2 s passed with none, on disconnect, 5 s
                // after a cancel or stall, or after 30 s with no confirmation.
                while (vm.IsConnected)
                {
                    bool done, gaveUp;
                    lock (gate)
                    {
                        done = verified.Count >= expected.Count;
                        gaveUp = finalAnswers >= expected.Count
                            && clock.ElapsedMilliseconds - lastAnswer > FinalQuiet.TotalMilliseconds;
                    }
                    if (done || gaveUp || !vm.IsConnected) break;
                    // After a cancel or a stall the check is cut short.
                    if ((result.Cancelled || result.Stalled) && waitClock.Elapsed > FinalCheckAfterCancel) break;
                    // A device that answers nothing ends the wait once the
                    // final queries themselves have run past the stall time.
                    if (waitClock.Elapsed > StallTimeout && stalled()) break;
                    // The delay takes no token, so a cancel shortens the check through the 5 s
                    // limit instead of aborting it.
                    await Task.Delay(200);
                }
            }
        }
        finally
        {
            // Runs even when an exception escapes, so the handler is always removed and the next
            // sequence can start.
            vm.StillInfoReceived -= onInfo;
            Volatile.Write(ref _sequenceRunning, 0);
        }

        lock (gate)
        {
            result.Confirmed = verified.Count;
            // Only sent slots are in expected, so unsent images are counted as "not sent" rather
            // than listed as unconfirmed. The list is in slot order.
            foreach (var item in expected.Values.OrderBy(i => i.SlotNumber))
                if (!verified.Contains(item.DeviceIndex))
                    result.Unconfirmed.Add(item.SlotNumber);
            // A stall is dropped from the result when the final check confirmed every item anyway.
            if (result.Stalled && result.Confirmed == items.Count) result.Stalled = false;
        }
        StillsDiagnostics.Write(
            $"SEQUENCE: done in {clock.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture)} s - " +
            $"{result.Confirmed} loaded, {result.Unconfirmed.Count} not loaded, " +
            $"{items.Count - result.Sent} not sent, {window} in flight" +
            (result.Stalled ? ", the GoStream stalled" : "") +
            (result.Cancelled ? ", cancelled" : "") +
            (result.Disconnected ? ", disconnected" : ""));
        return result;
    }

    /// <summary>
    /// Whether either dimension is above the large image limit.
    /// </summary>
    public static bool IsLarge((int Width, int Height) size) =>
        size.Width > LargeImageWidth || size.Height > LargeImageHeight;

    /// <summary>
    /// Returns the image's pixel dimensions from its JPEG/PNG header, or null
    /// when the header is not recognised or the file is unreachable. Reads as
    /// little of the file as the format allows - the FTP transfer is aborted
    /// as soon as the dimensions are found.
    /// </summary>
    public static (int Width, int Height)? ReadImageSize(string host, string ftpPath)
    {
        System.Net.FtpWebRequest? request = null;
        System.Net.FtpWebResponse? response = null;
        Stream? stream = null;
        try
        {
            request = (System.Net.FtpWebRequest)System.Net.WebRequest.Create($"ftp://{host}{ftpPath}");
            request.Method = System.Net.WebRequestMethods.Ftp.DownloadFile;
            request.Credentials = new System.Net.NetworkCredential("anonymous", "");
            request.UseBinary = true;
            request.UsePassive = true;
            request.Timeout = 5000;
            response = (System.Net.FtpWebResponse)request.GetResponse();
            stream = response.GetResponseStream();

            // The header is parsed after every read, so the transfer stops as soon as the size is
            // known. A header not found within 64 KB gives null.
            var buffer = new byte[65536];
            int total = 0;
            while (total < buffer.Length)
            {
                int read = stream.Read(buffer, total, buffer.Length - total);
                if (read <= 0) break;
                total += read;
                var size = ParseImageSize(buffer, total);
                if (size != null) return size;
            }
            return ParseImageSize(buffer, total);
        }
        catch (Exception) { return null; }
        finally
        {
            // Aborting the request stops the download before the whole file arrives. Cleanup
            // errors are swallowed, so null or a size is still returned.
            try { request?.Abort(); } catch { }
            try { stream?.Dispose(); } catch { }
            try { response?.Close(); } catch { }
        }
    }

    /// <summary>
    /// Parses dimensions from the first length bytes of a file. Returns null for anything other
    /// than the PNG or JPEG forms checked here, or when the size lies beyond length.
    /// </summary>
    internal static (int Width, int Height)? ParseImageSize(byte[] b, int length)
    {
        // Both helpers read big-endian values.
        static int Be16(byte[] d, int i) => (d[i] << 8) | d[i + 1];
        static int Be32(byte[] d, int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];

        // PNG stores big-endian: IHDR width at offset 16, height at 20.
        if (length >= 24 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47)
            return (Be32(b, 16), Be32(b, 20));

        // Walks JPEG segments from offset 2 until it reaches a start-of-frame segment.
        if (length >= 4 && b[0] == 0xFF && b[1] == 0xD8)
        {
            int i = 2;
            // The bound keeps bytes up to i + 8 inside the data, which covers the size fields read
            // at i + 5 to i + 8.
            while (i + 9 < length)
            {
                // Bytes outside a marker are stepped over one at a time.
                if (b[i] != 0xFF) { i++; continue; }
                int marker = b[i + 1];
                if (marker == 0xFF) { i++; continue; }                           // fill byte
                // The whole marker range is accepted except for three excluded values. Height
                // comes before width in the segment.
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    return (Be16(b, i + 7), Be16(b, i + 5));                     // SOFn: height, width
                // Any other segment is skipped by its length field, which counts its own two
                // bytes. Example: a marker at i = 2 with length 16 moves i to 20.
                if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD8))
                    i += 2;                                                      // standalone markers
                else
                    i += 2 + Be16(b, i + 2);
            }
        }
        return null;
    }

    /// <summary>
    /// Reads the dimensions of the given device images for the log, one FTP
    /// connection each, for at most <paramref name="maxTime"/>.
    /// </summary>
    public static Dictionary<string, (int Width, int Height)> ReadImageSizes(
        string host, IEnumerable<string> devicePaths, TimeSpan maxTime, CancellationToken token = default)
    {
        // Keyed by the device path as given, matched in any case. Unreadable files are simply
        // missing.
        var result = new Dictionary<string, (int, int)>(StringComparer.OrdinalIgnoreCase);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        foreach (var path in devicePaths)
        {
            // The budget is checked before each file, so one slow file can still overrun it by its
            // own 5 s timeout.
            if (token.IsCancellationRequested || clock.Elapsed > maxTime) break;
            // Removes the "/mnt" that LoadAllAsync added and keeps the leading slash:
            // "/mnt/x/images/a.jpg" becomes "/x/images/a.jpg".
            string ftpPath = path.StartsWith("/mnt/", StringComparison.Ordinal) ? path.Substring(4) : path;
            var size = ReadImageSize(host, ftpPath);
            if (size != null) result[path] = size.Value;
        }
        StillsDiagnostics.Write(
            $"image sizes read: {result.Count} in {clock.ElapsedMilliseconds} ms" +
            (result.Count > 0 ? ", largest " + (result.Values.Max(s => (long)s.Item1 * s.Item2) / 1e6).ToString("0.0", CultureInfo.InvariantCulture) + " MP" : ""));
        return result;
    }

    /// <summary>
    /// Whether a still info reply names the item's image, compared by file
    /// name in any case.
    /// </summary>
    internal static bool ReplyNamesImage(StillLoadItem item, string info) =>
        string.Equals(System.IO.Path.GetFileName(info.Replace('\\', '/')), item.Name,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the folder's FTP path and listing, or an error text with an empty list. Slow, since
    /// each step is a network listing.
    /// </summary>
    private static (string? Path, List<FtpFileInfo> Files, string? Error) FindFolder(string host, string folder)
    {
        var storages = FindStorages(host);
        if (storages.Count == 0)
            return (null, new List<FtpFileInfo>(), "no storage device with an 'images' folder was found");

        // Backslashes become slashes and outer slashes are trimmed: "\x\images\show\" becomes
        // "x/images/show".
        string rel = (folder ?? "").Replace('\\', '/').Trim().Trim('/');
        // A path that begins with a storage's name is looked for on that
        // storage only; any other path is tried on every storage.
        var alternatives = new List<(string root, string path)>();
        string first = rel.Split('/')[0];
        string? named = storages.FirstOrDefault(s => s.Equals(first, StringComparison.OrdinalIgnoreCase));
        // With a named storage, the rest of the path follows its name. For "x/show" on storage
        // "x", the rest is "show", and "x" alone gives "".
        if (named != null && first.Length > 0)
            alternatives.Add((named, rel.Length > first.Length ? rel.Substring(first.Length + 1) : ""));
        else
            alternatives.AddRange(storages.Select(s => (s, rel)));

        // The first storage where the path resolves wins, so when a path exists on several
        // storages, storage order decides.
        foreach (var (storage, relative) in alternatives)
        {
            // A path that already starts with "images", in any case, is not
            // given a second "images".
            string rest = relative.StartsWith("images", StringComparison.OrdinalIgnoreCase)
                && (relative.Length == 6 || relative[6] == '/') ? (relative.Length > 6 ? relative.Substring(7) : "") : relative;
            // Example: storage "x" with relative path "images/show" gives rest "show" and the
            // candidate "/x/images/show".
            string candidate = "/" + storage + "/images" + (rest.Length > 0 ? "/" + rest : "");
            try
            {
                if (rest.Length > 0)
                {
                    // The last folder is matched case-blind against its
                    // parent's listing and the device's spelling is used.
                    int slash = candidate.LastIndexOf('/');
                    string parentDir = candidate.Substring(0, slash);
                    string leaf = candidate.Substring(slash + 1);
                    // Only the last folder is matched case-blind; the folders above it must match
                    // as typed, or the listing throws and the next storage is tried.
                    var actual = ListDirectory(host, parentDir)
                        .FirstOrDefault(f => f.IsDirectory &&
                            f.Name.Equals(leaf, StringComparison.OrdinalIgnoreCase));
                    if (actual is null) continue;       // this storage is not where the path exists
                    candidate = parentDir + "/" + actual.Name;
                }
                // A listing that throws falls to the catch below and moves on to the next storage.
                var files = ListDirectory(host, candidate);
                return (candidate, files, null);
            }
            catch { }                                            // not this storage, try the next
        }
        // Reached when no storage holds the path. The folder is reported as typed, before
        // normalising.
        return (null, new List<FtpFileInfo>(), "folder not found: " + folder);
    }
}
