/*
 * Turns a caption or subtitle source into a TtmlWrapper. It runs a generated workflow script that
 * writes TTML to a temporary file, then reads that file back. The byte-array overload first saves
 * the bytes to a temporary file and hands that path to the path overload.
 */
using Newtonsoft.Json;
using Obratia.Stanza.Converters.Workflow;
using Obratia.Stanza.Ttml;
using static Obratia.Stanza.Converters.Workflow.WflTools;

namespace Obratia.Stanza.Converters
{
    /// <summary>
    /// Reads a caption or subtitle file (SCC, MCC, PAC, STL, TTML, ...) into TTML through the
    /// workflow runner, the way CaptionConverter writes them the other way. The options, a JSON
    /// object, are handed to the converter as its properties.
    /// </summary>
    public static class FormatConverter
    {
        public static async Task<TtmlWrapper> Convert(DibProperties dib, byte[] content, string options, string? language, bool demoMode)
        {
            var sourcePath = GetTempName();
            await File.WriteAllBytesAsync(sourcePath, content);
            try
            {
                return await Convert(dib, sourcePath, options, language, demoMode);
            }
            finally
            {
                // The delete is started but not awaited, so the caller never waits on cleanup.
                _ = DeleteTempFilesAsync(new[] { sourcePath });
            }
        }

        public static async Task<TtmlWrapper> Convert(DibProperties dib, string path, string options, string? language, bool demoMode)
        {
            // ChangeExtension gives the temporary output a .ttml name for the writer.
            var ttmlPath = Path.ChangeExtension(GetTempName(), "ttml");
            var properties = new Dictionary<string, object>
            {
                ["OutputFormat"] = "ttml",
                ["TtmlTimeExpressionMode"] = 2,
                ["SubtitleTtmlProfile"] = 5
            };
            // Options are merged over the defaults, so any key can be replaced, OutputFormat
            // included. A JSON null gives an empty set.
            if (!string.IsNullOrWhiteSpace(options))
            {
                foreach (var option in JsonConvert.DeserializeObject<Dictionary<string, object>>(options) ?? new())
                {
                    properties[option.Key] = option.Value;
                }
            }
            // Set after the merge, so the watermark always follows demoMode whatever the options
            // hold.
            properties["SubtitleApplyWatermark"] = demoMode;

            // Only subtitle track 0 of the source is read.
            var script = $@"
var reader = new ContainerReader({GetScriptPath(path)});
reader.SubtitleSegmentation = false;
var ciem = new SubtitleConverter('ciem');
{SerializeWflProperties(properties, "ciem")}
var writer = new ContainerWriter({GetScriptPath(ttmlPath)}, 'ttml');
reader.tracks.subtitle[0]->ciem->writer;
";
            // Progress is ignored and the run cannot be cancelled.
            await RunScriptAsync(script, _ => { }, CancellationToken.None);

            var ttml = await File.ReadAllTextAsync(ttmlPath);
            _ = DeleteTempFilesAsync(new[] { ttmlPath });

            var wrapper = TtmlWrapper.Create(ttml);
            // A null or empty language leaves the wrapper's Language untouched.
            if (!string.IsNullOrEmpty(language))
            {
                wrapper.Language = language;
            }

            return wrapper;
        }
    }
}
