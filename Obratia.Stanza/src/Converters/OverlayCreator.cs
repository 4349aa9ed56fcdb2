/*
 * Builds a transparent subtitle overlay video in two workflow scripts run one after the other. The
 * first converts the pre TTML into the source TTML, shifting captions by the negated offset and,
 * in demo mode, adding a watermark. The second renders the source TTML to bitmaps of the given
 * size, turns them into frames of a fixed duration and compresses them with alpha into a mov file.
 * Both report progress through one calculator, each stage mapping its own fraction onto its share
 * of the start-to-end range.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Obratia.Stanza.Converters.Workflow;
using Obratia.Stanza.JobRunners;

namespace Obratia.Stanza.Converters;

public class OverlayCreator
{
    public async Task CreateOverlay(string preTtml, string sourceTtml, string overlayVideo, int duration, int scale, int width, int height, double offset,
        Action<uint, uint, float> calculator, uint start, uint end, int delay, CancellationToken canceller,
        bool demo)
    {
        // The first stage takes the first two fifths of the progress range, e.g. start 0 and end
        // 100 give middle 40.
        var middle = (end - start) * 2 / 5 + start;
        await UpdateTtml(preTtml, sourceTtml, offset, calculator, start, middle, delay, canceller, demo);
        await CreateOverlay(sourceTtml, overlayVideo, duration, scale, width, height, calculator, middle, end, delay, canceller);
    }

    public static async Task UpdateTtml(string preTtml, string sourceTtml, double offset,
        Action<uint, uint, float> calculator,
        uint start, uint end, int delay, CancellationToken cancellationToken,
        bool demo)
    {
        var scriptText = $@"
            var ttml_reader = new ContainerReader ({WflTools.GetScriptPath(preTtml)});
            var writer = new ContainerWriter ({WflTools.GetScriptPath(sourceTtml)}, 'sdoc');
            var ciem = new SubtitleConverter('ciem');
            ciem.SubtitleTtmlProfile = 5;
            {(demo ? "ciem.SubtitleApplyWatermark = true;" : "")}
            ciem.CaptionOffsetTime = {(-1.0 * offset).ToString("G", System.Globalization.CultureInfo.CreateSpecificCulture("en-US"))};
            ciem.OutputFormat = 'ttml';
            ttml_reader.tracks.subtitle[0]->ciem->writer;";
        await WflTools.RunScriptAsync (scriptText,
            x => calculator.Invoke(start, end, x), cancellationToken,
            delay, new[]{preTtml});
    }
    
    private async Task CreateOverlay(string sourceTtml, string overlayVideo, int duration, int scale, int width, int height, Action<uint, uint, float> calculator,
        uint start, uint end, int delay, CancellationToken cancellationToken)
    {
        var compressor = "appr";
        // macOS uses a different compressor for this stage; other platforms keep the default.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            compressor = "vtbx";    //hwacc
        }

        var scriptText = $@"
            var reader = new ContainerReader ({WflTools.GetScriptPath(sourceTtml)});
            var writer = new ContainerWriter ({WflTools.GetScriptPath(overlayVideo)}, 'mov ');
            writer.AlphaChannel = true;
            var width = {width};
            var height = {height};

            var ttbm = new SubtitleConverter ('ttbm');
            ttbm.BitmapWidth = width;
            ttbm.BitmapHeight = height;

            var bmvc = new MediaFilter ('bmvc');
            bmvc.VariableFrameDuration = false;
            bmvc.TimeScale = {scale};
            bmvc.FrameDuration = {duration};

            var vc = new VideoCompressor ('{compressor}');
            vc.OutputFormat = 'ap4h';
            vc.PreserveAlpha = true;

            reader.tracks.subtitle[0]->ttbm->bmvc->vc->writer;";
        await WflTools.RunScriptAsync (scriptText,
            x => calculator.Invoke(start, end, x), cancellationToken,
            delay, new []{sourceTtml});
    }
}
