using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

class Program
{
    private const string PipeName = "MiveniaPipe";
    private static Stream stdin  = Console.OpenStandardInput();
    private static Stream stdout = Console.OpenStandardOutput();
    private static NamedPipeServerStream? widgetPipe;
    // The main loop and the widget listener both write to stdout; one message at a time.
    private static readonly object stdoutLock = new();

    static async Task Main()
    {
        // Start widget listener thread
        _ = Task.Run(ListenForWidget);

        while (true)
        {
            try
            {
                string? message = ReadNativeMessage(stdin);
                if (message == null) break;

                Console.Error.WriteLine($"[Bridge] From Extension: {message}");

                // send message to widget via pipe
                await SendToWidgetAsync(message);

                // acknowledge to extension
                WriteNativeMessage(stdout, new { reply = "ok" });
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[Bridge] Error: {ex}");
                break;
            }
        }
    }

    static void ListenForWidget()
    {
        while (true)
        {
            // One widget at a time; after it disconnects the pipe is disposed and a new one awaits
            // the next connection.
            using (widgetPipe = new NamedPipeServerStream(
                PipeName, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly))
            {
                Console.Error.WriteLine("[Bridge] Waiting for widget connection...");
                widgetPipe.WaitForConnection();
                Console.Error.WriteLine("[Bridge] Widget connected.");

                try
                {
                    using (var reader = new StreamReader(widgetPipe, Encoding.UTF8))
                    {
                        string? line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            Console.Error.WriteLine($"[Bridge] From Widget: {line}");
                            try
                            {
                                WriteNativeMessage(stdout, JsonSerializer.Deserialize<JsonElement>(line));
                            }
                            catch (JsonException)
                            {
                                Console.Error.WriteLine("[Bridge] Widget line is not JSON, dropped.");
                            }
                        }
                    }
                }
                catch (IOException)
                {
                    // Happens when widget quits
                    Console.Error.WriteLine("[Bridge] Widget disconnected.");
                }
            }
        }
    }

    static async Task SendToWidgetAsync(string json)
    {
        // With no widget connected, or one that leaves during the write, the message is dropped,
        // yet the extension still gets "ok".
        var pipe = widgetPipe;
        if (pipe != null && pipe.IsConnected)
        {
            try
            {
                // The writer is never disposed, since disposing it would close the shared pipe. It
                // writes no byte order mark, which would otherwise start every line on the pipe.
                var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
                await writer.WriteLineAsync(json);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                Console.Error.WriteLine("[Bridge] Widget disconnected.");
            }
        }
    }

    static string? ReadNativeMessage(Stream stream)
    {
        byte[] lenBuf = new byte[4];
        int read = stream.Read(lenBuf, 0, 4);
        // Zero bytes means the browser closed standard input, ending the main loop.
        if (read == 0) return null;
        // A prefix split across reads is completed before it is decoded.
        if (read < 4) stream.ReadExactly(lenBuf, read, 4 - read);

        // The prefix is read in native byte order; on little-endian hardware the bytes 10 00 00 00
        // give a length of 16.
        int length = BitConverter.ToInt32(lenBuf, 0);
        byte[] msgBuf = new byte[length];

        int offset = 0;
        // Read may return fewer bytes than asked, so loop until the whole body arrives; zero means
        // input ended mid-message.
        while (offset < length)
        {
            int r = stream.Read(msgBuf, offset, length - offset);
            if (r == 0) throw new EndOfStreamException();
            offset += r;
        }
        return Encoding.UTF8.GetString(msgBuf);
    }

    static void WriteNativeMessage(Stream stream, object message)
    {
        string json = JsonSerializer.Serialize(message);
        byte[] msgBuf = Encoding.UTF8.GetBytes(json);
        byte[] lenBuf = BitConverter.GetBytes(msgBuf.Length);

        lock (stdoutLock)
        {
            stream.Write(lenBuf, 0, 4);
            stream.Write(msgBuf, 0, msgBuf.Length);
            stream.Flush();
        }
    }
}
