/*
 * Turns a running ExportTeletext job into a flat object for the web client. The constructor copies
 * the shared job fields into members inherited from SpecificOperationDto, then copies the Teletext
 * settings. The only derived values are the status text and the fixed kind marker.
 */
using Obratia.Glimpse.Core;
using Obratia.Stanza.LongRunningOperations.Operations;

namespace Obratia.Stanza.SignalR.Dto;

public class ExportTeletextDto : SpecificOperationDto
{
    /// <summary>
    /// Expression-bodied and get-only, so every instance reports ExportTeletext and no constructor
    /// or initializer can change it.
    /// </summary>
    public OperationType Type => OperationType.ExportTeletext;

    public double Offset { get; set; }
    public string ProjectName { get; set; }
    public string[] Ttmls { get; set; }
    public GlimPath Video { get; set; }
    public bool DropFrame { get; set; }
    public string Settings { get; set; }
    public bool DemoMode { get; set; }
    public string FileName { get; set; }

    /// <summary>
    /// Leaves every member at its default (null, 0 or false), for callers that fill the object
    /// themselves.
    /// </summary>
    public ExportTeletextDto()
    {
    }

    public ExportTeletextDto(ExportTeletext operation)
    {
        Id = operation.Id;
        ProcessingHost = operation.ProcessingHost;
        ProjectId = operation.ProjectId;
        CallerId = operation.CallerId;
        ProgramsNames = operation.ProgramsNames;
        // ToString turns the job's status into text, so the client receives a string here.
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
        // FileName takes the job's name without its extension.
        FileName = operation.FileNameFullWithoutExtension;
        Offset = operation.Offset;
        WorkflowSettings = operation.WorkflowSettings;
    }
}
