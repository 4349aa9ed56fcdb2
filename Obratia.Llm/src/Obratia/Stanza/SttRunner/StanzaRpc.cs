using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obratia.Stanza.SttRunner;

public class ResultSink(StreamWriter writer, System.Timers.Timer timer) : ISttResultSink
{
    private readonly StreamWriter _writer = writer;
    private readonly System.Timers.Timer _timer = timer;

    public void Drain()
    {
    }

    public void Submit(SttResult sttResult)
    {
        _timer.Stop();
        _timer.Start();
        if (sttResult == null)
        {
            return;
        }

        var json = new
        {
            result = JsonConvert.SerializeObject(new
            {
                text = sttResult.Text,
                start = sttResult.Start,
                end = sttResult.End,
                confidence = sttResult.Confidence,
                energy = sttResult.Energy,
                vadScore = sttResult.VADScore
            })
        };
        StanzaRpc.WriteJson(_writer, json);
    }
}

public class StanzaRpc
{
    // The indexing callback and the processing loop both write: one line at a time.
    private static readonly SemaphoreSlim _writeLock = new(1, 1);

    /// <summary>
    /// Reads the sttConfig
    /// </summary>
    /// <param name="args">args passed from Stanza</param>
    /// <param name="debugConfig">temporary debug config for when Stanza isn't in the loop</param>
    /// <returns>the JSON config</returns>
    public static async Task<(dynamic, StreamReader, StreamWriter, System.Timers.Timer)> InitStanzaRpc(string[] args, object debugConfig)
    {
        // first arg is a port number if nonzero, use it and open a TCP connection
        int port = 0;
        bool isPortValid = args.Length > 0 && int.TryParse(args[0], out port) && port != 0;

        // use stdin/stdout by default, but if args provides a port use that on localhost instead
        StreamReader reader = new(Console.OpenStandardInput());
        StreamWriter writer = new(Console.OpenStandardOutput());

        if (isPortValid)
        {
            TcpClient client = new();
            client.Connect(new IPEndPoint(IPAddress.Loopback, port));
            NetworkStream stream = client.GetStream();
            reader = new(stream);
            writer = new(stream);
        }

        dynamic? config;

        if (isPortValid)
        {
            config = await ReadJsonAsync(reader);
        }
        else
        {
            config = JsonConvert.DeserializeObject(JsonConvert.SerializeObject(debugConfig));
        }

        // assert config exists
        if (config == null)
        {
            await WriteJsonAsync(writer, new { error = "no config" });
            Environment.Exit(2);
        }

        // establish stopwatch that will kill this binary after 30 minutes
        System.Timers.Timer timeout = new(1000 * 60 * 30);
        timeout.Elapsed += (object? sender, System.Timers.ElapsedEventArgs e) =>
        {
            Console.Error.WriteLine("timeout");
            try
            {
                StanzaRpc.WriteJsonAsync(writer, new { status = "timeout" }).Wait();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.StackTrace);
            }
            finally
            {
                Environment.Exit(100);
            }
        };
        timeout.Start();

        return (config, reader, writer, timeout);
    }

    public static async Task WriteJsonAsync(StreamWriter writer, object obj)
    {
        await _writeLock.WaitAsync();
        try
        {
            await writer.WriteLineAsync(JsonConvert.SerializeObject(obj));
            await writer.FlushAsync();
        }
        catch (Exception)
        {
            Environment.Exit(1);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public static void WriteJson(StreamWriter writer, object obj)
    {
        Task.Run(async () =>
            {
                await StanzaRpc.WriteJsonAsync(writer, obj);
            }).Wait();
    }

    public static async Task<dynamic?> ReadJsonAsync(StreamReader reader)
    {
        string? line;
        try
        {
            line = await reader.ReadLineAsync();
            return line == null ? null : JsonConvert.DeserializeObject(line);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static async Task CancelTask(StreamReader reader, CancellationTokenSource source)
    {
        dynamic cancel;
        do
        {
            var line = await StanzaRpc.ReadJsonAsync(reader);
            if (line == null)
                return; // the service closed the connection or the read failed
            cancel = line?.cancel != null && line?.cancel == true;
        }
        while (!cancel);
        source.Cancel();
    }
}
