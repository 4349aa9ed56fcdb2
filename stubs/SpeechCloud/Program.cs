// Stands in for the Timed Text Speech cloud API (account, projects, realtime jobs) and the Speechmatics realtime API.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Whisper.net;

namespace SpeechCloudStandIn;

/// <summary>
/// Accounts come from configuration (Accounts:n:Email, :Password, :Projects:n:Id, :Name, :Status); each gets a new key
/// pair when the stand-in starts. Requests are signed as the client signs them (HMAC-SHA256 of "METHOD\nhost\npath\nquery"
/// with the secret key). Audio (16-bit PCM, 16 kHz) is recognized by Whisper.net on the ggml model given as --model.
/// Speechmatics clients connect to /v2 with "Authorization: Bearer {SpeechmaticsToken}".
/// </summary>
public static class Program
{
    private record Project(string Id, string Name, string Status);
    private record Account(string Email, string Password, string AccessKey, string SecretKey, List<Project> Projects);
    private record Word(float Start, float End, string Text);
    private record Segment(float Start, float End, string Text, float Confidence, List<Word> Words);

    private class Job
    {
        public string Status = "pending";
        public int Progress;
        public string? Error;
        public List<Segment> Segments = [];
    }

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        app.UseWebSockets();
        var config = app.Configuration;
        var model = config["model"] ?? throw new ArgumentException("--model <ggml Whisper model file> is required");
        var whisper = new Lazy<WhisperFactory>(() => WhisperFactory.FromPath(model));
        var accounts = config.GetSection("Accounts").GetChildren().Select(a => new Account(a["Email"]!, a["Password"]!,
            Convert.ToHexString(RandomNumberGenerator.GetBytes(10)), Convert.ToBase64String(RandomNumberGenerator.GetBytes(30)),
            a.GetSection("Projects").GetChildren().Select(p => new Project(p["Id"]!, p["Name"]!, p["Status"] ?? "active")).ToList())).ToList();
        var jobs = new ConcurrentDictionary<string, Job>();

