/*
 * Snapshot of an ExportSubtitleBurnIn job for the web client. It holds the source video path, the
 * subtitles as Ttml, the output size, format and bitrate, and a time offset. The constructor
 * copies the common job fields into members inherited from SpecificOperationDto, then these
 * values. Init-only properties keep it fixed.
 */
using Obratia.Glimpse.Core;
using Obratia.Stanza.LongRunningOperations.Operations;

namespace Obratia.Stanza.SignalR.Dto;

public class ExportSubtitleBurnInDto : SpecificOperationDto
{
    /// <summary>
    /// Always ExportSubtitleBurnIn.
    /// </summary>
    public OperationType Type => OperationType.ExportSubtitleBurnIn;

    public string ProjectName { get; init; }
    public GlimPath SourceVideo { get; init; }
    public string Ttml { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public string Format { get; init; }
    public int Bitrate { get; init; }
    public double Offset { get; init; }
    public bool DemoMode { get; init; }
    public string FileName { get; init; }

    public ExportSubtitleBurnInDto()
    {
    }

    public ExportSubtitleBurnInDto(ExportSubtitleBurnIn operation)
    {
        Id = operation.Id;
        ProcessingHost = operation.ProcessingHost;
        ProjectId = operation.ProjectId;
        CallerId = operation.CallerId;
        ProgramsNames = operation.ProgramsNames;
        Status = operation.Status.ToString();
        DateModified = operation.DateModified;
        Batch = operation.Batch;
        Scheduled = operation.Scheduled;
        Error = operation.Error;
        OperationResult = operation.OperationResult;
        ExportLocation = operation.ExportLocation;

        ProjectName = operation.ProjectName;
        SourceVideo = operation.SourceVideo;
        Ttml = operation.Ttml;
        // Width, Height and Bitrate are copied without checks, so zero or negative values reach
        // the client unchanged.
        Width = operation.Width;
        Height = operation.Height;
        Format = operation.Format;
        Bitrate = operation.Bitrate;
        Offset = operation.Offset;
        DemoMode = operation.DemoMode;
        // Name without extension.
        FileName = operation.FileNameFullWithoutExtension;
        WorkflowSettings = operation.WorkflowSettings;
    }
}
