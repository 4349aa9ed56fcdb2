/*
 * Snapshot of an ExportSubtitleOverlay job for the web client. It holds the Ttml text, frame rate,
 * overlay size and offset. The constructor copies the common job fields into inherited members,
 * then these settings. Properties are init-only.
 */
using Obratia.Stanza.LongRunningOperations.Operations;

namespace Obratia.Stanza.SignalR.Dto;

public class ExportSubtitleOverlayDto : SpecificOperationDto
{
    /// <summary>
    /// Fixed ExportSubtitleOverlay marker for every instance.
    /// </summary>
    public OperationType Type => OperationType.ExportSubtitleOverlay;

    public string Ttml { get; init; }
    public string ProjectName { get; init; }
    public double Framerate { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public double Offset { get; init; }
    public bool DemoMode { get; init; }
    public string FileName { get; init; }

    public ExportSubtitleOverlayDto()
    {
    }

    public ExportSubtitleOverlayDto(ExportSubtitleOverlay operation)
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

        Ttml = operation.Ttml;
        ProjectName = operation.ProjectName;
        Framerate = operation.Framerate;
        // Width and Height are copied without checks, so any value on the job passes through
        // unchanged.
        Width = operation.Width;
        Height = operation.Height;
        Offset = operation.Offset;
        DemoMode = operation.DemoMode;
        // Holds the name without an extension.
        FileName = operation.FileNameFullWithoutExtension;
        WorkflowSettings = operation.WorkflowSettings;
    }
}
