/*
 * Listens on a loopback port, connects its own client to it, and records the JSON of each frame
 * that client sends. StartAsync must run before the client is used, because it accepts the
 * connection and starts the background reader. The tests then poll Received through WaitForAsync
 * or SawAsync.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using PelbeVel;

namespace PelbeVel.Tests;

/// <summary>A switcher on a loopback port: keeps the JSON of every frame the client sends.</summary>
internal sealed class LoopbackSwitcher : IDisposable
{
    /// <summary>
    /// Port 0 makes the system pick a free port.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private TcpClient? _peer;
    public GoStreamClient Client { get; } = new();
    public ConcurrentQueue<string> Received { get; } = new();

    public static async Task<LoopbackSwitcher> StartAsync()
    {
        var s = new LoopbackSwitcher();
        s._listener.Start();
        // Accept is started before connecting so the peer can be awaited once the connect returns.
        var accept = s._listener.AcceptTcpClientAsync();
        Assert.True(await s.Client.ConnectAsync("127.0.0.1", ((IPEndPoint)s._listener.LocalEndpoint).Port));
        s._peer = await accept;
        // The reader is not awaited, and it runs until the stream fails or closes.
        _ = s.ReadFramesAsync(s._peer.GetStream());
        return s;
    }

    // Frame: EB A6, type, length (payload + CRC, little endian), payload, CRC.
    private async Task ReadFramesAsync(NetworkStream stream)
    {
        try
        {
            var header = new byte[5];
            while (true)
            {
                await stream.ReadExactlyAsync(header);
                // The length comes from header bytes 3 and 4, low byte first, and includes the two
                // CRC bytes; 0x2A 0x00 reads 42 bytes, 40 of them JSON.
                var body = new byte[header[3] | header[4] << 8];
                await stream.ReadExactlyAsync(body);
                // The CRC is cut off without being checked.
                Received.Enqueue(Encoding.UTF8.GetString(body, 0, body.Length - 2));
            }
        }
        catch (Exception) { }
    }

    public async Task<List<string>> WaitForAsync(string id, int count = 1)
    {
        // This polls up to 100 times at 30 ms, about 3 s, and returns whatever matches even if
        // fewer than count arrived.
        for (int i = 0; i < 100 && Sets(id).Count < count; i++)
            await Task.Delay(30);
        return Sets(id);
    }

    private List<string> Sets(string id) =>
        Received.Where(j => j.Contains($"\"id\":\"{id}\"") && j.Contains("\"set\"")).ToList();

    /// <summary>Waits up to 3 s for a sent frame containing every given part.</summary>
    public async Task<bool> SawAsync(params string[] parts)
    {
        for (int i = 0; i < 100; i++)
        {
            if (Received.Any(j => parts.All(j.Contains))) return true;
            await Task.Delay(30);
        }
        return false;
    }

    public void Dispose()
    {
        Client.Dispose();
        _peer?.Dispose();
        _listener.Stop();
    }
}
