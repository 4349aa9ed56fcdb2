/*
 * Rebuilds live long-running Operation objects from their SignalR transfer DTOs.
 * RecreateOperationFromDto picks the private Recreate overload by the DTO's runtime type, and that
 * overload passes the DTO's fields to the matching operation constructor in positional order.
 * Alongside those fields it adds the services this class holds from construction: the service
 * provider, the shared notificator and a logger typed to one converter or muxer. After any
 * operation is built, its processing host is copied from the DTO, so every recreated operation
 * keeps the host recorded in its DTO.
 */
using System;
using Microsoft.Extensions.Logging;
using Obratia.Stanza.Converters;
using Obratia.Stanza.LongRunningOperations.Operations;
using Obratia.Stanza.SignalR.Dto;

namespace Obratia.Stanza.LongRunningOperations;

/// <summary>
/// Holds no state besides injected dependencies, so one instance can rebuild any number of
/// operations, and each call returns a new object.
/// </summary>
public class LongRunningOperationsReCreator : ILongRunningOperationsReCreator
{
    /// <summary>
    /// Passed unchanged to the operations whose constructors take it: embed CC, burn-in, teletext,
    /// DVB teletext, caption extraction, speech-to-text, auto time stamp, local speech-to-text and
    /// local translator.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// The same notificator instance goes to every recreated operation except ExportCaptionFile,
    /// ExportSubtitleFile and ExportTtml, whose constructors have no notificator parameter.
    /// </summary>
    private readonly ILongRunningOperationsNotificator _longRunningOperationsNotificator;
    /// <summary>
    /// Each logger is typed to one worker class and is given only to the operation that matches it:
    /// speech-to-text to SpeechToText, teletext and DVB teletext muxers to the two teletext
    /// exports, overlay to ExportSubtitleOverlay, burn-in to ExportSubtitleBurnIn, and text muxer
    /// to ExportEmbedCC.
    /// </summary>
    private readonly ILogger<SpeechToTextConverter> _speechToTextLogger;
    private readonly ILogger<TeletextMuxer> _teletextMuxerLogger;
    private readonly ILogger<DvbTeletextMuxer> _dvbTeletextMuxerLogger;
    private readonly ILogger<OverlayExporter> _overlayExporterLogger;
    private readonly ILogger<BurnInConverter> _burnInConverterLogger;
    private readonly ILogger<TextMuxer> _textMuxerLogger;

    /// <summary>
    /// Only stores the dependencies; nothing is checked for null here, so a missing one shows up
    /// only when an operation that uses it runs.
    /// </summary>
    public LongRunningOperationsReCreator(
        IServiceProvider serviceProvider,
        ILongRunningOperationsNotificator longRunningOperationsNotificator,
        ILogger<SpeechToTextConverter> speechToTextLogger,
        ILogger<TeletextMuxer> teletextMuxerLogger,
        ILogger<DvbTeletextMuxer> dvbTeletextMuxerLogger,
        ILogger<OverlayExporter> overlayExporterLogger,
        ILogger<BurnInConverter> burnInConverterLogger,
        ILogger<TextMuxer> textMuxerLogger)
    {
        _serviceProvider = serviceProvider;
        _longRunningOperationsNotificator = longRunningOperationsNotificator;
        _speechToTextLogger = speechToTextLogger;
        _teletextMuxerLogger = teletextMuxerLogger;
        _dvbTeletextMuxerLogger = dvbTeletextMuxerLogger;
        _overlayExporterLogger = overlayExporterLogger;
        _burnInConverterLogger = burnInConverterLogger;
        _textMuxerLogger = textMuxerLogger;
    }

    /// <summary>
    /// Returns a new operation built from the DTO's concrete type, or throws if that type has no
    /// arm below.
    /// </summary>
    public Operation RecreateOperationFromDto(SpecificOperationDto operationDto)
    {
        // Switch arms are tried top to bottom, so if one DTO type derives from another, the
        // derived type must come first to reach its own overload. A null DTO matches no type
        // pattern and falls to the discard arm, so it throws ArgumentOutOfRangeException rather
        // than NullReferenceException.
        Operation operation = operationDto switch
        {
            AutoTimeStampDto dto => Recreate(dto),
            LocalSpeechToTextDto dto => Recreate(dto),
            LocalTranslatorDto dto => Recreate(dto),
            ExportAvidDto dto => Recreate(dto),
            ExportMccDto dto => Recreate(dto),
            ExportCaptionFileDto dto => Recreate(dto),
            ExportEmbedCCDto dto => Recreate(dto),
            ExportSubtitleFileDto dto => Recreate(dto),
            ExportSubtitleBurnInDto dto => Recreate(dto),
            ExportSubtitleOverlayDto dto => Recreate(dto),
            ExportTeletextDto dto => Recreate(dto),
            ExportDvbTeletextDto dto => Recreate(dto),
            ExportTtmlDto dto => Recreate(dto),
            ExtractEmbeddedCaptionsDto dto => Recreate(dto),
            SpeechToTextDto dto => Recreate(dto),
            _ => throw new ArgumentOutOfRangeException(nameof(SpecificOperationDto),
                $"Failed to convert {nameof(Operation)} of unknown type: {operationDto}.")
        };

        // None of the constructors take the processing host, so it is set here after construction.
        // This applies to every branch, which is why it sits outside the switch.
        operation.UpdateProcessingHost(operationDto.ProcessingHost);

        return operation;
    }

