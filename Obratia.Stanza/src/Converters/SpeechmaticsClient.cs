/*
 * Streams raw 16-bit little-endian PCM audio to a real-time speech recognition service over one
 * WebSocket and turns its transcript messages into TtsApiDtos responses. The caller is expected to
 * call Connect, then Start to open recognition, then Send any number of times, and Finish to end
 * the stream, while ReceiveLoop reads the replies. The sequence counter is shared state: Start
 * resets it, Send advances it, and Finish reports it. Error replies surface as exceptions thrown
 * out of ReceiveLoop, and AddTranscript replies are mapped into one Result each and handed to a
 * callback.
 */
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace Obratia.Stanza.Converters;

public class SpeechmaticsClient : ISpeechClient, IDisposable
{
    private readonly ClientWebSocket _wsClient;
    private readonly Uri _uri;
    private readonly string _token;
    /// <summary>
    /// Reset to 1 by Start and raised by one for each binary chunk Send writes, so Finish reports 1
    /// plus the number of chunks sent.
    /// </summary>
    private int _sequenceNum;
    private readonly SpeechmaticsJob _job;

    public TtsApiDtos.JobState State { get; protected set; }
    public string Error { get; protected set; }

    public SpeechmaticsClient(string url, string token, SpeechmaticsJob job)
    {
        _wsClient = new();

        _uri = new(url);
        _token = token;
        _job = job;
    }

    public async Task Connect()
    {
        // The bearer header has to be set before ConnectAsync, because the handshake request is
        // built from these options when connecting.
        _wsClient.Options.SetRequestHeader("Authorization", $"Bearer {_token}");
        await _wsClient.ConnectAsync(_uri, CancellationToken.None);
        Console.WriteLine("SM connect started");
    }

    public async Task Start(int sampleRate)
    {
        // Validation happens while this object is built, so a missing language throws before
        // anything is sent; the other settings fall back to enhanced, an empty vocabulary and no
        // diarization.
        var startRecognitionMessage = new
        {
            message = "StartRecognition",
            audio_format = new
            {
                type = "raw",
                encoding = "pcm_s16le",
                sample_rate = sampleRate
            },
            transcription_config = new
            {
                language = _job.Language ?? throw new Exception("language must be specified"),

                // Which model should we use in the processing.
                // * standard - produces results faster
                // * enhanced - highest level of accuracy and is the default
                operating_point = _job.OperatingPoint ?? "enhanced", 

                // Additional vocabulary that is not part of the standard language, and
                // so will not be recognized without being explicitly specified.
                additional_vocab = _job.AdditionalVocab ?? [],

                // Determines whether the diarization of speakers in the
                // audio is used 
                diarization = _job.SpeakerDiarization ?  "speaker" : "none",

                enable_partials = false
            }
        };

        // Serialize and send the request.
        string startJson = JsonSerializer.Serialize(startRecognitionMessage);
        Console.WriteLine($"SM sent start msg\n:{startJson}");
        var msg = Encoding.ASCII.GetBytes(startJson);

        await _wsClient.SendAsync(msg, WebSocketMessageType.Text, true, CancellationToken.None);

        Console.WriteLine("SM start msg sent");
        // Sending starts counting from here, so Start must come before Send or Finish for
        // last_seq_no to be meaningful.
        _sequenceNum = 1;
    }

    public async Task Send(ReadOnlyMemory<byte> data)
    {
        // Split the data into chunks with the max payload size
        int maxSize = 32768;
        // Worked example: 70000 bytes go out as chunks of 32768, 32768 and 4464 bytes, raising the
        // counter by three.
        int current = 0;
        while (current < data.Length)
        {
            int size = Math.Min(maxSize, data.Length - current);
            ReadOnlyMemory<byte> m = data.Slice(current, size);
            // Each chunk is sent as a complete binary message of its own, not as a fragment of a
            // larger one.
            await _wsClient.SendAsync(m, WebSocketMessageType.Binary, true, CancellationToken.None);

            current += size;
            _sequenceNum++;
        }
    }
    public async Task Finish()
    {
        // Tells the service no more audio follows, carrying the current counter as the last
        // sequence number.
        var endOfStreamMessage = new
        {
            message = "EndOfStream",
            last_seq_no = _sequenceNum
        };

        var msg = Encoding.ASCII.GetBytes(JsonSerializer.Serialize(endOfStreamMessage));
        await _wsClient.SendAsync(msg, WebSocketMessageType.Text, true, CancellationToken.None);
        Console.WriteLine($"SM sent finish msg:\n{Encoding.ASCII.GetString(msg)}");
    }

