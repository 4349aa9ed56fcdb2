// Stand-in for Obratia.Glimpse.Core.Settings and .Hls: engine settings bound from configuration, surround mapping, VideoScope.
using Microsoft.Extensions.Options;

namespace Obratia.Glimpse.Core.Settings
{
    /// <summary>"Encode" section: number of GPUs to use and the most sessions on them (0 = no limit).</summary>
    public class EncodeSettings
    {
        public int Gpu { get; set; }
        public int MaxGpuSessions { get; set; }
    }

    /// <summary>"Overlay" section: base64 SVG drawn over played video (the demo overlay).</summary>
    public class OverlaySettings
    {
        public string FileContent { get; set; }
    }

    /// <summary>"Container" section: how media files are read.</summary>
    public class ContainerSettings
    {
        /// <summary>Seconds a reader waits for media data.</summary>
        public int ReadTimeout { get; set; } = 30;
    }

    /// <summary>One entry of "SurroundChannelMappings": the channel labels of a layout, in track order.</summary>
    public class SurroundChannelMapping
    {
        public List<string> Channels { get; set; } = new();
    }

    /// <summary>Holds the configured layouts for the models (the stand-in's models read no layout).</summary>
    public class SurroundChannelMapper
    {
        private readonly IOptionsMonitor<Dictionary<string, SurroundChannelMapping>> _mappings;

        public SurroundChannelMapper(IOptionsMonitor<Dictionary<string, SurroundChannelMapping>> mappings)
        {
            _mappings = mappings;
        }
    }
}

namespace Obratia.Glimpse.Core.Hls
{
    /// <summary>Scope drawn over played video; (VideoScope)(-1) is none.</summary>
    public enum VideoScope
    {
        Waveform,
        Vectorscope,
        Histogram,
    }
}
