/*
 * Converts an Operation into a flat object of strings, arrays and primitives. ToDto is the only
 * code here that fills it from an operation. It picks a readable label for the operation type,
 * takes details and a download path from an export result when there is one, and passes everything
 * to the private positional constructor. The public parameterless constructor leaves every
 * property at its default, so an instance created that way has null arrays and strings until they
 * are set.
 */
using System;
using Obratia.Stanza.LongRunningOperations.Operations;

namespace Obratia.Stanza.SignalR.Dto;

public class OperationDto
{
    public Guid Id { get; set; }
    public Guid ProjectId { get; set; }
    public string[] Programs { get; set; }
    /// <summary>
    /// OperationType holds the enum member name, for example "ExportTtml", while Type holds the
    /// label chosen in ToDto, for example "Export Ttml".
    /// </summary>
    public string OperationType { get; set; }
    public string Type { get; set; }
    public string Status { get; set; }
    public DateTime Created { get; set; }
    public bool IsExportOperation { get; set; }
    public string[] Details { get; set; }
    public string Error { get; set; }
    public string ProcessingHost { get; set; }
    public string FileName { get; set; }
    public int Progress { get; set; }
    public string DownloadFilePath { get; set; }

    public OperationDto() { }

    /// <summary>
    /// Arguments are positional, and downloadFilePath comes before progress, unlike the property
    /// order, so ToDto's argument list must match this parameter order exactly.
    /// </summary>
    private OperationDto(Guid id, Guid projectId, string[] programsIds, string operationType, string type, string status,
        DateTime createdTime, bool isExportOperation, string[] details, string error, string processingHost, string fileName, string downloadFilePath, int progress)
    {
        Id = id;
        ProjectId = projectId;
        Programs = programsIds;
        OperationType = operationType;
        Type = type;
        Status = status;
        Created = createdTime;
        IsExportOperation = isExportOperation;
        Details = details;
        Error = error;
        ProcessingHost = processingHost;
        FileName = fileName;
        DownloadFilePath = downloadFilePath;
        Progress = progress;
    }

    public static OperationDto ToDto(Operation operation)
    {
        string type;
        // The enum is written with its namespace because, inside this class, the simple name
        // OperationType binds to the string property of that name, not to the enum type.
        switch (operation.Type)
        {
            case LongRunningOperations.Operations.OperationType.ExportSubtitle:
                type = "Export Subtitles";
                break;
            case LongRunningOperations.Operations.OperationType.ExportCaption:
                type = "Export Captions";
                break;
            case LongRunningOperations.Operations.OperationType.ExportAvid:
                type = "Export Avid";
                break;
            case LongRunningOperations.Operations.OperationType.ExportMcc:
                type = "Export MCC";
                break;
            case LongRunningOperations.Operations.OperationType.ExportTtml:
                type = "Export Ttml";
                break;
            case LongRunningOperations.Operations.OperationType.ExportEmbedCC:
                type = "Export Embedded Captions";
                break;
            case LongRunningOperations.Operations.OperationType.ExportTeletext:
                type = "Export Embedded Teletext";
                break;
            case LongRunningOperations.Operations.OperationType.ExportDvbTeletext:
                type = "Export DVB Teletext";
                break;
            case LongRunningOperations.Operations.OperationType.ExportSubtitleBurnIn:
                type = "Export Subtitle Burn In";
                break;
            case LongRunningOperations.Operations.OperationType.ExportSubtitleOverlay:
                type = "Export Subtitle Overlay";
                break;
            case LongRunningOperations.Operations.OperationType.ExtractEmbedCC:
                type = "Extract Embedded Captions";
                break;
            case LongRunningOperations.Operations.OperationType.SpeechToText:
                type = "Speech To Text";
                break;
            case LongRunningOperations.Operations.OperationType.AutoTimeStamp:
                type = "Auto Time Stamp";
                break;
            case LongRunningOperations.Operations.OperationType.LocalSpeechToText:
                type = "Local Speech To Text";
                break;
            case LongRunningOperations.Operations.OperationType.LocalTranslator:
                type = "Local Translate";
                break;
            // An enum value with no case here makes ToDto throw instead of returning an object, so
            // each new operation type needs its own label.
            default:
                throw new ArgumentOutOfRangeException();
        }

        // A null OperationResult and any result that is not an ExportOperationResult both fail the
        // type pattern, which leaves Details as an empty array and DownloadFilePath as an empty
        // string rather than null.
        var details = Array.Empty<string>();
        var downloadFilePath = String.Empty;
        if (operation.OperationResult is ExportOperationResult exportResult)
        {
            details = exportResult.Details;
            downloadFilePath = exportResult.FilePath;
        }
        // Status and OperationType are the enum names from ToString, Created takes the operation's
        // DateModified value, and FileName takes FileNameFullWithoutExtension.
        return new OperationDto(operation.Id, operation.ProjectId, operation.ProgramsNames, operation.Type.ToString(), type, operation.Status.ToString(),
        operation.DateModified, operation.IsExportOperation, details, operation.Error, operation.ProcessingHost, operation.FileNameFullWithoutExtension, downloadFilePath, operation.Progress);
    }
}
