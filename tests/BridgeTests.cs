/*
 * Starts the bridge process and plays both of its partners. The browser side is length-prefixed
 * JSON written to stdin and read from stdout, and the widget side is newline-terminated JSON over
 * the named pipe. WriteFramed and ReadFramed carry the framing, ConnectWidgetAsync attaches a
 * widget, and Dispose ends the process so that the next test's bridge is the only one serving the
 * pipe.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace TalnoFen.Tests;

/// <summary>The bridge as the browser starts it: framed JSON on stdin/stdout, the widget on the pipe.</summary>
public sealed class BridgeTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so this initializer gives each test its own
    /// bridge. Stdin is redirected so that frames can be written to it.
    /// </summary>
    private readonly Process _bridge = Repo.Start("dotnet",
        "\"" + Path.Combine(Repo.Output("MiveniaBridge", "net10.0"), "MiveniaBridge.dll") + "\"", redirectInput: true);

    public void Dispose()
    {
        // Waiting for the exit keeps the next test's widget from reaching this bridge's pipe.
        if (!_bridge.HasExited) { _bridge.Kill(); _bridge.WaitForExit(); }
        _bridge.Dispose();
    }

    private static async Task<NamedPipeClientStream> ConnectWidgetAsync()
    {
        var pipe = new NamedPipeClientStream(".", "MiveniaPipe", PipeDirection.InOut);
        await pipe.ConnectAsync(10000);
        // The bridge marks the pipe connected only after WaitForConnection returns.
        await Task.Delay(300);
        return pipe;
    }

    private void WriteFramed(string json)
    {
        // Each frame is a four-byte length from BitConverter, in the machine's byte order,
        // followed by the UTF-8 body. A 20-byte JSON body goes out as the length 20 and then those
        // 20 bytes. The flush sends the frame to the bridge at once.
        var body = Encoding.UTF8.GetBytes(json);
        var stdin = _bridge.StandardInput.BaseStream;
        stdin.Write(BitConverter.GetBytes(body.Length));
        stdin.Write(body);
        stdin.Flush();
    }

    private string ReadFramed()
    {
        var stdout = _bridge.StandardOutput.BaseStream;
        var length = BitConverter.ToInt32(ReadExactly(stdout, 4));
        return Encoding.UTF8.GetString(ReadExactly(stdout, length));
    }

    private static byte[] ReadExactly(Stream stream, int count)
    {
        var buffer = new byte[count];
        stream.ReadExactlyAsync(buffer).AsTask().Wait(TimeSpan.FromSeconds(10));
        return buffer;
    }

    [Fact]
    public async Task ExtensionMessageReachesWidgetAndIsAcknowledged()
    {
        using var pipe = await ConnectWidgetAsync();
        WriteFramed("{\"action\":\"tabFocused\",\"url\":\"https://cal.mivenia.de\"}");

        // StreamReader drops a byte order mark only at the very start of the stream, so the first
        // line alone cannot show whether the bridge writes one before each message.
        using var reader = new StreamReader(pipe, Encoding.UTF8);
        var line = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("{\"action\":\"tabFocused\",\"url\":\"https://cal.mivenia.de\"}", line);
        // Every extension message is answered with the framed reply {"reply":"ok"} on stdout.
        Assert.Equal("{\"reply\":\"ok\"}", ReadFramed());

        // A later line starts with its JSON too, with no byte order mark before it.
        WriteFramed("{\"action\":\"ping\"}");
        Assert.Equal("{\"action\":\"ping\"}", await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("{\"reply\":\"ok\"}", ReadFramed());
    }

    [Fact]
    public async Task MessagesBothWaysAtOnceKeepTheirFraming()
    {
        // Draining stderr keeps a full error pipe from stalling the bridge during the flood.
        _bridge.BeginErrorReadLine();
        using var pipe = await ConnectWidgetAsync();
        // The discarded reader keeps emptying the pipe, so the bridge's writes toward the widget
        // cannot back up while 1000 lines flow.
        _ = new StreamReader(pipe, Encoding.UTF8).ReadToEndAsync();
        // Expects 2000 frames: one reply for each of the 1000 extension messages, plus the 1000
        // widget lines forwarded to stdout.
        var framed = Task.Run(() => Enumerable.Range(0, 2000).Select(_ => ReadFramed()).ToList());
        var widget = Task.Run(async () =>
        {
            var writer = new StreamWriter(pipe, Encoding.UTF8, leaveOpen: true) { AutoFlush = true };
            for (var i = 0; i < 1000; i++) await writer.WriteLineAsync("{\"action\":\"openOrFocus\",\"baseUrl\":\"https://cal.mivenia.de\"}");
        });
        for (var i = 0; i < 1000; i++) WriteFramed("{\"action\":\"tabFocused\"}");
        await widget;

        // Every framed message on stdout is one whole JSON object: the replies and the widget lines.
        var messages = await framed.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(1000, messages.Count(m => m == "{\"reply\":\"ok\"}"));
        Assert.Equal(1000, messages.Count(m => m == "{\"action\":\"openOrFocus\",\"baseUrl\":\"https://cal.mivenia.de\"}"));
    }

    [Fact]
    public async Task WidgetLeavingWhileMessagesFlowKeepsTheBridgeRunning()
    {
        for (var round = 0; round < 30; round++)
        {
            var pipe = await ConnectWidgetAsync();
            pipe.Dispose();
            for (var i = 0; i < 20; i++) WriteFramed("{\"action\":\"tabFocused\"}");
            // All 20 replies still arrive although the widget has already disconnected.
            for (var i = 0; i < 20; i++) Assert.Equal("{\"reply\":\"ok\"}", ReadFramed());
        }
        Assert.False(_bridge.HasExited);
    }

    [Fact]
    public async Task WidgetLineReachesExtensionFramed()
    {
        using var pipe = await ConnectWidgetAsync();
        // Written the way BrowserTabManager.OpenOrFocusTab writes it.
        using (var writer = new StreamWriter(pipe, Encoding.UTF8, leaveOpen: true) { AutoFlush = true })
        {
            // The line is built by the serializer, so all three properties parse back only if the
            // bridge passes the line through whole.
            var json = JsonSerializer.Serialize(new { action = "openOrFocus", baseUrl = "https://cal.mivenia.de", targetUrl = "https://cal.mivenia.de/calendr?calendarView=listDay" });
            await writer.WriteLineAsync(json);
        }

        using var message = JsonDocument.Parse(ReadFramed());
        Assert.Equal("openOrFocus", message.RootElement.GetProperty("action").GetString());
        Assert.Equal("https://cal.mivenia.de", message.RootElement.GetProperty("baseUrl").GetString());
        Assert.Equal("https://cal.mivenia.de/calendr?calendarView=listDay", message.RootElement.GetProperty("targetUrl").GetString());
    }

    [Fact]
    public void ClosingStdinEndsTheBridge()
    {
        _bridge.StandardInput.Close();
        // Closing stdin ends the input, and the bridge must exit within ten seconds.
        Assert.True(_bridge.WaitForExit(10000));
    }
}
