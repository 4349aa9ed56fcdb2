/*
 * Streams generated text from a llama-server process held by the process manager, given a prompt
 * and earlier prompt/response pairs. Generate first asks the server's apply-template endpoint to
 * render every turn into one prompt string, then posts it to completion and reads the streamed
 * "data: " lines, hiding sections between think tags. CompletionWithImages instead sends an
 * OpenAI-style chat request carrying images as base64 data URLs to v1/chat/completions. Every
 * request loop calls EnsureLoaded first, reports each outcome to the manager through HandleSuccess
 * or HandleFailure, and retries until the token is cancelled.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;
using Obratia.Llm;
using static System.Net.Mime.MediaTypeNames;

// ReSharper disable InconsistentNaming
public class LlamaServerChatSession(LlamaServerModel model, LlamaServerProcessManager client, SessionRequest sessionRequest) : ILlmChatSession, IDisposable
{
    private LlamaServerProcessManager _client = client;
    private LlamaServerModel _model = model;
    private SessionRequest _request = sessionRequest;
    /// <summary>
    /// EnsureLoaded skips LoadSession only while this flag is set and the manager reports the
    /// process running; Dispose clears it.
    /// </summary>
    private bool _isLoaded;

    /// <summary>
    /// JsonContent.Create uses web defaults, so these serialize as camel-case "role" and "content"
    /// fields of each message.
    /// </summary>
    private record ChatTurn(string Role, string Content);
    
    /// <summary>
    /// The lower-case name matches the "prompt" field the server returns; a missing field leaves it
    /// null, which the caller treats as a blank result.
    /// </summary>
    private record LlamaServerApplyTemplateResponse(string prompt);

    // ReSharper disable once ClassNeverInstantiated.Local
    [SuppressMessage("ReSharper", "ClassNeverInstantiated.Local")]
    private record LlamaServerResponse(string Content, bool? Stop);

    /// <summary>
    /// Clearing the flag makes the next EnsureLoaded call go through LoadSession again.
    /// </summary>
    public void Dispose()
    {
        _isLoaded = false;
    }

    public async Task LoadSession(CancellationToken token)
    {
        await Task.Yield();
    }

    public async Task EnsureLoaded(CancellationToken token)
    {
        if (_isLoaded && _client.IsRunning())
            return;
        await LoadSession(token);
    }

    /// <summary>
    /// Orders the turns as the system prompt, then one user and one assistant turn per history
    /// entry, then the new prompt; two history entries give five messages before the new prompt,
    /// six in all.
    /// </summary>
    private async Task<string> ApplyTemplate(string prompt, IEnumerable<LlmChatHistory> chatHistory, CancellationToken token)
    {
        List<ChatTurn> turns =
        [
            new ChatTurn("system", _request.SystemPrompt),
        ];

        foreach (var ch in chatHistory)
        {
            turns.Add(new ChatTurn("user", ch.Prompt));
            turns.Add(new ChatTurn("assistant", ch.Response));
        }
        turns.Add(new ChatTurn("user", prompt));

        // Serializes as {"messages":[...]}, the body apply-template expects.
        var request = new { messages = turns };
        while (!token.IsCancellationRequested)
        {
            await EnsureLoaded(token);
            
            try
            {
                // The status code is not checked here; an error body without a usable prompt comes
                // back as a null or blank result and the request is sent again.
                using var response = await LlamaServerProcessManager.Client.PostAsync(_client.Url + "apply-template", JsonContent.Create(request), token);

                var result = await response.Content.ReadFromJsonAsync<LlamaServerApplyTemplateResponse>(token);
                // A blank result is reported to the manager as a failure and retried.
                if (!string.IsNullOrWhiteSpace(result?.prompt))
                {
                    _client.HandleSuccess();
                    return result.prompt;
                }
                throw new Exception("apply-template returned no prompt");
            }
            catch (Exception e)
            {
                Log.Warning(e, "llama-server process exception: {message}", e.Message);
                _client.HandleFailure(e);
            }
        }
        token.ThrowIfCancellationRequested();
        throw new Exception("failed to return value from ApplyTemplate");
    }


    /// <summary>
    /// Defaults: temperature 0.75, at most 2048 predicted tokens, and n_keep -1 so llama-server
    /// keeps every prompt token when it shifts context; with thinking on, n_predict is -1 so the
    /// server sets no limit.
    /// </summary>
    public async IAsyncEnumerable<string> Generate(string prompt, IEnumerable<LlmChatHistory> chatHistory, [EnumeratorCancellation] CancellationToken token, int? maxTokens = null, float? temperature = null, int? tokensKeep = null, bool think = false)
    {
        bool isThinkingModel = _model.IsThinkingModel();
        bool useThinking = isThinkingModel && think;
        // A thinking model with thinking off gets the suffix on its last user turn, so "hello"
        // becomes "hello /no_think" before templating.
        if (isThinkingModel && !think)
            prompt += " /no_think";

        HttpResponseMessage? response = null;

        while (!token.IsCancellationRequested)
        {
            await EnsureLoaded(token);
        
            // The template is rendered again on every attempt, and ApplyTemplate runs its own
            // retry loop inside this one.
            var request = new
            {
                prompt = await ApplyTemplate(prompt, chatHistory, token),
                temperature = temperature ?? 0.75f,
                n_predict = useThinking ? -1 : maxTokens ?? 2048,
                n_keep = tokensKeep ?? -1,
                stream = true,
            };
            // A fresh request message is built per attempt because HttpClient refuses to send the
            // same HttpRequestMessage twice.
            var req = new HttpRequestMessage(HttpMethod.Post, _client.Url + "completion");
            req.Content = JsonContent.Create(request);
            try
            {
                // ResponseHeadersRead returns once headers arrive, so the body can be read line by
                // line while the server is still generating.
                response = await LlamaServerProcessManager.Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, token);

                // A non-success status throws HttpRequestException, which the catch below logs and
                // reports before retrying.
                response?.EnsureSuccessStatusCode();
                _client.HandleSuccess();
                break;
            }
            catch (Exception e)
            {
                response?.Dispose();
                response = null;
                Log.Warning(e, "llama-server process exception: {message}", e.Message);
                _client.HandleFailure(e);
            }
        }
        
        // The loop exits only by break with a response set or by cancellation, which throws here.
        token.ThrowIfCancellationRequested();
        if (response == null)
            throw new("llama-server process response == null");
        
        using var stream = await response.Content.ReadAsStreamAsync(token);
        using var sr = new StreamReader(stream);
        var hasThinking = false;
        var thinkingClosed = false;
        while (!sr.EndOfStream && !token.IsCancellationRequested)
        {
            string line = await sr.ReadLineAsync() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(line))
                continue;
            if (!line.StartsWith("data: "))
            {
                Console.Error.WriteLine("unexpected response: " + line);
                continue;
            }
            line = line.Substring("data: ".Length);

            // Case-insensitive matching maps the server's "content" and "stop" fields onto the
            // record.
            var jr = JsonSerializer.Deserialize<LlamaServerResponse>(line, new JsonSerializerOptions { PropertyNameCaseInsensitive = true});
            if (!string.IsNullOrEmpty(jr?.Content))
            {
                // Tags are found only at piece edges: a piece starting with "<think>" hides itself
                // and later pieces until one ends with "</think>". For pieces "<think>", "plan",
                // "</think>", "\n\nAnswer", only "Answer" is yielded, its leading whitespace
                // trimmed because thinkingClosed was set.
                if (_model.IsThinkingModel() &&
                    jr.Content.TrimStart().StartsWith("<think>"))
                {
                    hasThinking = true;
                }
                if (!hasThinking)
                {
                    if (thinkingClosed)
                    {
                        thinkingClosed = false;
                        yield return jr.Content.TrimStart();
                    }
                    else
                    {
                        yield return jr.Content;
                    }
                }
                // This check runs after the yield check so that the closing piece itself is never
                // yielded.
                if (_model.IsThinkingModel() && 
                         jr.Content.TrimEnd().EndsWith("</think>"))
                {
                    hasThinking = false;
                    thinkingClosed = true;
                }
            }
            // A final piece carrying both content and stop still has its content yielded before
            // reading ends.
            if (jr?.Stop == true)
            {
                break;
            }
        }
        // A trailing newline is yielded whenever reading ends, whether by stop, end of stream or
        // cancellation.
        yield return "\n";
    }

    /// <summary>
    /// Builds one user message with the text first and then each image in the given order, all
    /// appended to the same content list.
    /// </summary>
    public async IAsyncEnumerable<string> CompletionWithImages(string prompt, string[] imagePaths, [EnumeratorCancellation] CancellationToken token)
    {
        var request = new ChatCompletionRequest
        {
            messages = new[]
            {
                new Message
                {
                    role = "user",
                    content = new List<Content>
                    {
                        new TextContent { type = "text", text = prompt }
                    }
                }
            },
            stream = true     // <— SSE
        };

        // add all images                       
        foreach (var imagePath in imagePaths)
        {
            // Each file is read whole into memory, and base64 grows it by about a third in the
            // request body.
            byte[] bytes = await File.ReadAllBytesAsync(imagePath, token);
            // The extension becomes the MIME subtype, so "photo.png" yields
            // "data:image/png;base64,...".
            string ext = Path.GetExtension(imagePath).TrimStart('.');   // png | jpeg | webp…
            string dataUrl = $"data:image/{ext};base64,{Convert.ToBase64String(bytes)}";
            
            request.messages[0]?.content?.Add(new ImageUrlContent
            {
                type = "image_url",
                image_url = new ImageUrl { url = dataUrl }
            });
        }

        HttpResponseMessage? response = null;
        while (!token.IsCancellationRequested)
        {
            await EnsureLoaded(token);
            
            // A new message is built per attempt, since an HttpRequestMessage cannot be sent
            // twice.
            var http = new HttpRequestMessage(HttpMethod.Post,
                                              $"{_client.Url}v1/chat/completions");
            http.Content  = JsonContent.Create(request);
            try
            {
                response = await LlamaServerProcessManager.Client.SendAsync(http,
                                                                            HttpCompletionOption.ResponseHeadersRead,
                                                                            token);
                response?.EnsureSuccessStatusCode();
                _client.HandleSuccess();
                break;
            }
            catch (Exception e)
            {
                response?.Dispose();
                response = null;
                Log.Warning(e, "llama-server process exception: {message}", e.Message);
                // Logs the request JSON at Debug level, base64 image data included.
                String json = await http.Content.ReadAsStringAsync();
                Log.Debug("json content: {json}", json);
                _client.HandleFailure(e);
            }
        }
        
        token.ThrowIfCancellationRequested();
        if (response == null)
            throw new("llama-server process response == null");

        using var stream   = await response.Content.ReadAsStreamAsync(token);
        using var reader = new StreamReader(stream);
    
        while (!reader.EndOfStream && !token.IsCancellationRequested)
        {
            string? line = await reader.ReadLineAsync() ?? string.Empty;
            if (line.Length == 0 || string.IsNullOrWhiteSpace(line))
                continue;
            if (!line.StartsWith("data: "))
            {
                // An "error: " line is parsed as an error object and thrown, which ends the
                // enumeration for the caller.
                if (line.StartsWith("error: "))
                {
                    line      = line.Substring("error: ".Length);
                    var err = JsonSerializer.Deserialize<ChatCompletionErrorResponse>(line, new JsonSerializerOptions{ PropertyNameCaseInsensitive = true });
                    throw new Exception($"llama-server error {err?.Code}: {err?.Message}");
                }

                Console.Error.WriteLine("unexpected response: " + line);
                continue;
            }
            line = line.Substring("data: ".Length);
            // "[DONE]" ends the stream without the trailing newline the other exits yield.
            if (line.StartsWith("[DONE]"))
                yield break;
            ChatCompletionResponse? cr = null;
            // A chunk that fails to parse is logged and skipped, leaving cr null so nothing is
            // yielded for it.
            try {
                cr = JsonSerializer.Deserialize<ChatCompletionResponse>(line, new JsonSerializerOptions{ PropertyNameCaseInsensitive = true});
            } catch (Exception e) {
                Log.Error(e, "exception {message} processing server response: {line}", e.Message, line);
            }
            // Only the first choice's delta content is yielded; role-only or empty deltas are
            // passed over.
            if(cr?.Choices?.Length > 0 && !string.IsNullOrEmpty(cr.Choices[0].Delta?.Content))
                yield return cr.Choices[0].Delta?.Content!;
            // A top-level finish reason of "stop" yields the closing newline and ends the stream.
            if (cr?.FinishReason == "stop")
            {
                yield return "\n";
                yield break;
            }
        }
        yield return "\n";
    }


    
    // ReSharper disable once ClassNeverInstantiated.Local
    public class ImageUrl
    {
        /// <summary>
        /// Holds the data URL built from the image file.
        /// </summary>
        public required string url { get; init; }
    }
    /// <summary>
    /// These attributes set no discriminator, so each list element is written with its runtime
    /// type's properties, such as text or image_url, next to the caller-set type string.
    /// </summary>
    [JsonDerivedType(typeof(TextContent))]
    [JsonDerivedType(typeof(ImageUrlContent))]
    [JsonDerivedType(typeof(VideoImageListContent))]
    public abstract class Content
    {
        public required string type { get; init; }
    }
    
    // ReSharper disable once ClassNeverInstantiated.Local
    public class TextContent : Content
    {
        public required string text { get; init; }
    }
    
    // ReSharper disable once ClassNeverInstantiated.Local
    public class VideoImageListContent : Content
    {
        public required string[] video { get; init; }
    }
    
    // ReSharper disable once ClassNeverInstantiated.Local
    public class ImageUrlContent : Content
    {
        public required ImageUrl image_url { get; init; }
    }

    // ReSharper disable once ClassNeverInstantiated.Local
    public class Message
    {
        public required string role { get; init; }
        /// <summary>
        /// Mutable so that image parts can be added after the message is constructed.
        /// </summary>
        public required List<Content> content { get; init; }
    }

    // ReSharper disable once ClassNeverInstantiated.Local
    public class ChatCompletionRequest
    {
        public required Message[] messages { get; init; }

        public bool? stream { get; init; }
    }

    // ReSharper disable once ClassNeverInstantiated.Local
    public class ChatCompletionResponse
    {
        /// <summary>
        /// Filled from the "choices" array of each streamed chunk through case-insensitive
        /// matching.
        /// </summary>
        public Choices[] Choices { get; init; }
        public string FinishReason { get; init; }
    }

    // ReSharper disable once ClassNeverInstantiated.Local
    public class Choices
    {
        public Delta Delta { get; init; }
    }

    // ReSharper disable once ClassNeverInstantiated.Local
    public class Delta
    {
        // populated at the start of a stream payload https://platform.openai.com/docs/api-reference/chat-streaming/streaming?lang=curl
        public string Role { get; init; }
        // the magic
        public string Content { get; init; }
        // https://platform.openai.com/docs/guides/function-calling
        public string Refusal { get; init; }
    }

    // ReSharper disable once ClassNeverInstantiated.Local
    public class ChatCompletionErrorResponse
    {
        /// <summary>
        /// Filled from the body of an "error: " line and used only to build the thrown message.
        /// </summary>
        public int? Code { get; init; }
        public string Message { get; init; }
        public string Type { get; init; }
    }
}
