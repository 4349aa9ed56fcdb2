/*
 * Loads the model catalogue once from a models.json file next to the executing assembly and offers
 * lookups by model name. It also builds file names for a model's files and gives an approximate
 * bytes-per-weight figure for each quantization. Web defaults mean camelCase JSON property names
 * are matched case-insensitively.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obratia.Llm;

public class GgmlModelInfo {
    private static GgmlModelInfo[] LoadModels() {
        var modelsPath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? string.Empty, "models.json");
        var models = JsonSerializer.Deserialize<GgmlModelInfo[]>(File.ReadAllText(modelsPath),
        new JsonSerializerOptions(JsonSerializerDefaults.Web));

        if (models is null or []) {
            throw new Exception("error loading models.json");
        }

        return models;
    }

    /// <summary>
    /// Set by the static initializer, so a missing, unreadable or empty models.json surfaces as a
    /// TypeInitializationException the first time the type is used.
    /// </summary>
    public static GgmlModelInfo[] Models = LoadModels();
    
    public required string Model { get; init; }
    public required ModelFile[] Files { get; init; }
    
    public int PeakMiBRequired { get; init; } // the peak memory-usage in MiB required to use the model, including freebie ggml compute buffer and KV cache

    public LlmModelParams LlmParams { get; init; }
    
    public static GgmlModelInfo GetModel(string model) {
        // First throws InvalidOperationException when no entry matches, and the comparison is
        // case-sensitive.
        return Models.First(m => m.Model == model);
    }

    public static string[] GetFileNames(GgmlModelInfo? modelInfo) {
        return modelInfo?.Files.Select(GetFileName).ToArray() ?? [];
    }

    public static string GetFileName(ModelFile modelFile) {
        // Example: a file named Large-V3 becomes ggml-large-v3.bin, lowercased with the current
        // culture.
        return "ggml-" + modelFile.Name.ToLower() + ".bin";
    }
    /// <summary>
    /// An enum value without a case, such as a cast integer, falls through to
    /// NotSupportedException.
    /// </summary>
    public static double GetBytesPerWeight(QuantizationMode mode) {
        switch (mode) {
            case QuantizationMode.FP16: return 2.0;
            case QuantizationMode.Q8_K_XL: return 1.33;
            case QuantizationMode.Q8_0: return 1.0;
            case QuantizationMode.Q6_K: return 0.787;
            case QuantizationMode.Q5_K_M: return 0.686;
            case QuantizationMode.Q4_K_M: return 0.585;
        }

        throw new NotSupportedException();
    }
}
