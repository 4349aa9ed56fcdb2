/*
 * Holds text sampling settings as one immutable record with value equality.
 */
namespace Obratia.Llm;

public record SamplingParams(double Temperature, double MinP, double TopP, double TopK, double RepeatPenalty)
{
};
