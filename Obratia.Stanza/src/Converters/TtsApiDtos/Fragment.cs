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
        public WordType? WordType { get; set; }
        public override bool Equals(Object obj)
        {
            var OtherFragment = (Fragment)obj;
            if (OtherFragment == null || StartTime != OtherFragment.StartTime)
            {
                return false;
            }
            if (EndTime != OtherFragment.EndTime)
            {
                return false;
            }
            if (!WordType.Equals(OtherFragment.WordType))
            {
                return false;
            }
            if (Variants?.Count != OtherFragment.Variants?.Count)
            {
                return false;
            }
            for (var Index = 0; Variants != null && Index < Variants.Count; Index++)
            {
                if (!Variants[Index].Equals(OtherFragment.Variants[Index]))
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            var HashA = StartTime.GetHashCode() + EndTime.GetHashCode();
            foreach (var Vartiant in Variants ?? Enumerable.Empty<Variant>())
            {
                HashA += Vartiant.GetHashCode();
            }
            return HashA;
        }
    }
}
