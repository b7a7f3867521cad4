/*
 * Tests load the embedded protocol map for device type 3 and check three layers built on it. The
 * transition test joins a GoStreamClient to a loopback TcpListener, sees a changed rate go out as
 * a set frame, then feeds a status frame back and sees the value applied without a second send.
 * The capture test resolves a known id and rejects an unknown one, and the last test checks the
 * direct command list against the map.
 */
using System.Net;
using System.Net.Sockets;
using PelbeVel;

namespace PelbeVel.Tests;

/// <summary>The embedded protocol map and the settings binding layer that stands on it.</summary>
public class ProtocolBindingTests
{
    /// <summary>
    /// Builds a status message whose Value is the parsed root element, so the value argument must
    /// be valid JSON.
    /// </summary>
    private static GoStreamMessage Msg(string id, string value) =>
        new() { Id = id, Type = "status", Value = System.Text.Json.JsonDocument.Parse(value).RootElement };

    [Fact]
    public async Task TransitionBindingSendsItsSetAndTakesTheDeviceValueWithoutSendingItBack()
    {
        Assert.True(GoStreamProtocol.EnsureLoaded(3));
        DeviceCapabilities.SetDeviceType(3);
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint for the
        // connect.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var client = new GoStreamClient();
        Assert.True(await client.ConnectAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
        using var device = await listener.AcceptTcpClientAsync();
        var stream = device.GetStream();

        var sent = new List<string>();
        // Every outgoing JSON is recorded before sending; the list is read under the same lock at
        // the end.
        using var vm = new TransitionSettingsViewModel(json => { lock (sent) sent.Add(json); return client.SendJsonAsync(json); });
        var applied = new TaskCompletionSource();
        // Completes only once the device's 3.5 has reached DipRate, so the test waits on the
        // applied value, not a fixed delay.
        client.MessageReceived += m => { vm.HandleMessage(m); if (vm.DipRate.Value == 3.5) applied.TrySetResult(); };

        vm.MixRate.Value = 2.5;
        Assert.Equal("{\"id\":\"transitionMixRate\",\"type\":\"set\",\"value\":[2.5]}", await RecordSchedulerTests.ReadFrameAsync(stream, TimeSpan.FromSeconds(5)));

        await stream.WriteAsync(GoStreamClientTests.Frame("{\"id\":\"transitionDipRate\",\"type\":\"status\",\"value\":[3.5]}"));
        await applied.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // Only the MixRate set was sent: taking the device's DipRate status must not echo it back
        // as a set.
        lock (sent) Assert.Single(sent);
        listener.Stop();
    }

    [Fact]
    public void EventCaptureResolvesAKnownIdAndRejectsAnUnknownOne()
    {
        Assert.True(GoStreamProtocol.EnsureLoaded(3));
        ResolvedGoStreamEvent? captured = null;
        CaptureRejection? rejected = null;
        Action<ResolvedGoStreamEvent> onCaptured = e => captured = e;
        Action<CaptureRejection> onRejected = r => rejected = r;
        GoStreamEventCapture.EventCaptured += onCaptured;
        GoStreamEventCapture.EventRejected += onRejected;
        try
        {
            GoStreamEventCapture.StartCapture();
            GoStreamEventCapture.Observe(Msg("pgmIndex", "[4]"));
            Assert.Equal("pgmIndex", captured?.InterfaceId);
            Assert.Equal(4, captured!.TargetValue);

            GoStreamEventCapture.StartCapture();
            GoStreamEventCapture.Observe(Msg("noSuchCommand", "[1]"));
            Assert.Equal("noSuchCommand", rejected?.InterfaceId);
            Assert.Equal("Unknown event - Contact the developer.", rejected!.Message);
        }
        finally
        {
            // The handlers hang on static events, so they are removed even after a failed assert.
            GoStreamEventCapture.StopCapture();
            GoStreamEventCapture.EventCaptured -= onCaptured;
            GoStreamEventCapture.EventRejected -= onRejected;
        }
    }

    [Fact]
    public void DirectCommandsListTheCommandsOfTheLoadedMap()
    {
        Assert.True(GoStreamProtocol.EnsureLoaded(3));
        var commands = GoStreamDirectCommands.AvailableForLoadedProtocol();
        Assert.Contains(commands, c => c.InterfaceId == "cutTransition");
        Assert.Contains(commands, c => c.InterfaceId == GoStreamDirectCommands.MultiSourceAnimationId);
        // Local commands are left out; each other command must name an interface of the loaded
        // map.
        Assert.All(commands.Where(c => !c.IsLocal), c => Assert.True(GoStreamProtocol.HasInterface(c.InterfaceId)));
    }
}
