using Obratia.Stanza.SttRunner;

public class Configuration
{
    public required string videoFile { get; set; }
    public int? track { get; init; }
    public SpeechLanguages? language { get; init; }
    public SpeechModels? model { get; init; }
    public string? modelPath { get; init; }
    public bool? translate { get; init; }
    public int[]? selectedChannels { get; init; }
    public bool? useGPU { get; set; }
    public string? prompt { get; init; }
    public bool? refineTiming { get; init; }
    public double? chunkDurationSeconds { get; init; }
    public int? readTimeout { get; init; } // seconds
    public double? desiredChunkIntervalAVID { get; init; }
    public Obratia.Llm.LlmModels? summarizationModel { get; init; }
    public SummaryLengths? summaryLength { get; init; }
    public double? desiredSummaryDuration { get; init; } // minutes
    public Outputs? outputs { get; init; }
    public bool? removeAllNonVerbalResults { get; init; }
    public string? profanityCSVFile { get; init; }
    public bool? useDtwTiming { get; init; }
    public double? markInTime { get; init; }   // seconds to seek input; clip shifted to start at 0
    public double? markOutTime { get; init; }  // seconds; audio truncated at this absolute source time (clip duration = markOut - markIn)
    public uint? llmContextSize { get; init; }   // memory allocated for LLM context window (tokens); captured so runtime factory reloads match the cached instance's config
    public int? gpuLayerCount { get; init; }     // explicit LLM gpu_layer_count; required in GPU mode (MCP passes one to mirror LightspeedToShow auto-detect)
    public int? gpuSplitMode { get; init; }      // 0=Auto, 1=Entire, 2=Layer, 3=Row; caller (MCP) resolves from GltMachineConfig.Topology
}
