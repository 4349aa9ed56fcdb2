/*
 * Reads a polymorphic operation request from JSON and returns the concrete DTO chosen by its type
 * field. The converter is registered only for SpecificOperationDto. It loads the whole object
 * first, reads the discriminator, then deserializes that same object into the matching DTO type
 * with the caller's serializer. It only reads; writing is refused.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obratia.Stanza.SignalR.Dto;


namespace Obratia.Stanza.LongRunningOperations.Operations;

public class OperationConverter : JsonConverter
{
    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        throw new NotSupportedException();
    }

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        var jObject = JObject.Load(reader);
        var type = jObject["type"]?.Value<string>();
        // Parsing ignores case, so "exportAvid" and "EXPORTAVID" both match ExportAvid. A missing
        // or null type becomes an empty string, which Enum.Parse rejects with an
        // ArgumentException. A numeric string such as "999" parses to an undefined value and
        // reaches the default branch.
        var operationType = Enum.Parse<OperationType>(type ?? string.Empty, true);
        switch (operationType)
        {
            case OperationType.AutoTimeStamp:
                // Passing the serializer keeps its settings and converters for the concrete DTO.
                return jObject.ToObject<AutoTimeStampDto>(serializer);
            case OperationType.LocalSpeechToText:
                return jObject.ToObject<LocalSpeechToTextDto>(serializer);
            case OperationType.LocalTranslator:
                return jObject.ToObject<LocalTranslatorDto>(serializer);
            case OperationType.ExportAvid:
                return jObject.ToObject<ExportAvidDto>(serializer);
            case OperationType.ExportMcc:
                return jObject.ToObject<ExportMccDto>(serializer);
            case OperationType.ExportCaption:
                return jObject.ToObject<ExportCaptionFileDto>(serializer);
            case OperationType.ExportEmbedCC:
                return jObject.ToObject<ExportEmbedCCDto>(serializer);
            case OperationType.ExportSubtitle:
                return jObject.ToObject<ExportSubtitleFileDto>(serializer);
            case OperationType.ExportSubtitleBurnIn:
                return jObject.ToObject<ExportSubtitleBurnInDto>(serializer);
            case OperationType.ExportSubtitleOverlay:
                return jObject.ToObject<ExportSubtitleOverlayDto>(serializer);
            case OperationType.ExportTeletext:
                return jObject.ToObject<ExportTeletextDto>(serializer);
            case OperationType.ExportDvbTeletext:
                return jObject.ToObject<ExportDvbTeletextDto>(serializer);
            case OperationType.ExportTtml:
                return jObject.ToObject<ExportTtmlDto>(serializer);
            case OperationType.ExtractEmbedCC:
                return jObject.ToObject<ExtractEmbeddedCaptionsDto>(serializer);
            case OperationType.SpeechToText:
                return jObject.ToObject<SpeechToTextDto>(serializer);
            default:
                throw new ArgumentOutOfRangeException(nameof(operationType), operationType, $"Failed to convert {nameof(Operation)} of unknown type: {operationType}.");
        }
    }

    /// <summary>
    /// With CanWrite false, Newtonsoft.Json never calls WriteJson, so serializing these DTOs falls
    /// back to default serialization.
    /// </summary>
    public override bool CanWrite => false;

    public override bool CanConvert(Type objectType)
    {
        // The comparison is exact, so the concrete DTO types do not match it. That is why the
        // ToObject calls in ReadJson do not re-enter this converter.
        return objectType == typeof(SpecificOperationDto);
    }
}
