/*
 * Moves still pictures in both directions between the device's numbered slots and a per-slot
 * cache, over a GoStreamClient. Uploads send stillBegin, then the file in chunks, then stillEnd.
 * Downloads send stillData and collect the stillBegin, frames and stillEnd that come back. Both
 * run one at a time behind _gate and publish their in-flight object (_upload or _current) under
 * _lock. The client's event handlers complete the TaskCompletionSources on those objects, and the
 * async methods await them with time limits. A disconnect resolves every pending wait with
 * failure, and finished transfers land in _cache together with the file name they belong to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PelbeVel;

/// <summary>
/// Uploads still pictures into the GoStream's slots and downloads them again, keeping a cache of
/// the pictures per slot.
///
/// <para>An upload is announced with a JSON <c>stillBegin</c> message, followed by the file in
/// binary frames of type 3 and a closing <c>stillEnd</c>. A download is requested with
/// <c>stillData</c> and answered by <c>stillBegin</c>, binary frames and <c>stillEnd</c>. The rest
/// of the application only sees a picture per slot.</para>
/// </summary>
public sealed class StillImageService
{
    /// <summary>Payload of one binary upload frame.</summary>
    public const int UploadChunkSize = 0x7800;

    /// <summary>
    /// Upper bound on the bytes one download may collect (64 MiB). OnBinary fails the transfer once
    /// the next frame would cross it.
    /// </summary>
    private const int MaxImageBytes = 64 * 1024 * 1024;

    /// <summary>Binary frame type that carries file data.</summary>
    private const byte FileChunkType = 3;

    /// <summary>How long a download may wait for the GoStream before it is given up.</summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>Raised with (index, file name) after the content of a slot changes.</summary>
    public event Action<int, string>? SlotChanged;

    /// <summary>Only one transfer runs at a time.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards _cache, _current, _upload and the fields of those objects, because the client's
    /// handlers can run on other threads than the async methods that set and replace them.
    /// </summary>
    private readonly object _lock = new();
    private readonly GoStreamClient _client;
    /// <summary>
    /// Slot index mapped to the file name the picture belongs to plus its bytes. Each slot holds
    /// one entry, replaced on every successful transfer.
    /// </summary>
    private readonly Dictionary<int, (string Name, byte[] Png)> _cache = new();
    /// <summary>
    /// The download that OnMessage and OnBinary feed. Only DownloadAsync sets it, while holding
    /// _gate, and it is null when no download is running.
    /// </summary>
    private Transfer? _current;

    /// <summary>How long the GoStream may take to acknowledge one uploaded chunk.</summary>
    private static readonly TimeSpan UploadAckTimeout = TimeSpan.FromSeconds(10);

    /// <summary>How long the device may stay silent before the uploaded file counts as not stored.</summary>
    private static readonly TimeSpan UploadConfirmTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The upload that OnUploadMessage acknowledges; it is null outside UploadAsync.
    /// </summary>
    private Upload? _upload;

    /// <summary>One file being uploaded (type 3); distinct from the download <see cref="Transfer"/>, which travels the other direction.</summary>
    private sealed class Upload
    {
        /// <summary>
        /// Slot the device must name as the first reply value before a reply counts for this
        /// upload.
        /// </summary>
        public int Index;
        public string Name = "";

        /// <summary>Cumulative byte count the current chunk must reach before it is acknowledged.</summary>
        public long WaitFor;

        /// <summary>
        /// Ack is replaced before every chunk, so an acknowledgement only completes the wait for
        /// the chunk in flight. Confirmed is created once for the whole file.
        /// </summary>
        public TaskCompletionSource<bool> Ack = NewTcs();
        public readonly TaskCompletionSource<bool> Confirmed = NewTcs();
    }

    /// <summary>One download in progress.</summary>
    private sealed class Transfer
    {
        public int Index;
        public string Name = "";
        /// <summary>
        /// Set when a stillBegin for this slot arrives. Until then, binary frames and stillEnd are
        /// ignored.
        /// </summary>
        public bool Begun;
        /// <summary>
        /// Size announced by stillBegin. When none was given it is 0, and then any non-empty data
        /// is accepted.
        /// </summary>
        public long Expected;
        public readonly MemoryStream Data = new();
        /// <summary>
        /// Completed with the picture, or with null on a rejected or oversize transfer or a
        /// disconnect. Continuations run asynchronously, so awaiting code never resumes inside
        /// _lock.
        /// </summary>
        public readonly TaskCompletionSource<byte[]?> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Subscribes to the client's events for the lifetime of the service; the handlers are never
    /// removed.
    /// </summary>
    public StillImageService(GoStreamClient client)
    {
        _client = client;
        _client.MessageReceived += OnMessage;
        _client.BinaryReceived += OnBinary;
        // A dropped connection resolves every pending wait with failure at once, instead of
        // leaving downloads and uploads to run into their timeouts.
        _client.Disconnected += () =>
        {
            lock (_lock)
            {
                _current?.Done.TrySetResult(null);
                _upload?.Ack.TrySetResult(false);
                _upload?.Confirmed.TrySetResult(false);
            }
        };
    }

    /// <summary>
    /// Copies one image into a GoStream slot. Returns true only after the device acknowledged
    /// the completed file (id <c>still</c>): only then is the picture considered saved.
    /// <paramref name="progress"/> reports the bytes accepted so far within the file.
    /// </summary>
    public async Task<bool> UploadAsync(int index, string name, byte[] data, IProgress<(long Sent, long Total)>? progress = null)
    {
        // Invalid input or no connection returns false before the gate is taken, so nothing is
        // invalidated.
        if (!_client.IsConnected || data.Length == 0 || string.IsNullOrEmpty(name))
            return false;

        // Uploads and downloads share this gate, so the still replies on the connection belong to
        // a single transfer. The gate is released in finally whatever the outcome.
        await _gate.WaitAsync().ConfigureAwait(false);
        var uploading = new Upload { Index = index, Name = name };
        // Published before stillBegin goes out, so a reply arriving straight away finds the
        // upload.
        lock (_lock) _upload = uploading;
        try
        {
            // The old picture must not survive a failed upload and keep showing as if it were saved.
            Invalidate(index, name);
            // Escapes backslashes first and quotes second for the hand-built JSON. Done in the
            // other order, the backslash added before each quote would itself be doubled.
            var escaped = name.Replace("\\", "\\\\").Replace("\"", "\\\"");
            await _client.SendJsonAsync($"{{\"id\":\"stillBegin\",\"type\":\"set\",\"value\":[{index},\"{escaped}\",{data.Length}]}}")
                         .ConfigureAwait(false);

            // The device acknowledges with the cumulative total of bytes received, so every chunk
            // is waited on before the next one is sent.
            long sent = 0;
            while (sent < data.Length)
            {
                // Example with a 70000-byte file: the chunks are 30720, 30720 and 8560 bytes, and
                // WaitFor becomes 30720, 61440 and 70000 in turn.
                var n = (int)Math.Min(UploadChunkSize, data.Length - sent);
                TaskCompletionSource<bool> ack;
                // WaitFor and a fresh Ack are set before the chunk is sent, so an acknowledgement
                // for this chunk cannot arrive before the handler knows the target.
                lock (_lock)
                {
                    uploading.WaitFor = sent + n;
                    uploading.Ack = NewTcs();
                    ack = uploading.Ack;
                }
                // A failed send ends the upload with false, and the slot stays invalidated.
                if (!await _client.SendBinaryAsync(FileChunkType,
                                                   data.AsMemory((int)sent, n)).ConfigureAwait(false))
                    return false;
                // Fails if no acknowledgement comes within 10 s, or if Ack was completed with
                // false, which only the disconnect handler does.
                if (await Task.WhenAny(ack.Task, Task.Delay(UploadAckTimeout)).ConfigureAwait(false) != ack.Task
                    || !await ack.Task.ConfigureAwait(false))
                    return false;
                sent += n;
                progress?.Report((sent, data.Length));
            }

            // Sent only after every chunk has been acknowledged.
            await _client.SendJsonAsync("{\"id\":\"stillEnd\",\"type\":\"set\",\"value\":[]}").ConfigureAwait(false);

            // The picture only counts as saved once the device names the stored file; without
            // that answer the wait runs into its limit instead of hanging.
            var confirmed = await Task.WhenAny(uploading.Confirmed.Task, Task.Delay(UploadConfirmTimeout)).ConfigureAwait(false)
                            == uploading.Confirmed.Task && await uploading.Confirmed.Task.ConfigureAwait(false);
            // Only a confirmed upload is cached; any other outcome leaves the slot empty after the
            // earlier Invalidate.
            if (confirmed)
                Put(index, name, data);      // the picture is exactly what was just uploaded
            return confirmed;
        }
        finally
        {
            // Cleared only if the field still refers to this upload.
            lock (_lock) { if (_upload == uploading) _upload = null; }
            _gate.Release();
        }
    }

    /// <summary>
    /// Asynchronous continuations keep the awaiting upload code from resuming inside the handler's
    /// lock.
    /// </summary>
    private static TaskCompletionSource<bool> NewTcs() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Drops a stored picture and tells the interface, so the slot asks for it again.</summary>
    public void Invalidate(int index, string path)
    {
        lock (_lock) _cache.Remove(index);
        // Raised outside the lock on the caller's thread, with the bare file name only.
        SlotChanged?.Invoke(index, FileNameOf(path));
    }

    /// <summary>Keeps a picture that was just uploaded without making the GoStream send it back.</summary>
    public void Put(int index, string name, byte[] png)
    {
        // Overwrites any entry for the slot and keeps the array by reference.
        lock (_lock) _cache[index] = (name, png);
    }

    /// <summary>
    /// Just the file name of a stored entry, so slots compare like with like whether the device
    /// reports the file with or without a folder. Separators of either kind are taken into account.
    /// </summary>
    public static string FileNameOf(string path)
        => Path.GetFileName(path.Replace('\\', '/'));

    /// <summary>Compares two stored entries regardless of folder and case.</summary>
    public static bool SameName(string? a, string? b)
        => a != null && b != null
           && string.Equals(FileNameOf(a), FileNameOf(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>Drops every cached picture.</summary>
    public void ClearCache()
    {
        // Subscribers are not notified, unlike Invalidate.
        lock (_lock) _cache.Clear();
    }

    /// <summary>Returns the cached picture if the file is still the one that was downloaded for this slot.</summary>
    public byte[]? GetCached(int index, string name)
    {
        // The name is compared exactly and case-sensitively, unlike SameName, so the same file
        // reported with a folder or in a different case misses and is downloaded again.
        lock (_lock)
            return _cache.TryGetValue(index, out var e) && e.Name == name ? e.Png : null;
    }

    /// <summary>
    /// Downloads a single picture, only on demand. Returns null for a slot without a stored file,
    /// a device that does not answer in time, or an incomplete transfer.
    /// </summary>
    public async Task<byte[]?> DownloadAsync(int index, string name, CancellationToken ct)
    {
        // A cache hit returns before the connection check and without the gate, so it also works
        // while disconnected.
        var cached = GetCached(index, name);
        if (cached != null) return cached;
        if (!_client.IsConnected || string.IsNullOrEmpty(name)) return null;

        // Cancellation while waiting for the gate throws before anything is sent or published.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        var transfer = new Transfer { Index = index, Name = name };
        lock (_lock) _current = transfer;
        try
        {
            var escaped = name.Replace("\\", "\\\\").Replace("\"", "\\\"");
            await _client.SendJsonAsync($"{{\"id\":\"stillData\",\"type\":\"get\",\"value\":[{index},\"{escaped}\"]}}")
                         .ConfigureAwait(false);

            // The linked source ends the wait on the caller's cancellation or after Timeout. The
            // infinite Task.Delay only serves as a waiter that can be cancelled, and WhenAny
            // returns it without throwing.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(Timeout);
            var finished = await Task.WhenAny(transfer.Done.Task, Task.Delay(System.Threading.Timeout.Infinite, timeoutCts.Token)).ConfigureAwait(false);
            // Separates the two ways the wait can end: caller cancellation throws, while the
            // device running out of time returns null below.
            ct.ThrowIfCancellationRequested();
            if (finished != transfer.Done.Task) return null;          // timed out on the device side

            var picture = await transfer.Done.Task.ConfigureAwait(false);
            // Only a successful download is cached; a null result leaves any earlier entry for the
            // slot as it was.
            if (picture != null)
                lock (_lock) _cache[index] = (name, picture);
            return picture;
        }
        finally
        {
            // Cleared only if the field still refers to this transfer.
            lock (_lock) { if (_current == transfer) _current = null; }
            _gate.Release();
        }
    }

    /// <summary>
    /// Upload replies go to OnUploadMessage. stillBegin and stillEnd are treated as download
    /// replies and dropped when no download is running.
    /// </summary>
    private void OnMessage(GoStreamMessage msg)
    {
        if (msg.Id == "stillDataProgress" || msg.Id == "still") { OnUploadMessage(msg); return; }
        if (msg.Id != "stillBegin" && msg.Id != "stillEnd") return;

        lock (_lock)
        {
            var t = _current;
            if (t == null) return;

            if (msg.Id == "stillBegin")
            {
                if (msg.Value.ValueKind != JsonValueKind.Array) return;
                var values = msg.Value.EnumerateArray().ToArray();
                // A stillBegin for another slot is ignored, and the transfer keeps waiting.
                if (values.Length < 1 || values[0].ValueKind != JsonValueKind.Number || values[0].GetInt32() != t.Index) return;
                t.Begun = true;
                // The size is taken from the last value only when at least three values arrive;
                // otherwise Expected is 0, which disables the size check.
                t.Expected = values.Length >= 3 && values[^1].ValueKind == JsonValueKind.Number ? values[^1].GetInt64() : 0;
                // Discards anything gathered after an earlier stillBegin, so a repeated begin
                // restarts the file.
                t.Data.SetLength(0);
                return;
            }

            // stillEnd. An empty file or one whose length differs from the announced size is rejected.
            if (!t.Begun) return;
            // With Expected 5000, 5000 collected bytes are accepted and 4999 give null. With
            // Expected 0, even one byte is accepted.
            bool valid = t.Data.Length > 0 && (t.Expected <= 0 || t.Data.Length == t.Expected);
            t.Done.TrySetResult(valid ? t.Data.ToArray() : null);
        }
    }

    /// <summary>
    /// Both replies carry the slot index first. The second value is the cumulative byte count for
    /// stillDataProgress and the stored file name for still.
    /// </summary>
    private void OnUploadMessage(GoStreamMessage msg)
    {
        if (msg.Value.ValueKind != JsonValueKind.Array) return;
        var values = msg.Value.EnumerateArray().ToArray();
        if (values.Length < 2 || values[0].ValueKind != JsonValueKind.Number) return;

        lock (_lock)
        {
            var up = _upload;
            if (up == null || values[0].GetInt32() != up.Index) return;

            // After chunk two, WaitFor is 61440. A leftover progress figure of 30720 leaves Ack
            // pending, while 61440 or more completes it.
            if (msg.Id == "stillDataProgress")
            {
                // A stale figure must not acknowledge the current chunk before it has been received.
                if (values[1].ValueKind == JsonValueKind.Number && values[1].GetInt64() >= up.WaitFor)
                    up.Ack.TrySetResult(true);
            }
            else if (values[1].ValueKind == JsonValueKind.String
                     && SameName(values[1].GetString(), up.Name))
                up.Confirmed.TrySetResult(true);
        }
    }

    /// <summary>
    /// Appends each frame's bytes in arrival order to a download that has begun; frames that arrive
    /// outside one are dropped.
    /// </summary>
    private void OnBinary(byte type, byte[] data)
    {
        lock (_lock)
        {
            var t = _current;
            if (t == null || !t.Begun) return;
            // Crossing the cap completes the download with null. Later frames and stillEnd then
            // change nothing, because TrySetResult ignores a second result.
            if (t.Data.Length + data.Length > MaxImageBytes) { t.Done.TrySetResult(null); return; }
            t.Data.Write(data, 0, data.Length);
        }
    }
}
