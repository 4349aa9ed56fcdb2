/*
 * Speech model sizes, written to JSON by name, so renaming changes stored values.
 */
using System.Text.Json.Serialization;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SpeechModels
{
    Base,
    Tiny,
    Small,
    Medium,
    LargeV1,
    LargeV2,
    LargeV3,
    LargeV3Turbo,
    DistilLargeV3
}
