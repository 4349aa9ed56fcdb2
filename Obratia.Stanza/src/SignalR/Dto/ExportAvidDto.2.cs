/*
 * Snapshot of an ExportAvid job for the web client. The constructor copies the common job fields
 * into members inherited from SpecificOperationDto, then copies the Avid export settings. Status
 * becomes text through ToString. Properties are init-only, so once the constructor or an object
 * initializer finishes, the snapshot cannot be changed.
 */
using Obratia.Stanza.LongRunningOperations.Operations;

namespace Obratia.Stanza.SignalR.Dto;

public class ExportAvidDto : SpecificOperationDto
{
    /// <summary>
    /// Fixed to ExportAvid for every instance.
    /// </summary>
    public OperationType Type => OperationType.ExportAvid;

    public string ProjectName { get; init; }
    public string[] Ttmls { get; init; }
    public double Framerate { get; init; }
    public bool DropFrame { get; init; }
    public double Offset { get; init; }
    public bool DemoMode { get; init; }
    public string FileName { get; init; }
    public string XdsSettings { get; init; }
    public string ChannelSettings { get; init; }

    /// <summary>
    /// Empty instance; init-only members can still be set in an object initializer.
    /// </summary>
    public ExportAvidDto()
    {
    }

    public ExportAvidDto(ExportAvid operation)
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
        // FileName receives FileNameFullWithoutExtension, so it carries no extension.
        FileName = operation.FileNameFullWithoutExtension;
        XdsSettings = operation.XdsSettings;
        ChannelSettings = operation.ChannelSettings;
        WorkflowSettings = operation.WorkflowSettings;
    }
}
