/*
 * Holds a recognizer set for a fixed 16000 Hz sample rate. InitVosk always creates it, but only
 * initialises it, off the calling thread, when timing refinement is on, using the configured
 * language or "en".
 */
using Obratia.Stanza.AtsRunner;

namespace Obratia.Stanza.SttRunner;

public class VoskModel
{
    public Recognizer recognizer;
    private DibModules dibModules;
    private const int SampleRate = 16000;
    private Configuration configuration;

    public VoskModel(DibModules dibModules,Configuration configuration)
    {
        this.recognizer = null;
        this.dibModules = dibModules;
        this.configuration = configuration;

    }
    public async Task InitVosk(CancellationToken token)
    {
        recognizer = new Recognizer();
        if (dibModules.refineTiming)
        {
            await Task.Run(() => recognizer.Init(SampleRate,
                "",
                configuration.language?.ToString() ?? "en"));
        }
    }
}