    public async Task ReceiveLoop(Action<TtsApiDtos.Response> processResponse,
        CancellationToken cancellationToken)
    {
        // A single reply is gathered here across fragments, so a reply has to fit in 512 KiB.
        var buffer = new byte[512 * 1024]; 
        int startIndex = 0;

        try
        {
            while (true)
            {
                // Receiving into the slice after startIndex appends each fragment to the bytes
                // already held for the current reply.
                var b = buffer.AsMemory(startIndex, buffer.Length-startIndex);
                var result = await _wsClient.ReceiveAsync(b, cancellationToken);

                // Cancellation surfaces as OperationCanceledException, which the catch below
                // rethrows unchanged.
                if (cancellationToken.IsCancellationRequested)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    Console.WriteLine("WS close");
                    // If the socket is no longer Open the loop ends; otherwise the client sends
                    // its own close and returns, ignoring any failure of that close.
                    if (_wsClient.State != WebSocketState.Open)
                        break;

                    try
                    {
                        await _wsClient.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "",
                            CancellationToken.None);
                        return;
                    }
                    catch (Exception)
                    {
                        return;
                    }
                }

                // Partial reply: only the write offset moves forward, and nothing is parsed until
                // the final fragment arrives.
                if (result.EndOfMessage == false)
                {
                    startIndex += result.Count;
                }
                else
                {
                    // Example: fragments of 4000 and 1200 bytes leave startIndex at 4000, so
                    // endIndex is 5200 and bytes 0 to 5199 are decoded.
                    int endIndex = startIndex + result.Count;
                    string jsonresponse = Encoding.UTF8.GetString(buffer.AsSpan(0, endIndex));

                    // One reply can hold several newline-separated JSON documents, and each
                    // non-blank trimmed line is parsed on its own.
                    var responses = jsonresponse.Split(
                        separator: '\n',
                        options: StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                    foreach (var response in responses)
                    {
                        // Parsing into the base type reads only the message name; the line is then
                        // parsed again into the type that name selects.
                        var r = JsonConvert.DeserializeObject<Response>(response);
                        if (r == null)
                            continue;

                        // An Error reply throws out of ReceiveLoop, because neither catch below
                        // handles it, which ends the loop; message names other than Error and
                        // AddTranscript are skipped.
                        if (r.Message.Equals("Error", StringComparison.InvariantCultureIgnoreCase))
                        {
                            var rErr = JsonConvert.DeserializeObject<ErrorResponse>(response);
                            FormatAndThrowError(rErr);
                        }
                        else if (r.Message.Equals("AddTranscript", StringComparison.InvariantCultureIgnoreCase))
                        {
                            var t = JsonConvert.DeserializeObject<Transcript>(response);

                            Console.WriteLine("SM transcript:\n" +
                                              JsonConvert.SerializeObject(t, Formatting.None));
                            var ttsResult = new TtsApiDtos.Response()
                            {
                                Results = [
                                    new TtsApiDtos.Result()
                                    {
                                        // Each AddTranscript becomes one Result whose fragments
                                        // keep the service's word order; non-breaking spaces in
                                        // the transcript and in each variant are turned into plain
                                        // spaces.
                                        StartTime = t.Metadata.StartTime,
                                        EndTime = t.Metadata.EndTime,
                                        Transcript = t.Metadata.Transcript.Replace('\u00A0',' '),
                                        Fragments = t.Results.Select(r => new TtsApiDtos.Fragment()
                                        {
                                            StartTime = r.StartTime, EndTime = r.EndTime,
                                            WordType = r.WordType,
                                            Variants = r.Alternatives.Select(a => new TtsApiDtos.Variant()
                                            {
                                                Confidence = a.Confidence,
                                                Fragment = a.Content.Replace('\u00A0',' '),
                                                Speaker = a.Speaker
                                            }).ToList()
                                        }).ToList()
                                    }
                                ]
                            };

                            processResponse.Invoke(ttsResult);
                            
                        }
                    }

                    // The next reply is written from the start of the buffer again.
                    startIndex = 0;
                }
            }
        }
        catch (OperationCanceledException _)
        {
            // Cancellation is passed to the caller, unlike the premature close handled below.
            throw;
        }
        catch (WebSocketException e) when (e.WebSocketErrorCode == WebSocketError.ConnectionClosedPrematurely)
        {
            // apparently this is not an error! just mark the thing as finished
        }
    }

    /// <summary>
    /// Always throws, building the message from the reply's error type and reason.
    /// </summary>
    private void FormatAndThrowError(ErrorResponse? error)
    {
        throw new Exception($"Speechmatics returned {error.Type}: {error.Reason}");
    }

    public void Dispose()
    {
        _wsClient.Dispose();
    }

    /// <summary>
    /// Shared base that carries the message name used to choose how a reply line is parsed.
    /// </summary>
    public class Response
    {
        public required string Message { get; init; }
    }

    /// <summary>
    /// Error reply; Code is optional, while Type and Reason are required and go into the thrown
    /// message.
    /// </summary>
    public class ErrorResponse : Response
    {
        public int? Code { get; init; }
        public required string Type { get; init; }
        public required string Reason { get; init; }
    }

    /// <summary>
    /// AddTranscript reply: Metadata covers the whole segment, and Results holds one entry per
    /// recognised word or punctuation mark.
    /// </summary>
    public class Transcript : Response
    {
        public required Metadata Metadata { get; init; }
        public required Results[] Results { get; init; }
    }

    /// <summary>
    /// The JsonProperty attributes map the service's snake_case names, while Transcript binds by
    /// Newtonsoft's case-insensitive name matching.
    /// </summary>
    public class Metadata
    {
        [JsonProperty("start_time")]
        public required float StartTime { get; init; }
        [JsonProperty("end_time")]
        public required float EndTime { get; init; }
        public required string Transcript { get; init; }
    }

    /// <summary>
    /// The type field is read into the WordType enum, and IsEos is optional and is not copied into
    /// the output.
    /// </summary>
    public class Results
    {
        [JsonProperty("type")]
        public required TtsApiDtos.WordType WordType { get; init; }
        [JsonProperty("start_time")]
        public required float StartTime { get; init; }
        [JsonProperty("end_time")]
        public required float EndTime { get; init; }
        [JsonProperty("is_eos")]
        public bool? IsEos { get; init; }
        public required Alternative[] Alternatives { get; init; }
    }

    /// <summary>
    /// One candidate reading of a word; only Content, Confidence and Speaker are carried into a
    /// Variant.
    /// </summary>
    public class Alternative
    {
        public required string Content { get; init; }
        public required float Confidence { get; init; }
        public Display? Display { get; init; }
        public string? Language { get; init; }
        public string? Speaker { get; init; }
        public string[]? Tags { get; init; }
    }

    public class Display
    {
        public required string Direction { get; init; }
    }
}
