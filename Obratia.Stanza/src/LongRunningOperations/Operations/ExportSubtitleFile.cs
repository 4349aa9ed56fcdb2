/*
 * Exports one program's TTML captions to a subtitle file in a chosen format. Start hands the
 * captions to CaptionConverter along with the base class's output path and cancellation token. It
 * then reports the produced file under a display name built from that path.
 */
using Obratia.Stanza.Converters;
using Obratia.Stanza.Settings;

namespace Obratia.Stanza.LongRunningOperations.Operations;

public class ExportSubtitleFile : Operation
{
    public string ProjectName { get; init; }
    public string Ttml { get; init; }
    public string Format { get; init; }
    public bool DemoMode { get; init; }

    public override OperationType Type => OperationType.ExportSubtitle;
    public override bool IsExportOperation => true;

    public ExportSubtitleFile(Guid? operationId,
        Guid projectId,
        string projectName,
        string programName,
        string ttml,
        string format,
        bool demoMode,
        ExportLocation exportLocation,
        string workflowSettings,
        string callerId,
        string resolvedFileName,
        bool batch = false) : base(projectId, callerId, resolvedFileName, batch, operationId)
    {
        ProjectName = projectName;
        ProgramsNames = [ programName ];
        Ttml = ttml;
        DemoMode = demoMode;
        // The format arrives percent-encoded and is decoded once here, and Start trims it. For
        // example, "srt%20" is stored as "srt " and reported as "srt".
        Format = Uri.UnescapeDataString(format);
        ExportLocation = exportLocation;
        WorkflowSettings = workflowSettings;
    }

    public override async Task<OperationResult> Start()
    {
        var converter = new CaptionConverter(Ttml, Format, 29.97, true, "", DemoMode, FileNameFullWithoutExtension, CancellationToken);
        await converter.Start();

        // The display name drops the directory, so "/out/ep1" with format "srt" gives "ep1.srt".
        // The returned file path is whatever path the converter reports.
        return new ExportOperationResult(converter.FilePath, Path.GetFileName(FileNameFullWithoutExtension) + "." + Format.Trim(), [ $"Format: {Format.Trim()}" ]);
    }
}
