/*
 * Incoming program and preview index echoes are posted to the UI thread, where Handle compares
 * each new value with the last value seen on both buses. Outgoing commands stamp tick times that
 * the two window checks read. A change that lands on the other bus's value is held as the single
 * pending candidate. If the other bus then moves to the candidate's old value, the pair is treated
 * as a swap and dropped; any other real change flushes the candidate, and otherwise it fires once
 * the swap window runs out. Reset clears the remembered values on reconnect, so the first echo
 * after it only seeds state.
 */
namespace PelbeVel;

/// <summary>
/// Distinguishes a hardware button press from software (UI / remote HTTP) that also
/// triggered a PGM / PVW post-action.
///
/// VU's ME reports every index change as <c>pgmIndex</c>/<c>pvwIndex</c> in its echo,
/// regardless of origin. To drive a post-action from a hardware press only, the app:
///
///   1. notes when it just sent its own index or transition command (echo window), and
///   2. compares the new index against the last one seen on both buses.
///
/// A change whose new value equals the other bus's value looks like a bus swap. It is held
/// as a candidate for a short <see cref="SwapWindow"/>; if the other bus then moves to the
/// candidate's old value, it was a swap and is discarded. Otherwise the candidate fires
/// (see <see cref="WaitPendingAsync"/>/<see cref="FlushPending"/>).
///
/// An outgoing <c>autoTransition</c> arms a longer <see cref="SoftwareTransitionWindow"/>
/// during which held candidates are not fired and a detected swap does not cancel pending
/// button actions (<see cref="ButtonActionGate"/>).
/// </summary>
public static class HardwareSwitchDetector
{
    /// <summary>Window in which a changed-index echo is recognised as our own SET-INDEX.</summary>
    private static readonly TimeSpan SoftwareEchoWindow = TimeSpan.FromMilliseconds(1500);

    /// <summary>Window after our own auto transition during which held swap candidates are not fired.</summary>
    private static readonly TimeSpan SoftwareTransitionWindow = TimeSpan.FromSeconds(10);

    /// <summary>Max gap between a differ event and its adjacent swap partner.</summary>
    private static readonly TimeSpan SwapWindow = TimeSpan.FromMilliseconds(600);

    /// <summary>
    /// The ticks are held as a long so Interlocked can read and write them across threads. Starting
    /// at MinValue keeps both window checks false until a command has been sent.
    /// </summary>
    private static long _lastSoftwareSendTicks = DateTime.MinValue.Ticks;
    private static long _lastSoftwareTransitionTicks = DateTime.MinValue.Ticks;

    /// <summary>
    /// A null means the value is unknown, so the first value seen after startup or Reset is only
    /// stored and never fires an action.
    /// </summary>
    private static int? _pgm;
    private static int? _pvw;

    /// <summary>
    /// At most one candidate exists at a time. Its Cts ends the delay in WaitPendingAsync early
    /// when the candidate is flushed or cancelled.
    /// </summary>
    private sealed class Pending
    {
        public required ButtonActionTrigger Trigger;
        public required int NewValue;
        public int OldValue;
        public CancellationTokenSource Cts = new();
    }

    private static Pending? _pending;

    /// <summary>Records that an outgoing command line was a SET-INDEX / TRANSITION.</summary>
    public static void ObserveOutgoing(string json)
    {
        // Lines without a "set" key never stamp either time.
        if (!json.Contains("\"set\"", StringComparison.Ordinal))
            return;

        if (json.Contains("\"pgmIndex\"") || json.Contains("\"pvwIndex\"") ||
            json.Contains("\"cutTransition\"") || json.Contains("\"autoTransition\""))
            Interlocked.Exchange(ref _lastSoftwareSendTicks, DateTime.UtcNow.Ticks);

        // An autoTransition command stamps both times, so it opens the 1.5 s echo window and the
        // 10 s transition window together.
        if (json.Contains("\"autoTransition\""))
            Interlocked.Exchange(ref _lastSoftwareTransitionTicks, DateTime.UtcNow.Ticks);
    }

