/*
 * JSON shape of a job status: its id, a nullable state that stays null when absent, and error
 * text.
 */
using System.Text.Json.Serialization;

namespace Obratia.Stanza.Converters.TtsApiDtos
{
    public class JobInfo
    {
        [JsonPropertyName("job_id")]
        public string JobId { get; set; }

        [JsonPropertyName("state")]
        public JobState? State { get; set; }

        [JsonPropertyName("error")]
        public string Error { get; set; }

    }
}
