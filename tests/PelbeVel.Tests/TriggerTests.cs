/*
 * Triggers: the engine fires a GoStream-value trigger when a reported value changes (the reports go
 * through GoStreamEventCapture.Observe, as the message parser passes them), a time trigger at its
 * time, and a trigger preset saves and loads back. The tests share the static TriggerStore, so they
 * stay in this one class.
 */
using System.Globalization;
using System.Text.Json;
using PelbeVel;
using Xunit;

namespace PelbeVel.Tests;

/// <summary>
/// xUnit makes a new instance for each test, so the constructor resets the shared store before
/// every test.
/// </summary>
public class TriggerTests
{
    public TriggerTests()
    {
        // Once per process, as the main window does at start-up; later calls do nothing.
        TriggerEngine.Initialize(new MainViewModel(new RelayCommand(_ => { }), new RelayCommand(_ => { })));
        // Removing while iterating a snapshot avoids changing the collection being enumerated.
        foreach (var t in TriggerStore.Snapshot()) TriggerStore.Remove(t);
        // Set for every test, so none starts with triggers switched off overall.
        TriggerStore.MasterEnabled = true;
    }

    static TriggerDef Add(Action<TriggerDef> set)
    {
        // No minimum interval, so a trigger may fire as soon as its condition holds.
        var trigger = new TriggerDef { MinIntervalMs = 0 };
        // A single 10 ms Wait step gives each trigger something to run; the preset test counts it
        // as the one step.
        trigger.Steps.Add(new ButtonActionEntry { StepKind = ButtonActionStepKind.Wait, DelayMs = 10 });
        set(trigger);
        TriggerStore.Add(trigger);
        return trigger;
    }

    /// <summary>
    /// The handler must be attached before the value changes. RunContinuationsAsynchronously keeps
    /// the awaiting test from running inside the engine's Fired call.
    /// </summary>
    static Task FiredAsync(TriggerDef trigger)
    {
        var fired = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is never removed, so TrySetResult lets later firings of the same trigger
        // pass quietly.
        TriggerEngine.Fired += (t, _) => { if (t == trigger) fired.TrySetResult(); };
        return fired.Task;
    }

    /// <summary>
    /// Clone makes the element independent of the JsonDocument it was parsed from.
    /// </summary>
    static GoStreamMessage Report(string id, string value) =>
        new() { Id = id, Type = "status", Value = JsonDocument.Parse(value).RootElement.Clone() };

    [Fact]
    public async Task GoStreamValueTriggerFiresWhenTheValueChanges()
    {
        Assert.True(GoStreamProtocol.EnsureLoaded(3));
        var trigger = Add(t =>
        {
            t.Kind = TriggerKind.GoStreamValue;
            t.InterfaceId = "pgmIndex";
            t.Match = TriggerValueMatch.ChangesTo;
            t.ToRaw = "2";
        });
        var fired = FiredAsync(trigger);

        // Two reports of 1 set the previous value without any change to "2", so nothing may fire
        // yet.
        GoStreamEventCapture.Observe(Report("pgmIndex", "[1]"));
        GoStreamEventCapture.Observe(Report("pgmIndex", "[1]"));
        Assert.False(fired.IsCompleted);
        // Going from 1 to 2 matches ChangesTo with "2".
        GoStreamEventCapture.Observe(Report("pgmIndex", "[2]"));

        // WaitAsync throws a TimeoutException after 2 s, which fails the test.
        await fired.WaitAsync(TimeSpan.FromSeconds(2));
    }

    [Fact]
    public async Task TimeTriggerFiresAtItsTime()
    {
        // The time is two seconds ahead, with whole seconds only.
        var at = DateTime.Now.AddSeconds(2).ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        var trigger = Add(t =>
        {
            t.Kind = TriggerKind.Time;
            t.TimeMode = TriggerTimeMode.At;
            t.AtTime = at;
        });
        var fired = FiredAsync(trigger);

        await fired.WaitAsync(TimeSpan.FromSeconds(8));
        // The trigger must not fire before its time. In a TimeSpan format, hh is the hour and the
        // colons must be escaped.
        Assert.True(DateTime.Now.TimeOfDay >= TimeSpan.ParseExact(at, "hh\\:mm\\:ss", CultureInfo.InvariantCulture));
    }

    [Fact]
    public void TriggerPresetSavesAndLoadsBack()
    {
        var trigger = Add(t =>
        {
            t.Name = "Back to IN1";
            t.Enabled = false;
            t.Kind = TriggerKind.Application;
            t.AppEvent = TriggerAppEvent.ReplayBackLive;
        });
        // A unique file name that carries the store's own preset extension.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + TriggerStore.PresetExtension);

        // Null from SavePreset or LoadPreset means success, and an error text means failure.
        Assert.Null(TriggerStore.SavePreset(path));
        // Removing the trigger first proves that the one found after loading came from the file.
        TriggerStore.Remove(trigger);
        Assert.Null(TriggerStore.LoadPreset(path, out int count));

        Assert.Equal(1, count);
        var back = Assert.Single(TriggerStore.Triggers);
        Assert.Equal((trigger.Name, false, TriggerKind.Application, TriggerAppEvent.ReplayBackLive, 1),
            (back.Name, back.Enabled, back.Kind, back.AppEvent, back.Steps.Count));
        // After an unreadable file the load returns an error, and the trigger loaded before stays
        // the only one.
        File.WriteAllText(path, "not a preset");
        Assert.NotNull(TriggerStore.LoadPreset(path, out _));
        Assert.Single(TriggerStore.Triggers);
        File.Delete(path);
    }
}
