/*
 * Snapshot of an ExportSubtitleFile job for the web client. It holds one Ttml string, the format,
 * the demo flag and the output name. The constructor copies the common job fields into inherited
 * members, then the subtitle fields. Init-only properties make it read-only after construction.
 */
using Obratia.Stanza.LongRunningOperations.Operations;

namespace Obratia.Stanza.SignalR.Dto;

public class ExportSubtitleFileDto : SpecificOperationDto
{
    /// <summary>
    /// Constant ExportSubtitle marker.
    /// </summary>
    public OperationType Type => OperationType.ExportSubtitle;

    public string ProjectName { get; init; }
    public string Ttml { get; init; }
    public string Format { get; init; }
    public bool DemoMode { get; init; }
    public string FileName { get; init; }

    public ExportSubtitleFileDto()
    {
    }

    public ExportSubtitleFileDto(ExportSubtitleFile operation)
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

        ProjectName = operation.ProjectName;
        Ttml = operation.Ttml;
        Format = operation.Format;
        DemoMode = operation.DemoMode;
        // The output name arrives without an extension.
        FileName = operation.FileNameFullWithoutExtension;
        ExportLocation = operation.ExportLocation;
        WorkflowSettings = operation.WorkflowSettings;
    }
}
