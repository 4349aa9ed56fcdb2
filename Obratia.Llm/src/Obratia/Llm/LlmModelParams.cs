/*
 * Immutable record of a model's size and shape figures, its quantization mode, and optional
 * sampling settings for normal and thinking output.
 */
namespace Obratia.Llm;

public record LlmModelParams(
    double ParamsB, int Layers, int NEmbed, int MaxContext, int ProjectorSizeMiB, QuantizationMode Quantization,
    bool IsThinkingModel,
    SamplingParams SamplingParams = null,
    SamplingParams SamplingParamsThinking = null
);
