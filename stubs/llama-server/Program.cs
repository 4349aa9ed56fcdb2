// Stands in for llama-server (llama.cpp's HTTP server): /health, /tokenize, /apply-template and streamed /completion.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

// Only --port is read; the model, context and sampling flags are accepted and ignored.
var port = int.Parse(args[Array.IndexOf(args, "--port") + 1]);
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"llama-server stand-in listening on 127.0.0.1:{port}");

var vocabulary = new Dictionary<string, int>();
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => Handle(context));
}

async Task Handle(HttpListenerContext context)
{
    var response = context.Response;
    try
    {
        using var body = new StreamReader(context.Request.InputStream);
        var text = await body.ReadToEndAsync();
        var request = string.IsNullOrEmpty(text) ? new JsonObject() : JsonNode.Parse(text)!.AsObject();
        switch (context.Request.Url!.AbsolutePath)
        {
            case "/health":
                await Write(response, new JsonObject { ["status"] = "ok" });
                break;
            case "/tokenize":
                await Write(response, new JsonObject { ["tokens"] = new JsonArray(Tokenize((string?)request["content"] ?? "").Select(t => (JsonNode)t).ToArray()) });
                break;
            case "/apply-template":
                // Each turn becomes "<|role|>\ncontent\n"; the rendered prompt ends with an open assistant turn.
                var prompt = new StringBuilder();
                foreach (var message in request["messages"]!.AsArray())
                    prompt.Append($"<|{message!["role"]}|>\n{message["content"]}\n");
                await Write(response, new JsonObject { ["prompt"] = prompt.Append("<|assistant|>\n").ToString() });
                break;
            case "/completion":
                await Complete(response, (string?)request["prompt"] ?? "", (int?)request["n_predict"] ?? -1);
                break;
            default:
                response.StatusCode = 404;
                break;
        }
    }
    catch (Exception e)
    {
        Console.Error.WriteLine(e);
        response.StatusCode = 500;
    }
    finally
    {
        response.Close();
    }
}

int[] Tokenize(string content)
{
    lock (vocabulary)
        return Regex.Matches(content, @"\w+|[^\w\s]")
            .Select(m => vocabulary.TryGetValue(m.Value, out var id) ? id : vocabulary[m.Value] = vocabulary.Count).ToArray();
}

// Answers the last user turn: "PASS" to a translation check, otherwise the text between its last pair of ``` (the
// text it was asked to translate), streamed as server-sent events one word at a time.
async Task Complete(HttpListenerResponse response, string prompt, int maxTokens)
{
    var turn = prompt.Split("<|user|>\n").Last().Split("<|assistant|>")[0];
    var fences = turn.Split("```");
    var reply = turn.TrimStart().StartsWith("Check the translation") ? "PASS" : fences.Length >= 3 ? fences[^2] : turn.Trim();
    var pieces = Regex.Matches(reply, @"\S+\s*").Select(m => m.Value).ToList();
    if (maxTokens > 0)
        pieces = pieces.Take(maxTokens).ToList();

    response.ContentType = "text/event-stream";
    response.SendChunked = true;
    var stream = new StreamWriter(response.OutputStream);
    foreach (var piece in pieces)
    {
        await stream.WriteAsync($"data: {new JsonObject { ["content"] = piece, ["stop"] = false }.ToJsonString()}\n\n");
        await stream.FlushAsync();
    }
    await stream.WriteAsync($"data: {new JsonObject { ["content"] = "", ["stop"] = true }.ToJsonString()}\n\n");
    await stream.FlushAsync();
}

async Task Write(HttpListenerResponse response, JsonObject json)
{
    response.ContentType = "application/json";
    var bytes = Encoding.UTF8.GetBytes(json.ToJsonString());
    await response.OutputStream.WriteAsync(bytes);
}
