/*
 * Times the step lists of playout items. A PlayoutStepRun owns a cancellation source linked to a
 * parent token, so cancelling the parent or calling Stop cancels every delay of that run.
 * DelayAsync waits out short delays unseen. For a longer delay it posts a PlayoutStepWait to
 * PlayoutEngine.Waits on the UI thread, where the wait shows a countdown that Skip can cut short
 * without ending the run. RemainingText is computed on each read, so the countdown moves only when
 * something calls Tick.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace PelbeVel
{
    /// <summary>One run of a playout item's step list, with its own cancellation.</summary>
    public sealed class PlayoutStepRun : IDisposable
    {
        readonly CancellationTokenSource _cts;
        readonly string _endLabel;

        /// <summary>A step wait shorter than this is not listed as a wait.</summary>
        const int MinVisibleMs = 3000;

        public PlayoutStepRun(PlayoutItem item, string listName, string endLabel, CancellationToken parent)
        {
            Item = item;
            ListName = listName;
            _endLabel = endLabel;
            // Linked to the parent, so a parent cancel reaches this run, while Stop here leaves
            // the parent and any other run alone.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(parent);
        }

        public PlayoutItem Item { get; }
        /// <summary>Which list it runs.</summary>
        public string ListName { get; }
        public CancellationToken Token => _cts.Token;
        public bool Stopped { get; private set; }

        public void Stop()
        {
            Stopped = true;
            // Calling Stop after Dispose still sets Stopped, and the disposed source's exception
            // is swallowed.
            try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// The function label of the step at the index, or the end label when the list
        /// has no step there.
        /// </summary>
        public string NextLabel(List<ButtonActionEntry> steps, int index)
            => index < steps.Count ? steps[index].FunctionLabel : _endLabel;

        /// <summary>A script step's line as its command, target, module and value.</summary>
        public static string ScriptLabel(ScriptStep step)
            => string.Join(" ", new[] { step.Command, step.Target, step.Module, step.Value }.Where(s => s.Length > 0));

        /// <summary>A delay from a step, on the run's token, so Stop cuts it short.</summary>
        public async Task DelayAsync(int delayMs, string next)
        {
            // A delay under three seconds is not listed and cannot be skipped, only stopped. A
            // stop throws OperationCanceledException to the caller.
            if (delayMs < MinVisibleMs)
            {
                await Task.Delay(delayMs, Token);
                return;
            }
            // Its own cancel, under the run's: a skip ends this wait and no other one.
            using var skip = CancellationTokenSource.CreateLinkedTokenSource(Token);
            var wait = new PlayoutStepWait(this, delayMs, next, skip);
            // Waits is changed only on the UI thread. The removal posted in finally is queued
            // after this add.
            Dispatcher.UIThread.Post(() => PlayoutEngine.Waits.Add(wait));
            try
            {
                // A skip cancels only this wait's source and its exception is swallowed, so the
                // run continues. A stop cancels both sources, and the exception reaches the
                // caller.
                await Task.Delay(delayMs, skip.Token);
            }
            catch (OperationCanceledException) when (wait.Skipped && !Token.IsCancellationRequested)
            {
                // A skipped wait — the run goes on with the next step.
            }
            finally
            {
                Dispatcher.UIThread.Post(() => PlayoutEngine.Waits.Remove(wait));
            }
        }

        public void Dispose() => _cts.Dispose();
    }

    /// <summary>
    /// One delay a playout step is waiting out: the function it goes to and how long is
    /// left of it. Skip ends it early.
    /// </summary>
    public sealed class PlayoutStepWait : INotifyPropertyChanged
    {
        readonly CancellationTokenSource _skip;
        readonly DateTime _endsAt;

        public PlayoutStepWait(PlayoutStepRun run, int delayMs, string next, CancellationTokenSource skip)
        {
            Run = run;
            _skip = skip;
            // Storing an end time in UTC rather than counting down keeps the text right however
            // often Tick runs.
            _endsAt = DateTime.UtcNow.AddMilliseconds(delayMs);
            NextText = next.Length > 0 ? "Next: " + next : "";
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public PlayoutStepRun Run { get; }

        /// <summary>"1. News · Post" — which running item this wait belongs to.</summary>
        public string Title => $"{Run.Item.Number}. {Run.Item.DisplayName} · {Run.ListName}";
        public string NextText { get; }

        /// <summary>The time left, counting down on each Tick.</summary>
        public string RemainingText
        {
            get
            {
                var left = _endsAt - DateTime.UtcNow;
                // Seconds are rounded up. With 65.2 s left this shows 01:06, 3725 s shows 1:02:05,
                // and anything past the end shows 00:00.
                int s = left <= TimeSpan.Zero ? 0 : (int)Math.Ceiling(left.TotalSeconds);
                return s >= 3600 ? $"{s / 3600}:{s / 60 % 60:00}:{s % 60:00}" : $"{s / 60:00}:{s % 60:00}";
            }
        }

        /// <summary>True once the wait was skipped.</summary>
        public bool Skipped { get; private set; }

        public void Tick() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RemainingText)));

        public void Skip()
        {
            Skipped = true;
            // The skip source is disposed when DelayAsync returns, so a late Skip only sets the
            // flag.
            try { _skip.Cancel(); } catch (ObjectDisposedException) { }
        }
    }
}
