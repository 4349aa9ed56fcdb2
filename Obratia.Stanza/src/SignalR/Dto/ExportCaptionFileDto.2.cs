/*
 * Snapshot of an ExportCaptionFile job for the web client. It carries a single Ttml string rather
 * than an array, plus the target format and options text. The constructor copies the common job
 * fields into inherited members, then the caption settings. Init-only properties fix the values
 * once built.
 */
using Obratia.Stanza.LongRunningOperations.Operations;

namespace Obratia.Stanza.SignalR.Dto;

public class ExportCaptionFileDto : SpecificOperationDto
{
    /// <summary>
    /// Always ExportCaption, whatever job was copied.
    /// </summary>
    public OperationType Type => OperationType.ExportCaption;

    public string ProjectName { get; init; }
    public string Ttml { get; init; }
    public string Format { get; init; }
    public double Framerate { get; init; }
    public bool DropFrame { get; init; }
    public bool DemoMode { get; init; }
    public string FileName { get; init; }
    public string Options { get; init; }

    public ExportCaptionFileDto()
    {
    }

    public ExportCaptionFileDto(ExportCaptionFile operation)
    {
        Id = operation.Id;
        ProcessingHost = operation.ProcessingHost;
        ProjectId = operation.ProjectId;
        CallerId = operation.CallerId;
        ProgramsNames = operation.ProgramsNames;
        // The job status reaches the client as text.
        Status = operation.Status.ToString();
        DateModified = operation.DateModified;
        Batch = operation.Batch;
        Scheduled = operation.Scheduled;
        Error = operation.Error;
        OperationResult = operation.OperationResult;

        ProjectName = operation.ProjectName;
        Ttml = operation.Ttml;
        Format = operation.Format;
        Framerate = operation.Framerate;
        DropFrame = operation.DropFrame;
        DemoMode = operation.DemoMode;
        FileName = operation.FileNameFullWithoutExtension;
        Options = operation.Options;
        // Each assignment is independent, so ExportLocation sitting in the second block has the
        // same effect as setting it in the first.
        ExportLocation = operation.ExportLocation;
        WorkflowSettings = operation.WorkflowSettings;
    }
}
