/*
 * Runs one translation job for the service: connects to the loopback port given in args[0], reads
 * the job as the first JSON line (the subtitles as a JSON array in script, "src,trg" languages in
 * otherSettings, model, useGpu, prompt, validate, think), translates with LlmTranslator and sends
 * each translated subtitle as a result line. A cancel line stops the job. It ends with a status
 * line: 0 on completed or cancelled, 2 without a job, 4 on failure, 100 on timeout, 1 when a write
 * fails.
 */
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;
using Obratia.Llm;

namespace Obratia.Stanza.TttRunner;

class Program
{
    private static readonly SemaphoreSlim WriteLock = new(1, 1);

    static async Task<int> Main(string[] args)
    {
        var client = new TcpClient();
        client.Connect(new IPEndPoint(IPAddress.Loopback, int.Parse(args[0])));
        var stream = client.GetStream();
        var reader = new StreamReader(stream);
        var writer = new StreamWriter(stream);

        dynamic? config = await ReadJsonAsync(reader);
        if (config == null || string.IsNullOrEmpty((string?)config.script))
        {
            await WriteJsonAsync(writer, new { status = "no config" });
            return 2;
        }

        // Ends the process after 30 minutes without a result.
        var timeout = new System.Timers.Timer(1000 * 60 * 30);
        timeout.Elapsed += (sender, e) =>
        {
            WriteJsonAsync(writer, new { status = "timeout" }).Wait();
            Environment.Exit(100);
        };
        timeout.Start();

        var cts = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            dynamic? message;
            while ((message = await ReadJsonAsync(reader)) != null)
            {
                if (message.cancel == true)
                {
                    cts.Cancel();
                    break;
                }
            }
        });

        try
        {
            var subtitles = JsonConvert.DeserializeObject<List<TimedSubtitle>>((string)config.script)!;
            var languages = ((string?)config.otherSettings ?? ",").Split(',');
            var model = Enum.Parse<LlmModels>((string)config.model);

            using var translator = new LlmTranslator((bool?)config.useGpu ?? true);
            await translator.Init(model, progress =>
            {
                if (progress != null)
                    WriteJsonAsync(writer, new { downloadProgress = progress }).Wait();
            }, cts.Token);
            await translator.TimedTranslate(subtitles, languages[0], languages[1], "", (bool?)config.validate ?? false,
                (bool?)config.think ?? false, (string?)config.prompt, subtitle =>
                {
                    timeout.Stop();
                    timeout.Start();
                    WriteJsonAsync(writer, new { result = JsonConvert.SerializeObject(subtitle) }).Wait();
                }, cts.Token);
        }
        catch (OperationCanceledException)
        {
            await WriteJsonAsync(writer, new { status = "cancelled" });
            return 0;
        }
        catch (Exception e)
        {
            await WriteJsonAsync(writer, new { status = "failed", error = e });
            Console.Error.WriteLine(e);
            return 4;
        }

        timeout.Stop();
        await WriteJsonAsync(writer, new { status = "completed" });
        return 0;
    }

    /// <summary>
    /// Returns null at the end of the stream or for a line that is not JSON.
    /// </summary>
    private static async Task<dynamic?> ReadJsonAsync(StreamReader reader)
    {
        try
        {
            var line = await reader.ReadLineAsync();
            return line == null ? null : JsonConvert.DeserializeObject(line);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes one JSON line; writes from several threads are taken one at a time.
    /// </summary>
    private static async Task WriteJsonAsync(StreamWriter writer, object obj)
    {
        await WriteLock.WaitAsync();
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
            WriteLock.Release();
        }
    }
}
