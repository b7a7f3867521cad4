/*
 * Checks the client's wire format against an encoder built here from the format's definition, not
 * from the client's code. Crc and Frame produce the bytes a frame should have. The first test pins
 * the CRC to its published check value. The send test compares the client's bytes with Frame's
 * output, then feeds frames back to show that one with a bad CRC is dropped. The last test checks
 * that connecting to a closed port returns false.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using PelbeVel;

namespace PelbeVel.Tests;

/// <summary>The switcher framing: EB A6, type, length, payload, CRC-16/Modbus.</summary>
public class GoStreamClientTests
{
    /// <summary>CRC-16/Modbus written out from its definition (check value of "123456789" is 0x4B37).</summary>
    internal static ushort Crc(ReadOnlySpan<byte> data)
    {
        // The register starts at 0xFFFF, and each byte is XORed into its low end before eight
        // right shifts.
        ushort crc = 0xFFFF;
        foreach (var b in data)
        {
            crc ^= b;
            // When the bit shifted out is 1, the register is XORed with 0xA001.
            for (int j = 0; j < 8; j++) crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
    }

    internal static byte[] Frame(string json, bool breakCrc = false)
    {
        var payload = Encoding.UTF8.GetBytes(json);
        // The length field counts the payload plus the two CRC bytes, low byte first, so a 40-byte
        // payload gives 42, written as 0x2A 0x00; the type byte is 0.
        var frame = new List<byte> { 0xEB, 0xA6, 0, (byte)((payload.Length + 2) & 0xFF), (byte)((payload.Length + 2) >> 8) };
        frame.AddRange(payload);
        // The CRC covers the five header bytes as well as the payload.
        var crc = Crc(frame.ToArray());
        // XORing with 0x5555 changes both CRC bytes but leaves the frame's length and payload
        // intact, so only the check fails.
        if (breakCrc) crc ^= 0x5555;
        frame.Add((byte)(crc & 0xFF));
        frame.Add((byte)(crc >> 8));
        return frame.ToArray();
    }

    [Fact]
    public void CrcMatchesTheModbusCheckValue() => Assert.Equal(0x4B37, Crc(Encoding.ASCII.GetBytes("123456789")));

    [Fact]
    public async Task SendFramesJsonAndReceiveDropsBadCrc()
    {
        // Port 0 lets the system choose a free port, which is read back from the bound endpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        using var client = new GoStreamClient();
        var received = new List<string>();
        var gotGood = new TaskCompletionSource();
        // Messages arrive off the test's thread, so the list is locked, and only the good frame
        // completes the wait.
        client.MessageReceived += m => { lock (received) received.Add(m.Id); if (m.Id == "pvwIndex") gotGood.TrySetResult(); };

        Assert.True(await client.ConnectAsync("127.0.0.1", port));
        // Connecting succeeds before Accept is called because the listener queues the connection.
        using var server = await listener.AcceptTcpClientAsync();
        var stream = server.GetStream();

        // The string sent ends in CRLF, but the expected frame has none, so the test requires the
        // client to leave it off the wire.
        await client.SendJsonAsync("{\"id\":\"pgmIndex\",\"type\":\"set\",\"value\":[2]}\r\n");
        var expected = Frame("{\"id\":\"pgmIndex\",\"type\":\"set\",\"value\":[2]}");
        var buffer = new byte[expected.Length];
        // The timeout turns a short or missing frame into a failure instead of a hang.
        await stream.ReadExactlyAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(expected, buffer);

        // A frame with a wrong CRC is dropped whole; the good one behind it still arrives.
        await stream.WriteAsync(Frame("{\"id\":\"pgmIndex\",\"type\":\"status\",\"value\":[3]}", breakCrc: true));
        await stream.WriteAsync(Frame("{\"id\":\"pvwIndex\",\"type\":\"status\",\"value\":[4]}"));
        await gotGood.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // The bad frame went first, so seeing only pvwIndex shows it was dropped without upsetting
        // the parsing of the next frame.
        lock (received) Assert.Equal(new[] { "pvwIndex" }, received);
        listener.Stop();
    }

    [Fact]
    public async Task ConnectToAClosedPortFails()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Stopping the listener leaves a port that refuses connections.
        listener.Stop();
        using var client = new GoStreamClient();
        Assert.False(await client.ConnectAsync("127.0.0.1", port));
        Assert.False(client.IsConnected);
    }
}
