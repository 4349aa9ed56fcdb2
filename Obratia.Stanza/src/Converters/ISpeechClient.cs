/*
 * Streams audio bytes to a speech service and passes each Response to a callback until cancelled;
 * it is disposable, and State and Error report status.
 */
using Obratia.Stanza.Converters.TtsApiDtos;

namespace Obratia.Stanza.Converters
{
    public interface ISpeechClient : IDisposable
    {
        JobState State { get; }

        string Error { get; }

        Task Connect();

        Task Start(int sampleRate);

        Task Finish();

        Task ReceiveLoop(Action<Response> processResponse, CancellationToken cancellationToken);

        Task Send(ReadOnlyMemory<byte> data);
    }
}