    /// <summary>
    /// Passes the whole ProgramsNames list and the Ttmls collection, so one export can cover
    /// several programs. The argument list is identical to the MCC overload below.
    /// </summary>
    private ExportAvid Recreate(ExportAvidDto operationDto)
    {
        return new ExportAvid(
               operationDto.Id,
               operationDto.ProjectId,
               operationDto.ProjectName,
               operationDto.ProgramsNames,
               operationDto.Ttmls,
               operationDto.Framerate,
               operationDto.DropFrame,
               operationDto.Offset,
               operationDto.DemoMode,
               operationDto.FileName,
               operationDto.ExportLocation,
               operationDto.XdsSettings,
               operationDto.ChannelSettings,
               operationDto.WorkflowSettings,
               _longRunningOperationsNotificator,
               operationDto.CallerId,
               operationDto.Batch);
    }

    private ExportMcc Recreate(ExportMccDto operationDto)
    {
        return new ExportMcc(
               operationDto.Id,
               operationDto.ProjectId,
               operationDto.ProjectName,
               operationDto.ProgramsNames,
               operationDto.Ttmls,
               operationDto.Framerate,
               operationDto.DropFrame,
               operationDto.Offset,
               operationDto.DemoMode,
               operationDto.FileName,
               operationDto.ExportLocation,
               operationDto.XdsSettings,
               operationDto.ChannelSettings,
               operationDto.WorkflowSettings,
               _longRunningOperationsNotificator,
               operationDto.CallerId,
               operationDto.Batch);
    }

    /// <summary>
    /// Only the first program name is used, so ProgramsNames must hold at least one entry, and any
    /// further names are ignored. The same single-name pattern recurs in most overloads below.
    /// </summary>
    private ExportCaptionFile Recreate(ExportCaptionFileDto operationDto)
    {
        return new ExportCaptionFile(
               operationDto.Id,
               operationDto.ProjectId,
               operationDto.ProjectName,
               operationDto.ProgramsNames[0],
               operationDto.Ttml,
               operationDto.Format,
               operationDto.Framerate,
               operationDto.DropFrame,
               operationDto.DemoMode,
               operationDto.Options,
               operationDto.CallerId,
               operationDto.FileName,
               operationDto.ExportLocation,
               operationDto.WorkflowSettings,
               operationDto.Batch);
    }

    /// <summary>
    /// Unlike most overloads, ProgramsNames comes before ProjectName here, FileName is last, and
    /// there is no Batch argument. Since binding is positional, any reorder must match the
    /// ExportEmbedCC constructor exactly.
    /// </summary>
    private ExportEmbedCC Recreate(ExportEmbedCCDto operationDto)
    {
        return new ExportEmbedCC(
               operationDto.Id,
               _textMuxerLogger,
               _serviceProvider,
               operationDto.ProjectId,
               operationDto.ProgramsNames,
               operationDto.ProjectName,
               operationDto.Ttmls,
               operationDto.Video,
               operationDto.Format,
               operationDto.TextType,
               operationDto.Offset,
               operationDto.DropFrame,
               operationDto.Settings,
               operationDto.XdsSettings,
               operationDto.DemoMode,
               operationDto.ExportLocation,
               operationDto.WorkflowSettings,
               _longRunningOperationsNotificator,
               operationDto.CallerId,
               operationDto.FileName);
    }

    /// <summary>
    /// Takes neither the notificator nor the service provider; only DTO fields are forwarded.
    /// </summary>
    private ExportSubtitleFile Recreate(ExportSubtitleFileDto operationDto)
    {
        return new ExportSubtitleFile(
               operationDto.Id,
               operationDto.ProjectId,
               operationDto.ProjectName,
               operationDto.ProgramsNames[0],
               operationDto.Ttml,
               operationDto.Format,
               operationDto.DemoMode,
               operationDto.ExportLocation,
               operationDto.WorkflowSettings,
               operationDto.CallerId,
               operationDto.FileName,
               operationDto.Batch);
    }

