using Obratia.Llm;

public interface ISttResultSink
{
    void Submit(SttResult result);
    void Drain();
}