    /// <summary>Discard remembered state on disconnect/reconnect.</summary>
    public static void Reset() => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
    {
        CancelPending();
        _pgm = null;
        _pvw = null;
    });

    /// <summary>Called when the parser sees a <c>pgmIndex</c>.</summary>
    public static void OnPgmIndex(int? value) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() => Handle(ButtonActionTrigger.Pgm, value));

    /// <summary>Called when the parser sees a <c>pvwIndex</c>.</summary>
    public static void OnPvwIndex(int? value) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() => Handle(ButtonActionTrigger.Pvw, value));

    private static bool IsSoftwareEcho()
    {
        var sent = Interlocked.Read(ref _lastSoftwareSendTicks);
        // For example, an echo arriving 1,000 ms after a send is treated as software, and one
        // arriving 1,600 ms after is not.
        return DateTime.UtcNow.Ticks - sent < SoftwareEchoWindow.Ticks;
    }

    private static bool IsSoftwareTransitionEcho()
    {
        var sent = Interlocked.Read(ref _lastSoftwareTransitionTicks);
        return DateTime.UtcNow.Ticks - sent < SoftwareTransitionWindow.Ticks;
    }

    private static void Handle(ButtonActionTrigger trigger, int? value)
    {
        var isPgm = trigger == ButtonActionTrigger.Pgm;

        // Both values are read before the store below, so the comparisons use the state as it was
        // before this event.
        var prevChanged = isPgm ? _pgm : _pvw;
        var other = isPgm ? _pvw : _pgm;

        if (isPgm)
            _pgm = value;
        else
            _pvw = value;

        // A first value, a null, or an unchanged value ends here, with only the stored value
        // updated.
        if (prevChanged == null || value == null || prevChanged == value)
            return;

        // VU-driven value appeared: a pending swap event means this is a swap, not a
        // hardware press.
        if (_pending != null && _pending.Trigger != trigger && value == _pending.OldValue)
        {
            // For example, with PGM 1 and PVW 2: PVW moves to 1 and is held as a candidate with
            // old value 2. PGM then moves to 2, which matches that old value, so the candidate is
            // dropped as a swap.
            CancelPending();
            // Cancel any pending button action so it can't run stale; skip the cancel
            // while a software transition is in flight.
            if (!IsSoftwareTransitionEcho())
                ButtonActionGate.CancelAll();
            return;
        }

        // A held candidate is resolved before the new change is judged, so it fires even when the
        // new change is a software echo.
        FlushPending();

        if (IsSoftwareEcho())
            return;

        // New value equals the other bus: possibly a swap, wait for its partner.
        if (value == other)
        {
            var candidate = new Pending { Trigger = trigger, NewValue = value.Value, OldValue = prevChanged.Value };
            _pending = candidate;
            _ = WaitPendingAsync(candidate);
            return;
        }

        // The new value matches neither its old value nor the other bus, so it counts as a
        // hardware press.
        ButtonActionGate.RunHardwarePostAsync(trigger, value.Value);
    }

    private static async Task WaitPendingAsync(Pending p)
    {
        try
        {
            // Cancelling the token makes the delay throw, which ends the wait without flushing.
            await Task.Delay(SwapWindow, p.Cts.Token);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        // The continuation is posted back to the UI thread. The reference check skips a candidate
        // that was flushed, cancelled or replaced during the delay.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (!ReferenceEquals(_pending, p))
                return;
            FlushPending();
        });
    }

    private static void FlushPending()
    {
        var p = _pending;
        if (p == null)
            return;

        _pending = null;
        p.Cts.Cancel();
        p.Cts.Dispose();

        // VU-driven (software swap / remote / sequence) index change, not a press.
        if (IsSoftwareTransitionEcho())
            return;

        ButtonActionGate.RunHardwarePostAsync(p.Trigger, p.NewValue);
    }

    /// <summary>
    /// This clears the candidate the same way as FlushPending but never runs the action.
    /// </summary>
    private static void CancelPending()
    {
        var p = _pending;
        if (p == null)
            return;

        _pending = null;
        p.Cts.Cancel();
        p.Cts.Dispose();
    }
}
