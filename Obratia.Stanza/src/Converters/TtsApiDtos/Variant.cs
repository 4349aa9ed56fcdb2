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

        public string Speaker { get; set; }

        public override bool Equals(Object obj)
        {
            var OtherVariant = (Variant)obj;
            if (OtherVariant == null || Confidence != OtherVariant.Confidence)
            {
                return false;
            }
            if (Fragment != OtherVariant.Fragment)
            {
                return false;
            }
            if (!string.Equals(Speaker, OtherVariant.Speaker))
            {
                return false;
            }
            return true;
        }
        public override  int GetHashCode()
        {
            return Confidence.GetHashCode() + (Fragment ?? "").GetHashCode() + (Speaker ?? "").GetHashCode();
        }
    }
}
