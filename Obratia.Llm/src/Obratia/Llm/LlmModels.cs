/*
 * Enumerations naming language models, translation models and quantization levels, each written to
 * and read from JSON by member name rather than number.
 */
using System.Text.Json.Serialization;

namespace Obratia.Llm
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum LlmModels
    {
        Llama3_1_8b,
        Llama3_1_8b_Q5,
        Llama3_1_8b_Q6,
        Llama3_2_3b,
        Llama3_3_70b,
        Qwen3_4b,
        Qwen3_8b,
        Qwen3_14b,
        Qwen3_8b_128k_US_Q5,
        Qwen3_14b_128k_US_Q5,
        Qwen3_8b_US_Q6,
        Qwen3_14b_US_Q6,
        Qwen2_5_VL_3b,
        Qwen2_5_VL_7b,
        Qwen2_5_VL_7b_Q5,
        Qwen2_5_VL_32b,
        trg3_fast,
        Gemma3_4b_Q8,
        Translate3Medium,
        trg3_large,
        trg3_largeplus,
        trg3_huge,
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum TranslationModels
    {
        /// <summary>
        /// Each value equals the zero-based position of the same-named member in LlmModels
        /// (trg3_fast is 16th), so reordering LlmModels breaks casts between the two enums.
        /// </summary>
        trg3_fast = 16,
        Translate3Medium = 18,
        trg3_large = 19,
        trg3_largeplus = 20,
        trg3_huge = 21,
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum QuantizationMode
    {
        None,
        FP16,
        Q4_K_M,
        Q5_K_M,
        Q6_K,
        Q8_0,
        Q8_K_XL
    }
}
