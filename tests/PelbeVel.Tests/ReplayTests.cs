/*
 * Replay against the switcher stand-in run in-process: Replay IN sets the clip name and starts the
 * recorder, Replay OUT stops it, plays the clip on Player 1 and takes the player's source to PGM,
 * Back to live cuts to the last live source; without activation (the licence stand-in always says
 * not activated) the sixth replay of this start is refused and records nothing.
 */
using System.Collections.Concurrent;
using PelbeVel;
using PelbeVel.WebApi;
using Xunit;

namespace PelbeVel.Tests;

public class ReplayTests
{
    [Fact]
    public Task ReplayInAndOutSendTheirCommandsAndTheFreeLimitHoldsWhileNotActivated() => UiThread.RunAsync(async () =>
    {
        using var device = await StandInDevice.StartAsync(withFtp: false);
        var sent = new ConcurrentQueue<string>();
        device.Vm.OnSendJsonRequested += json => { sent.Enqueue(json); return Task.CompletedTask; };
        device.Vm.ActivePgm = 1;
        ControllerCommands.Initialize(device.Vm, device.Client, () => Task.FromResult<string?>("127.0.0.1"));
        Assert.False(VuLicense.IsActivated);
        ReplayController.SetTransitionMode("Cut");

        await ReplayController.EnableAsync(null);
        Assert.Equal(ReplayState.Ready, ReplayController.State);
        Assert.True(device.Vm.IsReplayActive);
        sent.Clear();
        for (int n = 0; n < ReplayController.FreeReplayLimit; n++)
        {
            Assert.False(ReplayController.LimitReached);
            await ReplayController.InOutAsync();
            Assert.Equal(ReplayState.Recording, ReplayController.State);
            await StandInDevice.WaitForAsync(() => device.Vm.IsRecordActive);
            await ReplayController.InOutAsync();
            Assert.Equal(ReplayState.OnAir, ReplayController.State);
            await ReplayController.AbortAsync();
            Assert.Equal(ReplayState.Ready, ReplayController.State);
        }
        var first = sent.ToList();
        Assert.Matches("^\\{\"id\":\"recordFileName\",\"type\":\"set\",\"value\":\\[\"VUReplay[0-9_]+\"\\]\\}$", first[0]);
        Assert.Equal("{\"id\":\"recordStart\",\"type\":\"set\",\"value\":[0]}", first[1]);
        Assert.Equal("{\"id\":\"recordStop\",\"type\":\"set\"}", first[2]);
        Assert.Contains(first, j => j.StartsWith("{\"id\":\"playOpen\",\"type\":\"set\",\"value\":[0,\"VUReplay"));
        int take = first.IndexOf("{\"id\":\"pvwIndex\",\"type\":\"set\",\"value\":[20]}");
        Assert.Equal("{\"id\":\"cutTransition\",\"type\":\"set\"}", first[take + 1]);
        // Back to live: the last live source goes to preview and is cut to PGM.
        Assert.Equal("{\"id\":\"pvwIndex\",\"type\":\"set\",\"value\":[1]}", first[take + 2]);

        Assert.True(ReplayController.LimitReached);
        Assert.Equal(0, ReplayController.RemainingFreeReplays);
        sent.Clear();
        await ReplayController.InOutAsync();
        Assert.Equal(ReplayState.Ready, ReplayController.State);
        Assert.True(ReplayController.MessageIsError);
        Assert.Empty(sent);
        await ReplayController.DisableAsync();
        Assert.False(device.Vm.IsReplayActive);
    });
}