    /// <summary>
    /// Width, Height, Bitrate and Format describe the rendered output and pass through unchanged.
    /// SourceVideo names the input that the burn-in converter works on.
    /// </summary>
    private ExportSubtitleBurnIn Recreate(ExportSubtitleBurnInDto operationDto)
    {
        return new ExportSubtitleBurnIn(
               operationDto.Id,
               _burnInConverterLogger,
               _serviceProvider,
               operationDto.ProjectId,
               operationDto.ProjectName,
               operationDto.ProgramsNames[0],
               operationDto.Ttml,
               operationDto.SourceVideo,
               operationDto.Width,
               operationDto.Height,
               operationDto.Format,
               operationDto.Bitrate,
               operationDto.Offset,
               operationDto.DemoMode,
               operationDto.ExportLocation,
               operationDto.WorkflowSettings,
               _longRunningOperationsNotificator,
               operationDto.CallerId,
               operationDto.FileName,
               operationDto.Batch);
    }

    /// <summary>
    /// Gets the overlay logger but no service provider, unlike the burn-in overload, which takes
    /// both.
    /// </summary>
    private ExportSubtitleOverlay Recreate(ExportSubtitleOverlayDto operationDto)
    {
        return new ExportSubtitleOverlay(
               operationDto.Id,
               _overlayExporterLogger,
               operationDto.ProjectId,
               operationDto.ProjectName,
               operationDto.ProgramsNames[0],
               operationDto.Ttml,
               operationDto.Framerate,
               operationDto.Width,
               operationDto.Height,
               operationDto.Offset,
               operationDto.DemoMode,
               operationDto.ExportLocation,
               operationDto.WorkflowSettings,
               _longRunningOperationsNotificator,
               operationDto.CallerId,
               operationDto.FileName,
               operationDto.Batch);
    }

    /// <summary>
    /// CallerId precedes the notificator here, the reverse of the order in the embed CC and burn-in
    /// overloads. Swapping them would only compile if the parameter types allowed it, so keep them
    /// matched to the constructor.
    /// </summary>
    private ExportTeletext Recreate(ExportTeletextDto operationDto)
    {
        return new ExportTeletext(
               operationDto.Id,
               _teletextMuxerLogger,
               _serviceProvider,
               operationDto.ProjectId,
               operationDto.ProgramsNames,
               operationDto.ProjectName,
               operationDto.Ttmls,
               operationDto.Video,
               operationDto.Offset,
               operationDto.DropFrame,
               operationDto.Settings,
               operationDto.DemoMode,
               operationDto.ExportLocation,
               operationDto.WorkflowSettings,
               operationDto.CallerId,
               _longRunningOperationsNotificator,
               operationDto.FileName);
    }

    /// <summary>
    /// Same argument layout as the teletext overload, differing only in the logger type; changes to
    /// one usually need mirroring in the other.
    /// </summary>
    private ExportDvbTeletext Recreate(ExportDvbTeletextDto operationDto)
    {
        return new ExportDvbTeletext(
               operationDto.Id,
               _dvbTeletextMuxerLogger,
               _serviceProvider,
               operationDto.ProjectId,
               operationDto.ProgramsNames,
               operationDto.ProjectName,
               operationDto.Ttmls,
               operationDto.Video,
               operationDto.Offset,
               operationDto.DropFrame,
               operationDto.Settings,
               operationDto.DemoMode,
               operationDto.ExportLocation,
               operationDto.WorkflowSettings,
               operationDto.CallerId,
               _longRunningOperationsNotificator,
               operationDto.FileName);
    }

    /// <summary>
    /// Frame rate and aspect ratio are forwarded together with their Set flags (SetFramerate,
    /// SetAspectRatio). The aspect ratio travels as a separate numerator and denominator rather
    /// than one value.
    /// </summary>
    private ExportTtml Recreate(ExportTtmlDto operationDto)
    {
        return new ExportTtml(
               operationDto.Id,
               operationDto.ProjectId,
               operationDto.ProjectName,
               operationDto.ProgramsNames[0],
               operationDto.Ttml,
               operationDto.Profile,
               operationDto.TimeFormat,
               operationDto.SetFramerate,
               operationDto.Framerate,
               operationDto.SetAspectRatio,
               operationDto.ArNumerator,
               operationDto.ArDenominator,
               operationDto.Language,
               operationDto.AllowOverlaps,
               operationDto.DemoMode,
               operationDto.ExportLocation,
               operationDto.WorkflowSettings,
               operationDto.CallerId,
               operationDto.FileName,
               operationDto.Extension,
               operationDto.Batch);
    }

