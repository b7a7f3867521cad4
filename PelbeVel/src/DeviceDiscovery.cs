/*
 * Finds switchers for the Auto Search button. The addresses it tries come from the settings
 * (General.DiscoveryAddresses, 127.0.0.1 when none are set); an address counts as a device when
 * its control port 19010 takes a TCP connection within the wait. Names are asked with a deviceName
 * get over the client's own framing. No USB transport is known, so a USB label resolves to nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace PelbeVel;

public static class DeviceDiscovery
{
    /// <summary>The switcher's control port.</summary>
    public const int ControlPort = 19010;

    /// <summary>
    /// Addresses probed by a search, in this order; set from the settings when they are loaded.
    /// </summary>
    public static List<string> ProbeAddresses { get; set; } = new() { "127.0.0.1" };

    /// <summary>Port probed on each address; only tests change it.</summary>
    internal static int Port { get; set; } = ControlPort;

    /// <summary>
    /// Tries every probe address at once and returns those whose control port answered within
    /// the wait, in the order of the list. With queryNames the device names are asked as well.
    /// </summary>
    public static async Task<List<DiscoveredDevice>> DiscoverAsync(TimeSpan timeout, bool queryNames)
    {
        var addresses = ProbeAddresses.Select(a => a.Trim()).Where(a => a.Length > 0).Distinct().ToList();
        bool[] open = await Task.WhenAll(addresses.Select(a => IsPortOpenAsync(a, timeout)));
        var devices = addresses.Where((_, i) => open[i])
            .Select(a => new DiscoveredDevice(a, false, a))
            .ToList();
        if (queryNames && devices.Count > 0)
            await QueryNamesAsync(devices, timeout);
        return devices;
    }

    /// <summary>
    /// Asks each device for its deviceName and stores the answer in DeviceName. A device that
    /// does not answer within the wait keeps a null name.
    /// </summary>
    public static Task QueryNamesAsync(List<DiscoveredDevice> devices, TimeSpan timeout) =>
        Task.WhenAll(devices.Where(d => !d.IsUsb).Select(async d => d.DeviceName = await QueryNameAsync(d.Address, timeout)));

    /// <summary>
    /// Runs a search for the Auto Search button. No device gives a message over the owner; one
    /// device is taken at once; with several, the user picks one after their names are asked.
    /// </summary>
    public static async Task<(bool found, string targetIp)> SimpleDiscoverDevicesAsync(MainWindow owner)
    {
        var devices = await DiscoverAsync(TimeSpan.FromSeconds(2), false);
        if (devices.Count == 0)
        {
            await ConfirmWindow.ShowMessageAsync(owner, "Auto Search",
                $"No devices found on {string.Join(", ", ProbeAddresses)} (port {Port}).");
            return (false, string.Empty);
        }
        if (devices.Count == 1)
            return (true, devices[0].DisplayName);

        await QueryNamesAsync(devices, TimeSpan.FromMilliseconds(1500));
        var selection = new IpSelectionWindow(devices);
        await selection.ShowDialog(owner);
        return selection.SelectedDevice is { } picked ? (true, picked.DisplayName) : (false, string.Empty);
    }

    /// <summary>True for the "USB" transport label the address box may hold instead of an address.</summary>
    public static bool IsUsbLabel(string? text) =>
        text != null && text.Trim().StartsWith("USB", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Turns the address box's text into a host to connect to: a USB label gives null, as no USB
    /// device can be found, and so does empty text; anything else is the trimmed text.
    /// </summary>
    public static Task<string?> ResolveHostAsync(string? text)
    {
        string host = (text ?? string.Empty).Trim();
        return Task.FromResult<string?>(host.Length == 0 || IsUsbLabel(host) ? null : host);
    }

    private static async Task<bool> IsPortOpenAsync(string address, TimeSpan timeout)
    {
        using var tcp = new TcpClient();
        try
        {
            var connect = tcp.ConnectAsync(address, Port);
            return await Task.WhenAny(connect, Task.Delay(timeout)) == connect && tcp.Connected;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static async Task<string?> QueryNameAsync(string address, TimeSpan timeout)
    {
        using var client = new GoStreamClient();
        var answer = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.MessageReceived += msg =>
        {
            if (msg.Id != "deviceName") return;
            string? name = msg.AsString() ?? (msg.Value.ValueKind == System.Text.Json.JsonValueKind.Array
                ? msg.Value.EnumerateArray().Select(e => e.ValueKind == System.Text.Json.JsonValueKind.String ? e.GetString() : null).FirstOrDefault()
                : null);
            answer.TrySetResult(name);
        };
        if (!await client.ConnectAsync(address, Port))
            return null;
        await client.SendJsonAsync("{\"id\":\"deviceName\",\"type\":\"get\"}");
        return await Task.WhenAny(answer.Task, Task.Delay(timeout)) == answer.Task ? answer.Task.Result : null;
    }
}
