/*
 * JSON shape of one candidate reading of a fragment, with value equality over confidence, text and
 * speaker.
 */
using System;
using System.Text.Json.Serialization;

namespace Obratia.Stanza.Converters.TtsApiDtos
{
    public class Variant
    {
        [JsonPropertyName("confidence")]
        public float Confidence { get; set; }

        [JsonPropertyName("fragment")]
        public string Fragment { get; set; }

        /// <summary>
        /// No JsonPropertyName, so it is serialized under its C# name.
        /// </summary>
        public string Speaker { get; set; }

        public override bool Equals(Object obj)
        {
            // A non-Variant argument makes this cast throw; null returns false.
            var other = (Variant)obj;
            if (other == null || Confidence != other.Confidence)
            {
                return false;
            }
            if (Fragment != other.Fragment)
            {
                return false;
            }
            if (!string.Equals(Speaker, other.Speaker))
            {
                return false;
            }
            return true;
        }
        public override  int GetHashCode()
        {
            // A null Fragment or Speaker hashes like an empty string, so null and "" give the same
            // hash even though Equals tells them apart.
            return Confidence.GetHashCode() + (Fragment ?? "").GetHashCode() + (Speaker ?? "").GetHashCode();
        }
    }
}
