// Stand-in for Obratia.Glimpse.Controllers.BasePlayController: a plain HLS back end (one segment carrying the media file's bytes).
using System.Globalization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Obratia.Glimpse.Core;
using Obratia.Glimpse.Core.DataAccess;
using Obratia.Glimpse.Core.Dto;
using Obratia.Glimpse.Core.Hls;
using Obratia.Glimpse.Core.Models;
using Obratia.Glimpse.Core.Settings;

namespace Obratia.Glimpse.Controllers;

/// <summary>
/// The player behind the derived controllers' routes (they carry the route attributes): the master
/// playlist lists one segment, and that segment is the media file itself.
/// </summary>
public abstract class BasePlayController : Controller
{
    private readonly IManagerModelProvider _managerModelProvider;
    private readonly IPhysicalPathResolver _physicalPathResolver;
    private readonly ILogger<ManagerModel> _logger;
    private readonly IDataAccessFacade _dataAccessFacade;

    protected BasePlayController(IManagerModelProvider managerModelProvider, IPhysicalPathResolver physicalPathResolver,
        IOptionsSnapshot<ContainerSettings> containerSettings, ILogger<ManagerModel> logger, IDataAccessFacade dataAccessFacade)
    {
        _managerModelProvider = managerModelProvider;
        _physicalPathResolver = physicalPathResolver;
        _logger = logger;
        _dataAccessFacade = dataAccessFacade;
    }

    /// <summary>Name of the user the media is played for.</summary>
    protected string UserName { get; set; }

    public virtual ActionResult GetMaster(string path, int startFrame, int frameCount, string res,
        VideoScope videoScope = (VideoScope)(-1), string[] sidecarAudioPaths = null, bool open = false)
    {
        var model = _managerModelProvider.GetManagerModelForFile(new FileIdentifier(Files(path, sidecarAudioPaths), open));
        model.ResetIdleTimer();
        var seconds = SegmentSeconds(model.GetMediaProperties(), frameCount);
        _logger.LogDebug("Playlist of {Path} for {User}", path, UserName);

        var playlist = string.Join('\n',
            "#EXTM3U",
            "#EXT-X-VERSION:3",
            $"#EXT-X-TARGETDURATION:{Math.Ceiling(seconds).ToString(CultureInfo.InvariantCulture)}",
            "#EXT-X-MEDIA-SEQUENCE:0",
            "#EXT-X-PLAYLIST-TYPE:VOD",
            $"#EXTINF:{seconds.ToString("0.000", CultureInfo.InvariantCulture)},",
            $"segment0.ts{Request.QueryString}",
            "#EXT-X-ENDLIST",
            "");
        return Content(playlist, "application/vnd.apple.mpegurl");
    }

    public virtual async Task GetVideoTransportStream(CancellationToken ct, int segmentId, string path, int startFrame,
        int frameCount, int width, long bitrate, Obratia.Dib.CodeBookProperty.DeinterlaceConverter.DeinterlaceModes? deinterlace, bool loop,
        bool drawAlphaChannel, VideoScope videoScope = (VideoScope)(-1), bool open = false)
    {
        // The segment URL carries the playlist's query, sidecars included: same model as GetMaster.
        var files = Files(path, Request.Query["sidecarAudioPaths"].ToArray());
        _managerModelProvider.GetManagerModelForFile(new FileIdentifier(files, open)).ResetIdleTimer();
        var mediaPath = _physicalPathResolver.ResolvePath(path).Path;

        await using var media = _dataAccessFacade.OpenRead(mediaPath);
        Response.ContentType = "video/mp2t";
        Response.ContentLength = media.Length;
        await media.CopyToAsync(Response.Body, ct);
    }

    /// <summary>"main|sidecar|...", as the models are keyed.</summary>
    private static string Files(string path, string?[]? sidecarAudioPaths) =>
        sidecarAudioPaths is { Length: > 0 } && !string.IsNullOrWhiteSpace(sidecarAudioPaths[0])
            ? string.Join('|', sidecarAudioPaths.Prepend(path))
            : path;

    /// <summary>Length of the requested frames at the video's rate, else the whole container's.</summary>
    private static double SegmentSeconds(MediaProperties properties, int frameCount)
    {
        var rate = properties.VideoProperties?.FirstOrDefault()?.FirstOrDefault(i => i.Name == "video_sample_rate");
        if (frameCount > 0 && double.TryParse(rate?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var fps) && fps > 0)
        {
            return frameCount / fps;
        }
        var duration = properties.ContainerProperties?.FirstOrDefault(i => i.Name == "container_duration");
        return double.TryParse(duration?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var ms) ? ms / 1000 : 0;
    }
}