    /// <summary>
    /// Works from ProgramId and a Channel instead of a program name, so ProgramsNames is not read.
    /// ProjectDto and ProgramDto are passed through as carried by the DTO.
    /// </summary>
    private ExtractEmbededCaptions Recreate(ExtractEmbeddedCaptionsDto operationDto)
    {
        return new ExtractEmbededCaptions(
               operationDto.Id,
               operationDto.ProjectId,
               operationDto.ProgramId,
               operationDto.Channel,
               operationDto.SkipVideoData,
               operationDto.DemoMode,
               _serviceProvider,
               _longRunningOperationsNotificator,
               operationDto.CallerId,
               operationDto.ProjectDto,
               operationDto.ProgramDto);
    }

    /// <summary>
    /// Carries TtsCredentials, AvidCredentials, SpeechmaticsSettings and an existing
    /// SpeechmaticsJob. A recreated operation therefore gets the job reference held in the DTO
    /// rather than one made here.
    /// </summary>
    private SpeechToText Recreate(SpeechToTextDto operationDto)
    {
        return new SpeechToText(
               operationDto.Id,
               operationDto.ProjectId,
               operationDto.ProgramId,
               operationDto.ProgramsNames[0],
               _serviceProvider,
               _speechToTextLogger,
               _longRunningOperationsNotificator,
               operationDto.TtsCredentials,
               operationDto.AvidCredentials,
               operationDto.SelectedChannels,
               operationDto.SelectedSttProjectId,
               operationDto.IsOffsetted,
               operationDto.CallerId,
               operationDto.TrackNumber,
               operationDto.ProjectDto,
               operationDto.ProgramDto,
               operationDto.SpeechmaticsSettings,
               operationDto.SpeechmaticsJob);
    }

    /// <summary>
    /// The Operations prefix names the type in the Operations namespace explicitly in both the
    /// return type and the constructor call.
    /// </summary>
    private Operations.AutoTimeStamp Recreate(AutoTimeStampDto operationDto)
    {
        return new Operations.AutoTimeStamp(
               operationDto.Id,
               operationDto.ProjectId,
               operationDto.ProgramId,
               operationDto.ProgramsNames[0],
               _serviceProvider,
               operationDto.VideoFile,
               _longRunningOperationsNotificator,
               operationDto.SelectedChannels,
               operationDto.SelectedCaptionIds,
               operationDto.Language,
               operationDto.IsOffsetted,
               operationDto.CallerId,
               operationDto.Track,
               operationDto.ProjectDto,
               operationDto.ProgramDto);
    }

    /// <summary>
    /// DemoMode comes before the program name here, unlike the auto time stamp overload. MarkInTime
    /// and MarkOutTime, together with the normalize flags, are forwarded as stored.
    /// </summary>
    private LocalSpeechToText Recreate(LocalSpeechToTextDto operationDto)
    {
        return new LocalSpeechToText(
               operationDto.Id,
               operationDto.ProjectId,
               operationDto.ProgramId,
               operationDto.DemoMode,
               operationDto.ProgramsNames[0],
               _serviceProvider,
               operationDto.VideoFile,
               _longRunningOperationsNotificator,
               operationDto.SelectedChannels,
               operationDto.SelectedCaptionIds,
               operationDto.Language,
               operationDto.IsOffsetted,
               operationDto.Model,
               operationDto.Translate,
               operationDto.Prompt,
               operationDto.RefineTiming,
               operationDto.MarkInTime,
               operationDto.MarkOutTime,
               operationDto.NormalizeMusic,
               operationDto.NormalizeNonVerbal,
               operationDto.CallerId,
               operationDto.Track,
               operationDto.ProjectDto,
               operationDto.ProgramDto);
    }

    /// <summary>
    /// The source program and the two languages are forwarded as stored; no language validation
    /// happens here. Model, Validate, Think and Prompt go straight to the LocalTranslator
    /// constructor.
    /// </summary>
    private LocalTranslator Recreate(LocalTranslatorDto operationDto)
    {
        return new LocalTranslator(
               operationDto.Id,
               operationDto.ProjectId,
               operationDto.ProgramId,
               operationDto.DemoMode,
               operationDto.ProgramsNames[0],
               _serviceProvider,
               _longRunningOperationsNotificator,
               operationDto.SelectedCaptionIds,
               operationDto.SourceProgram,
               operationDto.SourceLanguage,
               operationDto.TargetLanguage,
               operationDto.Model,
               operationDto.Validate,
               operationDto.Think,
               operationDto.Prompt,
               operationDto.CallerId,
               operationDto.ProjectDto,
               operationDto.ProgramDto);
    }
}
