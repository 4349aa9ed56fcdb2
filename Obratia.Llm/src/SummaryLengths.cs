/*
 * Summary length choices, written to JSON by member name, not number.
 */
using System.Text.Json.Serialization;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SummaryLengths
{
    Short,
    Medium,
    Long
}
