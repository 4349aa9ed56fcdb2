/*
 * Top-level JSON body holding the "results" list.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Obratia.Stanza.Converters.TtsApiDtos
{
    public class Response
    {
        [JsonPropertyName("results")]
        public List<Result> Results { get; set; }
    }
}
