/*
 * Snapshot of an ExportDvbTeletext job for the web client. Common job fields go into members
 * inherited from SpecificOperationDto, and the DVB Teletext settings are copied next to them. Only
 * the status changes form, becoming text. Members use plain setters, so the object can still be
 * edited after construction.
 */
using Obratia.Glimpse.Core;
using Obratia.Stanza.LongRunningOperations.Operations;

namespace Obratia.Stanza.SignalR.Dto;

public class ExportDvbTeletextDto : SpecificOperationDto
{
    /// <summary>
    /// Get-only and constant, so each instance reports ExportDvbTeletext.
    /// </summary>
    public OperationType Type => OperationType.ExportDvbTeletext;

    public double Offset { get; set; }
    public string ProjectName { get; set; }
    public string[] Ttmls { get; set; }
    public GlimPath Video { get; set; }
    public bool DropFrame { get; set; }
    public string Settings { get; set; }
    public bool DemoMode { get; set; }
    public string FileName { get; set; }

    /// <summary>
    /// Creates an empty instance whose members keep their defaults until set.
    /// </summary>
    public ExportDvbTeletextDto()
    {
    }

    public ExportDvbTeletextDto(ExportDvbTeletext operation)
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
        Video = operation.Video;
        DropFrame = operation.DropFrame;
        Settings = operation.Settings;
        DemoMode = operation.DemoMode;
        // The copied name comes without an extension.
        FileName = operation.FileNameFullWithoutExtension;
        Offset = operation.Offset;
        WorkflowSettings = operation.WorkflowSettings;
    }
}