        async Task<List<Segment>> Recognize(byte[] pcm, string language)
        {
            var samples = new float[pcm.Length / 2];
            for (var i = 0; i < samples.Length; i++)
                samples[i] = BitConverter.ToInt16(pcm, i * 2) / 32768f;
            // One thread: on a busy machine whisper.cpp's spinning worker threads slow it down many times over.
            using var processor = whisper.Value.CreateBuilder().WithLanguage(language).WithProbabilities().WithThreads(1).Build();
            var segments = new List<Segment>();
            await foreach (var s in processor.ProcessAsync(samples))
            {
                var text = s.Text.Trim();
                if (text.Length == 0)
                    continue;
                // Whisper times segments; words share their segment's time in proportion to their length.
                var words = new List<Word>();
                float start = (float)s.Start.TotalSeconds, end = (float)s.End.TotalSeconds, at = start;
                foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    var length = (end - start) * word.Length / text.Replace(" ", "").Length;
                    words.Add(new Word(at, at + length, word));
                    at += length;
                }
                segments.Add(new Segment(start, end, text, s.Probability, words));
            }
            return segments;
        }

        // The account whose access key signed this request, or null when the signature doesn't match.
        Account? Signer(HttpRequest request)
        {
            var query = request.QueryString.Value ?? "";
            var at = query.IndexOf("&signature=", StringComparison.Ordinal);
            var account = accounts.FirstOrDefault(a => a.AccessKey == request.Query["access_key"]);
            if (at < 0 || account is null)
                return null;
            var path = request.Path.Value!["/tts/v1.0".Length..];
            var signed = $"{request.Method}\n{request.Host.Value}\n{path}\n{query[1..at]}";
            var expected = HMACSHA256.HashData(Encoding.ASCII.GetBytes(account.SecretKey), Encoding.ASCII.GetBytes(signed));
            return Convert.ToBase64String(expected) == Uri.UnescapeDataString(query[(at + 11)..]) ? account : null;
        }

        app.MapPost("/tts/v1.0/auth_credentials", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            var account = accounts.FirstOrDefault(a => a.Email == (string?)body?["email"] && a.Password == (string?)body?["password"]);
            return account is null ? Results.Unauthorized() : Results.Json(new { access_key = account.AccessKey, secret_key = account.SecretKey });
        });

        app.MapGet("/tts/v1.0/projects", (HttpRequest request) =>
            Signer(request) is { } account ? Results.Json(new { projects = account.Projects.Select(p => new { id = p.Id, name = p.Name, status = p.Status }) }) : Results.Unauthorized());

        app.MapGet("/tts/v1.0/projects/{project}/jobs", async (HttpContext context, string project) =>
        {
            if (Signer(context.Request) is not { } account)
                return Results.Unauthorized();
            if (account.Projects.All(p => p.Id != project))
                return Results.NotFound();
            if (!context.WebSockets.IsWebSocketRequest)
                return Results.BadRequest();
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var start = JsonNode.Parse((await Receive(socket)).Text!);
            var id = Guid.NewGuid().ToString("N");
            var job = jobs[$"{project}/{id}"] = new Job();
            if ((string?)start?["encoding"] != "LINEAR16" || (int?)start?["sampleRateHertz"] != 16000)
            {
                job.Status = "failed";
                job.Error = "only LINEAR16 audio at 16000 Hz is recognized";
                await Send(socket, new JsonObject { ["job_id"] = id, ["state"] = "Failed", ["error"] = job.Error });
                return Results.Empty;
            }
            await Send(socket, new JsonObject { ["job_id"] = id, ["state"] = "Opened" });
            var audio = new MemoryStream();
            while (await Receive(socket) is { Close: false } message)
            {
                if (message.Text is null)
                {
                    audio.Write(message.Bytes);
                }
                else if (message.Text.Length == 0)
                {
                    job.Status = "processing";
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            job.Segments = await Recognize(audio.ToArray(), "auto");
                            (job.Progress, job.Status) = (100, "success");
                        }
                        catch (Exception e)
                        {
                            (job.Error, job.Status) = (e.Message, "failed");
                        }
                    });
                }
            }
            if (socket.State == WebSocketState.CloseReceived)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            return Results.Empty;
        });

        app.MapGet("/tts/v1.0/projects/{project}/jobs/{id}", (HttpRequest request, string project, string id) =>
            Signer(request) is null ? Results.Unauthorized()
            : jobs.TryGetValue($"{project}/{id}", out var job) ? Results.Json(new { status = job.Status, progress = job.Progress, error = job.Error })
            : Results.NotFound());

        app.MapGet("/tts/v1.0/projects/{project}/jobs/{id}/result", (HttpRequest request, string project, string id) =>
            Signer(request) is null ? Results.Unauthorized()
            : jobs.TryGetValue($"{project}/{id}", out var job) && job.Status == "success" ? Results.Json(new
            {
                results = job.Segments.Select(s => new
                {
                    start_time = s.Start, end_time = s.End, transcript = s.Text, confidence = s.Confidence,
                    fragments = s.Words.Select(w => new { start_time = w.Start, end_time = w.End, variants = new[] { new { confidence = s.Confidence, fragment = w.Text } } })
                })
            })
            : Results.NotFound());

        app.MapGet("/v2", async (HttpContext context) =>
        {
            if (context.Request.Headers.Authorization != $"Bearer {config["SpeechmaticsToken"]}")
                return Results.Unauthorized();
            if (!context.WebSockets.IsWebSocketRequest)
                return Results.BadRequest();
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var audio = new MemoryStream();
            string language = "en";
            while (await Receive(socket) is { Close: false } message)
            {
                if (message.Text is null)
                {
                    // Real Speechmatics answers each binary audio frame with an AudioAdded message
                    // that carries the frame's sequence number. This stub only stores the bytes
                    // and sends nothing back.
                    audio.Write(message.Bytes);
                    continue;
                }
                var request = JsonNode.Parse(message.Text)!;
                if ((string?)request["message"] == "StartRecognition")
                {
                    language = (string?)request["transcription_config"]?["language"] ?? language;
                    // Real Speechmatics also accepts pcm_s16le at sample rates other than 16000.
                    // This stub refuses any other rate with an Error message and then closes the
                    // socket.
                    if ((string?)request["audio_format"]?["encoding"] != "pcm_s16le" || (int?)request["audio_format"]?["sample_rate"] != 16000)
                    {
                        await Send(socket, new JsonObject { ["message"] = "Error", ["type"] = "invalid_audio_type", ["reason"] = "only pcm_s16le at 16000 Hz is recognized" });
                        break;
                    }
                    await Send(socket, new JsonObject { ["message"] = "RecognitionStarted" });
                }
                else if ((string?)request["message"] == "EndOfStream")
                {
                    // This stub starts recognition only after EndOfStream and ignores any
                    // last_seq_no that message carries. Real Speechmatics sends AddTranscript
                    // messages while the audio is still arriving.
                    foreach (var s in await Recognize(audio.ToArray(), language))
                    {
                        await Send(socket, new JsonObject
                        {
                            ["message"] = "AddTranscript",
                            ["metadata"] = new JsonObject { ["start_time"] = s.Start, ["end_time"] = s.End, ["transcript"] = s.Text },
                            ["results"] = new JsonArray(s.Words.Select(w => (JsonNode)new JsonObject
                            {
                                // Every result here has type "word" and reuses its segment's
                                // confidence, and punctuation stays attached to the word it was
                                // split with. Real Speechmatics gives each word its own confidence
                                // and sends punctuation as separate results of type "punctuation".
                                ["type"] = "word", ["start_time"] = w.Start, ["end_time"] = w.End,
                                ["alternatives"] = new JsonArray(new JsonObject { ["content"] = w.Text, ["confidence"] = s.Confidence, ["speaker"] = "S1" })
                            }).ToArray())
                        });
                    }
                    await Send(socket, new JsonObject { ["message"] = "EndOfTranscript" });
                    break;
                }
            }
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            return Results.Empty;
        });

        return app;
    }

    private static Task Send(WebSocket socket, JsonNode message) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>One whole message: its text, or its bytes when binary; Close when the peer closed.</summary>
    private static async Task<(string? Text, byte[] Bytes, bool Close)> Receive(WebSocket socket)
    {
        var buffer = new MemoryStream();
        var chunk = new byte[64 * 1024];
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(chunk, CancellationToken.None);
            buffer.Write(chunk, 0, result.Count);
        } while (!result.EndOfMessage);
        var bytes = buffer.ToArray();
        return (result.MessageType == WebSocketMessageType.Text ? Encoding.UTF8.GetString(bytes) : null, bytes, result.MessageType == WebSocketMessageType.Close);
    }
}
