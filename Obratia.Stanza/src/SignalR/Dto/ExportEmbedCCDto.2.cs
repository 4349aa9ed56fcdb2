/*
 * Snapshot of an ExportEmbedCC job for the web client. It carries the captions to embed as a Ttml
 * array, the target video as a GlimPath, and the format, text type, offset, drop-frame and
 * settings strings. The constructor copies the common job fields into members inherited from
 * SpecificOperationDto before these. Init-only properties keep it fixed.
 */
using Obratia.Glimpse.Core;
using Obratia.Stanza.LongRunningOperations.Operations;

namespace Obratia.Stanza.SignalR.Dto;

public class ExportEmbedCCDto : SpecificOperationDto
{
    /// <summary>
    /// Get-only, always ExportEmbedCC.
    /// </summary>
    public OperationType Type => OperationType.ExportEmbedCC;

    public string ProjectName { get; init; }
    public string[] Ttmls { get; init; }
    public GlimPath Video { get; init; }
    public string Format { get; init; }
    public string TextType { get; init; }
    public double Offset { get; init; }
    public bool DropFrame { get; init; }
    public string Settings { get; init; }
    public string XdsSettings { get; init; }
    public bool DemoMode { get; init; }
    public string FileName { get; init; }

    /// <summary>
    /// Members stay at their defaults until an object initializer sets them.
    /// </summary>
    public ExportEmbedCCDto()
    {
    }

    public ExportEmbedCCDto(ExportEmbedCC operation)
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
        Format = operation.Format;
        TextType = operation.TextType;
        Offset = operation.Offset;
        DropFrame = operation.DropFrame;
        Settings = operation.Settings;
        DemoMode = operation.DemoMode;
        // FileName gets the name without an extension.
        FileName = operation.FileNameFullWithoutExtension;
        // XdsSettings is copied separately from Settings, so the two settings strings stay
        // distinct.
        XdsSettings = operation.XdsSettings;
        WorkflowSettings = operation.WorkflowSettings;
    }
}
