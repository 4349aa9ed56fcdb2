/*
 * Re-exports one program's TTML with a chosen profile, time format, optional frame rate and aspect
 * ratio, language, overlap policy and file extension. The constructor only stores these values.
 * Start passes them to TtmlExporter together with the output path and cancellation token, then
 * waits for the export. It reports the file under a display name whose extension comes from
 * TtmlExporter.GetExtension.
 */
using Obratia.Stanza.Converters;
using Obratia.Stanza.Settings;

namespace Obratia.Stanza.LongRunningOperations.Operations;

public class ExportTtml : Operation
{
    public override OperationType Type => OperationType.ExportTtml;
    public override bool IsExportOperation => true;
    public string ProjectName { get; init; }
    public string Ttml { get; init; }
    public int Profile { get; init; }
    public int TimeFormat { get; init; }
    /// <summary>
    /// SetFramerate and SetAspectRatio travel beside Framerate, ArNumerator and ArDenominator.
    /// Those values are forwarded to the exporter even when their flag is false.
    /// </summary>
    public bool SetFramerate { get; init; }
    public double Framerate { get; init; }
    public bool SetAspectRatio { get; init; }
    public int ArNumerator { get; init; }
    public int ArDenominator { get; init; }
    public string Language { get; init; }
    public bool DemoMode { get; init; }
    public bool AllowOverlaps { get; init; }
    public string Extension { get; init; }

    public ExportTtml(
        Guid? operationId,
        Guid projectId,
        string projectName,
        string programName,
        string ttml,
        int profile,
        int timeFormat,
        bool setFramerate,
        double framerate,
        bool setAspectRatio,
        int arNumerator,
        int arDenominator,
        string language, 
        bool allowOverlaps,
        bool demoMode,
        ExportLocation exportLocation,
        string workflowSettings,
        string callerId,
        string resolvedFileName,
        string extension,
        bool batch = false
    ) : base(projectId, callerId, resolvedFileName, batch, operationId)
    {
        ProjectName = projectName;
        ProgramsNames = [ programName ];
        Ttml = ttml;
        Profile = profile;
        TimeFormat = timeFormat;
        SetFramerate = setFramerate;
        Framerate = framerate;
        SetAspectRatio = setAspectRatio;
        ArNumerator = arNumerator;
        ArDenominator = arDenominator;
        Language = language;
        DemoMode = demoMode;
        ExportLocation = exportLocation;
        WorkflowSettings = workflowSettings;
        AllowOverlaps = allowOverlaps;
        Extension = extension;
    }

    public override async Task<OperationResult> Start()
    {
        var converter = new TtmlExporter(Ttml, Profile, TimeFormat, SetFramerate, Framerate, SetAspectRatio, ArNumerator, ArDenominator, Language, AllowOverlaps, DemoMode, FileNameFullWithoutExtension, Extension, CancellationToken);
        await converter.Start();

        var format = "ttml";
        // The display extension comes from TtmlExporter.GetExtension(Extension), not from
        // converter.FilePath. The metadata line always says "Format: ttml", whichever extension is
        // chosen.
        var extensionStr = TtmlExporter.GetExtension(Extension);

        return new ExportOperationResult(converter.FilePath, Path.GetFileName(FileNameFullWithoutExtension) + "." + extensionStr, [ $"Format: {format.Trim()}" ]);
    }
}
