/*
 * Defines a caption fragment of optional begin and end times, confidence and text, where only end
 * and confidence stay mutable, and an asynchronous contract turning fragments into newly timed
 * ones.
 */
namespace Obratia.Stanza.TttRunner;


public class TimedSubtitle
{
    public readonly float? begin;
    public float? end;
    public float confidence;
    public readonly string text;

    public TimedSubtitle(float? begin, float? end, float confidence, string text)
    {
        this.begin = begin;
        this.end = end;
        this.confidence = confidence;
        this.text = text;
    }

    public override string ToString()
    {
        return $"{begin} -> {end} '{text}' ({confidence:F2})";
    }
}


public interface ISentenceSplitter
{
    Task<List<TimedSubtitle>> Split(IList<TimedSubtitle> subtitles, CancellationToken token);
}
