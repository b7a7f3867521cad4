using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using PelbeVel;
using Xunit;

namespace PelbeVel.Tests;

/// <summary>The record schedule starts a recording on the switcher at its time, once.</summary>
public class RecordSchedulerTests
{
    /// <summary>Reads one switcher frame (EB A6, type, 16-bit length of payload + CRC, payload, CRC) and returns its JSON.</summary>
    internal static async Task<string> ReadFrameAsync(NetworkStream stream, TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        async Task<byte[]> Read(int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = await stream.ReadAsync(buffer.AsMemory(read), cts.Token);
                if (n == 0) throw new EndOfStreamException();
                read += n;
            }
            return buffer;
        }
        var header = await Read(5);
        Assert.Equal(new byte[] { 0xEB, 0xA6 }, header[..2]);
        var body = await Read(header[3] | header[4] << 8);
        return Encoding.UTF8.GetString(body, 0, body.Length - 2);
    }

    [Fact]
    public void TheRecordClockCountsOnFromTheDevicesTimeAfterAStatusReport()
    {
        // Recording runs from 10 s; a later record status arms the clock, and the next duration
        // report (60 s) is where it counts on from.
        VURecordTimer.StartOrUpdateOffset(TimeSpan.FromSeconds(10));
        Thread.Sleep(500);
        VURecordTimer.Arm();
        VURecordTimer.StartOrUpdateOffset(TimeSpan.FromSeconds(60));
        Assert.InRange(VURecordTimer.VURecordTime, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60.4));
        VURecordTimer.Stop();
    }

    [Fact]
    public async Task AScheduleAMinuteAheadSendsRecordStartAtItsTime()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var client = new GoStreamClient();
        Assert.True(await client.ConnectAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
        using var server = await listener.AcceptTcpClientAsync();
        var stream = server.GetStream();

        var vm = new MainViewModel(null!, null!) { IsConnected = true };
        int saves = 0;
        RecordScheduler.Initialize(vm, client, () => saves++);

        var now = DateTime.Now;
        var start = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second).AddMinutes(1);
        var schedule = RecordScheduler.Current;
        schedule.Enabled = true;
        schedule.Daily = false;
        schedule.StartDate = start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        schedule.StartTime = start.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        RecordScheduler.Update(schedule);
        Assert.Equal(1, saves);

        // A second before its time nothing goes out.
        RecordScheduler.Tick(start.AddSeconds(-1));
        await Task.Delay(300);
        Assert.Equal(0, server.Available);

        RecordScheduler.Tick(start);
        var json = await ReadFrameAsync(stream, TimeSpan.FromSeconds(5));
        Assert.Equal("{\"id\":\"recordStart\",\"type\":\"set\",\"value\":[0]}", json);
        Assert.Contains("recordStatus", await ReadFrameAsync(stream, TimeSpan.FromSeconds(5)));

        // A one-shot schedule switches itself off and is saved again, so it never starts twice.
        Assert.False(RecordScheduler.Current.Enabled);
        Assert.Equal(2, saves);
        listener.Stop();
    }
}
