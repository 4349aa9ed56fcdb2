/*
 * Streams LINEAR16 audio to a speech service over a signed WebSocket and passes recognition
 * results to a callback, switching to HTTPS polling once the service reports a job. The expected
 * order is constructor, Connect, Start, any number of Send calls and then Finish, while
 * ReceiveLoop runs alongside to read newline-separated JSON replies. When a reply carries a job id
 * or state, ReceiveLoop stores JobId, State and Error and starts PollJobStatus. That method polls
 * the job every five seconds, closes the socket's output on success, then fetches the job result
 * and hands it to the same callback. Both the WebSocket and HTTPS URLs come from SignatureBuilder,
 * which signs each request with HMAC-SHA256 over the access key, a timestamp and the request line.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Obratia.Stanza.Converters.TtsApiDtos;
using System;
using System.Security.Cryptography;
using System.Text;

namespace Obratia.Stanza.Converters;

public class TtsClient : ISpeechClient, IDisposable
{
    /// <summary>
    /// Lets JobState and other enum values in JSON be read as their names rather than as numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonSerializerOptions = new ()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// One static client serves the polling requests of every instance, and Dispose leaves it open.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new ();

    private readonly ClientWebSocket _wsClient;
    private readonly Uri _url;
    private string _accessKey;
    private string _secretKey;
    private string _endpoint;
    private string _projectId;

    public string JobId { get; private set; } = null;
    public JobState State { get; protected set; }
    public string Error { get; protected set; } = null;

    public TtsClient(string accessKey, string secretKey, string endpoint, string projectId)
    {
        _wsClient = new ClientWebSocket();
        // The WebSocket URL is signed once here, so the timestamp it carries is the construction
        // time, not the time Connect is called.
        var sign = SignatureBuilder(accessKey, secretKey, endpoint, "tts/v1.0");
        _url = new Uri("wss://" + sign("GET", $"/projects/{projectId}/jobs"));
        _accessKey = accessKey;
        _secretKey = secretKey;
        _endpoint = endpoint;
        _projectId = projectId;
    }

    public async Task Connect()
    {
        await _wsClient.ConnectAsync(_url, CancellationToken.None);
    }

    public async Task Start(int sampleRate)
    {
        // Uses default serializer settings, so a rate of 16000 produces
        // {"encoding":"LINEAR16","sampleRateHertz":16000}.
        var startCommand = new
        {
            encoding = "LINEAR16",
            sampleRateHertz = sampleRate
        };
        string json = JsonSerializer.Serialize(startCommand);
        byte[] jsonBytes = Encoding.ASCII.GetBytes(json);

        await _wsClient.SendAsync(jsonBytes, WebSocketMessageType.Text, true, CancellationToken.None);
    }

    public async Task Send(ReadOnlyMemory<byte> data)
    {
        const int MaxMessageSize = 32 * 1024; // Max frame size for server
        int current = 0;
        while (current < data.Length)
        {
            // Each slice is sent as one complete binary message, so 80000 bytes go out as 32768,
            // 32768 and 14464 bytes; empty data sends nothing.
            int length = Math.Min(MaxMessageSize, data.Length - current);
            ReadOnlyMemory<byte> frame = data.Slice(current, length);
            await _wsClient.SendAsync(frame,  WebSocketMessageType.Binary, true, CancellationToken.None);
            current += length;
        }
    }

    public async Task Finish()
    {
        // Signal end of stream with an empty message.
        await _wsClient.SendAsync(Encoding.ASCII.GetBytes(""), WebSocketMessageType.Text, true, CancellationToken.None);
    }

    public async Task ReceiveLoop(Action<Response> processResponse, CancellationToken cancellationToken)
    {
        Task pollTask = null;
        // Fragments of one message are stacked in this buffer starting at startIndex until
        // EndOfMessage arrives.
        var buffer = new byte[1024 * 512]; // 512K max message size assumed

        int startIndex = 0;

        try
        {
            while (true)
            {
                Memory<byte> memory = buffer.AsMemory(startIndex, buffer.Length - startIndex);
                Task<ValueWebSocketReceiveResult> receiveTask = _wsClient.ReceiveAsync(memory, cancellationToken).AsTask();
                // The receive is started first, then the code waits on whichever finishes first;
                // if polling has already faulted, awaiting it rethrows that error and leaves the
                // pending receive unfinished.
                if (pollTask != null && await Task.WhenAny(receiveTask, pollTask) == pollTask && pollTask.IsFaulted)
                {
                    await pollTask;
                }
                ValueWebSocketReceiveResult result = await receiveTask;
                if (cancellationToken.IsCancellationRequested)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                // A close frame from the peer is answered with our own close if the socket is
                // still open, and the loop ends.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    if (_wsClient.State == WebSocketState.Open)
                    {
                        // Close the received close message.
                        try
                        {
                            await _wsClient.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        }
                        catch (Exception)
                        {
                            // Errors while closing are ignored; the loop ends anyway.
                        }
                    }
                    break;
                }
                else if (!result.EndOfMessage)
                {
                    // Increase index for next receive
                    startIndex = startIndex + result.Count;
                    continue;
                }

                // Process the response.

                int bytesReceived = startIndex + result.Count;
                startIndex = 0;
                string jsonString = Encoding.UTF8.GetString(buffer.AsSpan(0, bytesReceived));
                // One message may hold several JSON objects separated by newlines; blank lines are
                // dropped and whitespace is trimmed.
                var lines = jsonString.Split('\n', StringSplitOptions.RemoveEmptyEntries
                    | StringSplitOptions.TrimEntries);

                foreach (var line in lines)
                {
                    // We attempt to determine whether we have received a JobInfo or a plain Response
                    // by trying to deserialize. Sometimes the service sends back an empty response,
                    // since there's no speech detected, so that we need to filter those out.
                    var jobInfo = JsonSerializer.Deserialize<JobInfo>(line, JsonSerializerOptions);
                    // A line that deserializes to null stops processing of the remaining lines in
                    // this message.
                    if (jobInfo is null) break;
                    // A line with neither state nor jobId is treated as a recognition result and
                    // is delivered only when its Results list is present.
                    if (jobInfo.State == null && jobInfo.JobId == null)
                    {
                        var response = JsonSerializer.Deserialize<Response>(line, JsonSerializerOptions);
                        if (response != null && response.Results != null)
                        {
                            processResponse(response);
                        }
                    }
                    else
                    {
                        JobId = jobInfo.JobId;
                        // A job line that has an id but no state is recorded as Failed.
                        State = jobInfo.State ?? JobState.Failed;
                        Error = jobInfo.Error;

                        // If first time, start polling transcription status
                        if (pollTask == null && State != JobState.Failed && !string.IsNullOrEmpty(JobId))
                        {
                            pollTask = PollJobStatus(processResponse, cancellationToken);
                        }
                    }
                }

                // We are sending and receiving messages at the same time, sometimes we receive multiple
                // messages, and current implementation considers end of stream as soon as the sending
                // is done and we get the polling thread result.
                if (pollTask is { IsCompleted: true })
                {
                    // Since the check runs only after a complete message, the loop stops on the
                    // first message that arrives after polling has finished.
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation goes straight to the caller, skipping the wait on the polling task
            // below.
            throw;
        }
        catch (WebSocketException ex) when (ex.WebSocketErrorCode == WebSocketError.ConnectionClosedPrematurely)
        {
            // We are asking for a close handshake, but not every peer supports it, so this is just ignored
            // https://stackoverflow.com/questions/45779771/how-to-identify-websockets-status-websocketstate-connectionclosedprematurely
        }

        // If the polling task failed, surface its exception here as well
        if (pollTask != null)
        {
            // Rethrows any polling error, or throws if the token is cancelled while polling is
            // still running.
            await pollTask.WaitAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Checks the inputs once and returns a signer that maps an HTTP method and a path to a signed
    /// URL without a scheme. One HMAC instance is reused across calls, and Initialize resets it
    /// each time.
    /// </summary>
    public static Func<string, string, string> SignatureBuilder(string accessKey, string secretKey, string endpoint,
        string apiVersion)
    {
        // Ensure credentials are configured
        if (string.IsNullOrEmpty(accessKey) || string.IsNullOrEmpty(secretKey) || string.IsNullOrEmpty(endpoint) ||
            string.IsNullOrEmpty(apiVersion))
        {
            throw new Exception("Cannot read Timed Text Speech credentials. Please log in and select TTS project.");
        }

        var hmac = new HMACSHA256(Encoding.ASCII.GetBytes(secretKey));
        return (method, path) =>
        {
            hmac.Initialize();

            // Generate current time and round millisecond to integer second precision since our servers only work
            // with these type of timestamps. Generate string formatted the way the spec requires.
            DateTime currentTime = DateTime.UtcNow;
            // Subtracting the sub-second remainder truncates, so 12:34:56.9 becomes 12:34:56; with
            // "O" and a UTC time the string ends in .0000000Z.
            currentTime = currentTime.AddTicks(-(currentTime.Ticks % TimeSpan.TicksPerSecond));
            string timestamp = currentTime.ToString("O");

            // Sadly .NET does not support RFC 3986 of UrlEncode so we need to sort this out ourselves
            // by escaping / and equal
            var sig_keys = new Dictionary<string, string>
            {
                ["access_key"] = accessKey,
                ["signature_version"] = "2",
                ["timestamp"] = WebUtility.UrlEncode(timestamp)
            };

            // The string to sign joins method, endpoint, path and query with newlines; apiVersion
            // is in the final URL but not in the signed text.
            var query = DictionaryToQueryString(sig_keys);
            var sig = $"{method}\n{endpoint}\n{path}\n{query}";
            var hash = hmac.ComputeHash(Encoding.ASCII.GetBytes(sig));
            // The base64 output can contain '+', '/' and '=', so it is URL-encoded before the
            // query is rebuilt with the signature last.
            sig_keys["signature"] = WebUtility.UrlEncode(Convert.ToBase64String(hash));
            query = DictionaryToQueryString(sig_keys);
            return $"{endpoint}/{apiVersion}{path}?{query}";
        };
    }

    private static string DictionaryToQueryString(Dictionary<string, string> dict)
    {
        // Values are inserted as given, so callers must encode them first.
        return string.Join("&", dict.Select(kv => kv.Key + "=" + kv.Value));
    }

    public void Dispose()
    {
        _wsClient.Dispose();
    }

    /// <summary>
    /// Retries only on 5xx responses, up to retryCount attempts, with a delay that ignores the
    /// token. Other failure codes throw with the response text. With the defaults, three 5xx
    /// replies give three 5-second waits and then null, and a token that is already cancelled also
    /// yields null.
    /// </summary>
    public async Task<string> GetApiResponse(Uri url, CancellationToken token, int retryDelay = 5000, int retryCount = 3)
    {
        var client = SharedHttpClient;
        while (!token.IsCancellationRequested && retryCount > 0)
        {
            using HttpResponseMessage response = await client.GetAsync(url, token);
            if (!response.IsSuccessStatusCode)
            {
                // For 5xx the error is temporary
                if ((int)response.StatusCode >= 500)
                {
                    await Task.Delay(retryDelay);
                    retryCount--;
                }
                else
                {
                    throw new Exception(response.ToString());
                }
            }
            else
            {
                string content = await response.Content.ReadAsStringAsync();
                return content;
            }
        }

        return null;
    }

    public async Task PollJobStatus(Action<Response> processResponse, CancellationToken token)
    {
        // Needs JobId and State to have been set by ReceiveLoop.
        if (JobId == null) {
            throw new Exception("invalid JobId");
        }

        if (State == JobState.Failed) {
            throw new Exception("job failed");
        }

        var sign = SignatureBuilder(_accessKey, _secretKey, _endpoint, "tts/v1.0");

        // Poll TTS API
        var url = new Uri("https://" + sign("GET", $"/projects/{_projectId}/jobs/{JobId}"));
        while (true)
        {
            if (token.IsCancellationRequested)
            {
                token.ThrowIfCancellationRequested();
            }

            try
            {
                string apiResponse = await GetApiResponse(url, token);
                dynamic job = Newtonsoft.Json.JsonConvert.DeserializeObject(apiResponse);
                if (job != null
                    && job.status != null
                    && job.progress != null)
                {
                    // Only status "success" with progress 100 ends polling; any other status
                    // without an error, such as success at 90, keeps polling.
                    if (job.status == "success"
                        && job.progress.Value == 100)
                    {
                        // Close the socket so the receive loop ends, then read the results
                        if (_wsClient.State == WebSocketState.Open)
                        {
                            try
                            {
                                // Closing our output prompts the peer's close frame, which ends
                                // ReceiveLoop; failures here are ignored.
                                await _wsClient.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", token);
                            }
                            catch (Exception)
                            {
                            }
                        }
                        break;
                    }
                    else if (job.status == "pending" || job.status == "processing")
                    {
                        // Job still running, keep polling
                    }
                    else if (job.status == "failed" || job.error != null)
                    {
                        throw new Exception($"job status {job.status}: {job.error}");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation during a poll leaves the loop, and the check after the loop then
                // rethrows it.
                break;
            }
            catch (Exception)
            {
                throw;
            }

            // This delay ignores the token, so cancellation is noticed only on the next pass.
            await Task.Delay(5000);
        }

        if (token.IsCancellationRequested)
        {
            token.ThrowIfCancellationRequested();
        }

        // Read TTS results if the transcription is complete
        url = new Uri("https://" + sign("GET", $"/projects/{_projectId}/jobs/{JobId}/result"));
        try
        {
            string result = await GetApiResponse(url, token);
            var jobResult = JsonSerializer.Deserialize<Response>(result, JsonSerializerOptions);
            // Unlike ReceiveLoop, the callback runs here even when Results is missing.
            processResponse(jobResult);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            throw;
        }
    }
}
