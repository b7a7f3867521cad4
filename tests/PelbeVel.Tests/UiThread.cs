/*
 * The one UI thread of the test assembly: a headless session of the program's own App (its themes
 * and converters), one application for all tests. It starts when the assembly loads, so no other
 * thread can become the dispatcher's UI thread first. The program keeps device and UI state in
 * statics, so the tests run one at a time.
 */
using System.Runtime.CompilerServices;
using Avalonia.Headless;
using Avalonia.Threading;
using PelbeVel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelbeVel.Tests;

internal static class UiThread
{
    private static HeadlessUnitTestSession _session = null!;

    [ModuleInitializer]
    internal static void Start()
    {
        _session = HeadlessUnitTestSession.StartNew(typeof(App), AvaloniaTestIsolationLevel.PerAssembly);
        // The first dispatch sets the application up on the session's thread. It runs a framework
        // method: code of this assembly can't run on another thread before this initializer returns.
        _session.Dispatch(Thread.MemoryBarrier, CancellationToken.None).Wait();
    }

    /// <summary>Runs a test on the UI thread; it fails with a timeout instead of waiting for ever.</summary>
    public static Task RunAsync(Func<Task> test, int seconds = 30) => _session.Dispatch(async () =>
    {
        await test().WaitAsync(TimeSpan.FromSeconds(seconds));
        return true;
    }, CancellationToken.None);

    /// <summary>Runs UI jobs until the condition holds, for up to <paramref name="seconds"/>.</summary>
    public static async Task<bool> Until(Func<bool> condition, int seconds = 3)
    {
        for (int i = 0; i < seconds * 50; i++)
        {
            Dispatcher.UIThread.RunJobs();
            if (condition()) return true;
            await Task.Delay(20);
        }
        return false;
    }
}
