/*
 * Tests of the sender's link to the sharing service: IpcRemoteInput dials 127.0.0.1:45678 as the
 * program starts it, and the test plays the service on that port (no service runs during the tests).
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace GarneVik.Tests;

/// <summary>IpcRemoteInput against a listener on the service's port.</summary>
public class IpcTests
{
    /// <summary>Accepts connections until one sends a first line, and returns its reader.</summary>
    static StreamReader AcceptSender(TcpListener listener, out string firstLine, CancellationToken ct)
    {
        while (true)
        {
            var client = listener.AcceptTcpClientAsync(ct).AsTask().WaitAsync(TimeSpan.FromSeconds(20), ct).GetAwaiter().GetResult();
            client.ReceiveTimeout = 20000;
            var reader = new StreamReader(client.GetStream());
            if ((firstLine = reader.ReadLine()!) != null) return reader; // else a closed filler connection
        }
    }

    [Fact]
    public void ConnectAttemptThatTimesOut_IsRetried_AndTheTokenComesFirst()
    {
        var ct = TestContext.Current.CancellationToken;
        var listener = new TcpListener(IPAddress.Loopback, 45678);
        listener.Start(0);
        // A full accept queue: the system drops further connects, so the sender's times out after 5 s.
        var fillers = Enumerable.Range(0, 4).Select(_ => new Socket(SocketType.Stream, ProtocolType.Tcp)).ToList();
        fillers.ForEach(s => _ = s.ConnectAsync(IPAddress.Loopback, 45678));
        using var ipc = new IpcRemoteInput();
        ipc.Start();
        Thread.Sleep(7000);
        fillers.ForEach(s => s.Dispose());
        using var reader = AcceptSender(listener, out var first, ct);
        Assert.Equal("REMOTE_INPUT_CONNECT", JsonDocument.Parse(first).RootElement.GetProperty("command").GetString());
        listener.Stop();
    }

    [Fact]
    public void NotificationsFromSeveralThreads_ArriveAsWholeLines()
    {
        var ct = TestContext.Current.CancellationToken;
        var listener = new TcpListener(IPAddress.Loopback, 45678);
        listener.Start();
        using var ipc = new IpcRemoteInput();
        ipc.Start();
        using var reader = AcceptSender(listener, out _, ct);
        Thread.Sleep(500); // the writer is published once the token line is out
        var text = new string('x', 20000);
        var stops = new Thread(() => { for (int i = 0; i < 200; i++) IpcRemoteInput.SendStopSharing(); }) { IsBackground = true };
        var clips = new Thread(() => { for (int i = 0; i < 200; i++) IpcRemoteInput.SendClipboardTextChanged(text); }) { IsBackground = true };
        stops.Start(); clips.Start();
        var counts = new Dictionary<string, int>();
        for (int i = 0; i < 400; i++)
        {
            var cmd = JsonDocument.Parse(reader.ReadLine()!).RootElement.GetProperty("command").GetString()!;
            counts[cmd] = counts.GetValueOrDefault(cmd) + 1;
        }
        stops.Join(); clips.Join();
        Assert.Equal(200, counts["USER_STOP_SHARING"]);
        Assert.Equal(200, counts["CLIPBOARD_TEXT_CHANGED"]);
        listener.Stop();
    }
}
