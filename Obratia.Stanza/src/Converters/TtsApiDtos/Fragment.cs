/*
 * JSON shape of one timed fragment with its alternative variants. Equality compares start and end
 * times, word type and the variants pairwise in order, while the hash sums only the time and
 * variant hashes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Obratia.Stanza.Converters.TtsApiDtos
{
    public class Fragment
    {
        [JsonPropertyName("start_time")]
        public float? StartTime { get; set; }
        [JsonPropertyName("end_time")]
        public float? EndTime { get; set; }
        [JsonPropertyName("variants")]
        public List<Variant> Variants { get; set; }
        /// <summary>
        /// No JsonPropertyName, so it is serialized under its C# name.
        /// </summary>
        public WordType? WordType { get; set; }
        public override bool Equals(Object obj)
        {
            // A non-Fragment argument makes this cast throw; a null argument passes through and
            // yields false.
            var other = (Fragment)obj;
            if (other == null || StartTime != other.StartTime)
            {
                return false;
            }
            if (EndTime != other.EndTime)
            {
                return false;
            }
            if (!WordType.Equals(other.WordType))
            {
                return false;
            }
            if (Variants?.Count != other.Variants?.Count)
            {
                return false;
            }
            // When both lists are null, the counts compare equal and the loop is skipped, so the
            // result is true.
            for (var index = 0; Variants != null && index < Variants.Count; index++)
            {
                if (!Variants[index].Equals(other.Variants[index]))
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            var hash = StartTime.GetHashCode() + EndTime.GetHashCode();
            foreach (var variant in Variants ?? Enumerable.Empty<Variant>())
            {
                hash += variant.GetHashCode();
            }
            return hash;
        }
    }
}
