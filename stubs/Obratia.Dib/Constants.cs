// Stand-in for the Dib engine's FourCC format constants and property keys (Obratia.Dib, Obratia.Dib.CodeBookProperty).
namespace Obratia.Dib
{
    internal static class FourCC
    {
        public static uint Of(string s) => ((uint)s[0] << 24) | ((uint)s[1] << 16) | ((uint)s[2] << 8) | s[3];
    }

    public static class AudioFormat
    {
        public const uint LPCM = 'l' << 24 | 'p' << 16 | 'c' << 8 | 'm';
        public const uint Int16L = 'i' << 24 | '1' << 16 | '6' << 8 | 'l';
        public const uint Float32L = 'f' << 24 | '3' << 16 | '2' << 8 | 'l';

        public static bool IsFormat(uint format, uint family) =>
            format == family || (family == LPCM && (format == Int16L || format == Float32L));

        internal static int BytesPerSample(uint format) => format == Int16L ? 2 : 4;
    }

    public static class SubtitleFormat
    {
        public const uint Unknown = 0;
        public const uint SCC = 's' << 24 | 'c' << 16 | 'c' << 8 | ' ';
        public const uint STL = 's' << 24 | 't' << 16 | 'l' << 8 | ' ';
        public const uint C708 = 'c' << 24 | '7' << 16 | '0' << 8 | '8';
        public const uint PlainText = 'p' << 24 | 't' << 16 | 'x' << 8 | 't';
        public const uint AvidDS = 'a' << 24 | 'v' << 16 | 'd' << 8 | 's';
        public const uint SmpteDCP = 's' << 24 | 'D' << 16 | 'C' << 8 | 'P';
        public const uint InterOpDCP = 'i' << 24 | 'D' << 16 | 'C' << 8 | 'P';
        public const uint VTT = 'v' << 24 | 't' << 16 | 't' << 8 | ' ';
        public const uint TTML = 't' << 24 | 't' << 16 | 'm' << 8 | 'l';
    }

    public static class FilterType
    {
        public const uint AudioFormatConverter = 'a' << 24 | 'f' << 16 | 'c' << 8 | ' ';
        public const uint AudioMixConverter = 'a' << 24 | 'm' << 16 | 'i' << 8 | 'x';
        public const uint SampleRateConverter = 'a' << 24 | 's' << 16 | 'r' << 8 | 'c';
        public const uint AudioChannelMapConverter = 'a' << 24 | 'c' << 16 | 'm' << 8 | 'p';
        public const uint CiemConverter = 'c' << 24 | 'i' << 16 | 'e' << 8 | 'm';
    }

    public static class ContainerFormat
    {
        public const uint TTML = 't' << 24 | 't' << 16 | 'm' << 8 | 'l';
        public const uint WAVE = 'w' << 24 | 'a' << 16 | 'v' << 8 | 'e';
        public const uint SubtitleDocument = 's' << 24 | 'd' << 16 | 'o' << 8 | 'c';
    }

    public static class ContainerProperty
    {
        public static class Container
        {
            public const string TimeCode = "TimeCode";
            public const string Type = "Type";
        }

        public static class ContainerReader
        {
            public const string ReadTimeout = "ReadTimeout";
        }

        public static class TtmlContainerReader
        {
            public const string SubtitleSegmentation = "SubtitleSegmentation";
        }
    }

    public static class IndexerProperty
    {
        public const string EnableAudioData = "EnableAudioData";
    }

    public struct Range32
    {
        public int Start;
        public int End;

        public Range32(int start, int end)
        {
            Start = start;
            End = end;
        }
    }
}

namespace Obratia.Dib.CodeBookProperty
{
    public static class MediaFilter
    {
        public const string OutputFormat = "OutputFormat";
    }

    public static class AudioMixConverter
    {
        public const string MixMatrix = "MixMatrix";
        public const string ChannelLayout = "ChannelLayout";
        public const string NormalizeMatrix = "NormalizeMatrix";
    }

    public static class SampleRateConverter
    {
        public const string SampleRate = "SampleRate";
    }

    public static class AudioChannelMapConverter
    {
        public const string Track = "Track";
        public const string ChannelIndex = "ChannelIndex";
        public const string Channels = "Channels";
    }

    public static class CiemConverter
    {
        public const string CaptionOffsetTime = "CaptionOffsetTime";
        public const string CaptionOutputDropFrame = "CaptionOutputDropFrame";
        public const string CaptionOutputFrameRate = "CaptionOutputFrameRate";
        public const string StartFrame = "StartFrame";
        public const string StartingTimecodeMode = "StartingTimecodeMode";
        public const string SubtitleApplyWatermark = "SubtitleApplyWatermark";
        public const string SubtitleBitmapHeight = "SubtitleBitmapHeight";
        public const string SubtitleBitmapWidth = "SubtitleBitmapWidth";
        public const string SubtitleLanguageTag = "SubtitleLanguageTag";
        public const string SubtitleTtmlProfile = "SubtitleTtmlProfile";
        public const string TtmlAllowAsynchronousOverlaps = "TtmlAllowAsynchronousOverlaps";
        public const string TtmlForceIncludeFrameRate = "TtmlForceIncludeFrameRate";
        public const string TtmlIncludeAspectRatio = "TtmlIncludeAspectRatio";
        public const string TtmlTimeExpressionMode = "TtmlTimeExpressionMode";
    }
}
