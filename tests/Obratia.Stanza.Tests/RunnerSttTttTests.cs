using Newtonsoft.Json;
using Obratia.Llm;
using Obratia.Stanza.JobRunners;
using Obratia.Stanza.TttRunner;
using Xunit;

namespace Obratia.Stanza.Tests;

public class RunnerSttTttTests
{
    static RunnerSttTttTests()
    {
        // No LLM weights can be had here: the llama-server stand-in only needs a model file to be present.
        var llm = Path.Combine(new ModelPaths(null).modelPath, GgmlModelInfo.GetFileNames(GgmlModelInfo.GetModel(nameof(LlmModels.trg3_fast)))[0]);
        if (!File.Exists(llm))
            File.Create(llm).Dispose();
    }

    private static Task Translate(List<TimedSubtitle> subtitles, string model, List<TimedSubtitle> results) =>
        new SpeechRunner("Ttt").Start(result => results.Add(JsonConvert.DeserializeObject<TimedSubtitle>(result)!), null, null, null,
            null, 0, new List<int>(), JsonConvert.SerializeObject(subtitles), CancellationToken.None,
            otherSettings: "en,fr", model: model, useGpu: false, validate: true, prompt: "formal");

    [Fact]
    public async Task TttRunnerSendsOneResultPerSubtitleInsideItsTimingThenCompletes()
    {
        var subtitles = new List<TimedSubtitle> { new(1.0f, 2.5f, 1f, "Hello there."), new(3.0f, 4.0f, 1f, "How are you?") };
        var results = new List<TimedSubtitle>();

        await Translate(subtitles, nameof(LlmModels.trg3_fast), results);

        Assert.Equal(2, results.Count);
        for (var i = 0; i < 2; i++)
        {
            Assert.Equal(subtitles[i].text, results[i].text);
            Assert.InRange(results[i].begin!.Value, subtitles[i].begin!.Value, subtitles[i].end!.Value);
            Assert.Equal(subtitles[i].end, results[i].end);
            Assert.Equal(1f, results[i].confidence);
        }
    }

    [Fact]
    public async Task TttRunnerFailsWithStatusOnUnknownModel()
    {
        var results = new List<TimedSubtitle>();
        var e = await Assert.ThrowsAnyAsync<Exception>(() => Translate([new(1.0f, 2.5f, 1f, "Hello there.")], "NoSuchModel", results));
        Assert.Contains("NoSuchModel", e.Message);
        Assert.Empty(results);
    }
}
