/*
 * Snapshot of an ExportMcc job for the web client. The constructor first copies the common job
 * fields into members inherited from SpecificOperationDto, then copies the MCC export settings
 * such as frame rate, drop-frame flag, offset and the XDS and channel settings strings. Init-only
 * properties keep the snapshot fixed after it is built.
 */
using Obratia.Stanza.LongRunningOperations.Operations;

namespace Obratia.Stanza.SignalR.Dto;

public class ExportMccDto : SpecificOperationDto
{
    /// <summary>
    /// Constant ExportMcc marker, the same for every instance.
    /// </summary>
    public OperationType Type => OperationType.ExportMcc;

    public string ProjectName { get; init; }
    public string[] Ttmls { get; init; }
    public double Framerate { get; init; }
    public bool DropFrame { get; init; }
    public double Offset { get; init; }
    public bool DemoMode { get; init; }
    public string FileName { get; init; }
    public string XdsSettings { get; init; }
    public string ChannelSettings { get; init; }

    public ExportMccDto()
    {
    }

    public ExportMccDto(ExportMcc operation)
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
        Ttmls = operation.Ttmls;
        Framerate = operation.Framerate;
        DropFrame = operation.DropFrame;
        Offset = operation.Offset;
        DemoMode = operation.DemoMode;
        // Holds the job's name without an extension.
        FileName = operation.FileNameFullWithoutExtension;
        XdsSettings = operation.XdsSettings;
        ChannelSettings = operation.ChannelSettings;
        WorkflowSettings = operation.WorkflowSettings;
    }
}
