/*
 * Contract for handing SttResult values to a consumer and draining them.
 */
using Obratia.Llm;
using Obratia.Stanza.SttRunner;

public interface ISttResultSink
{
    void Submit(SttResult result);
    void Drain();
}
