/*
 * Results returned when an operation finishes. An abstract base's Type separates export results,
 * which point at a produced file, from non-export results, which carry the project id and its
 * program.
 */
namespace Obratia.Stanza.LongRunningOperations.Operations;

public abstract class OperationResult
{
    /// <summary>
    /// Each subclass returns a constant here, so Type always matches the concrete class.
    /// </summary>
    public abstract OperationResultType Type { get; }
}

public class ExportOperationResult : OperationResult
{
    public override OperationResultType Type => OperationResultType.Export;

    public string FilePath { get; set; }
    public string DownloadFileName { get; set; }
    public string[] Details { get; set; }

    /// <summary>
    /// Leaves all properties null until they are set through the setters.
    /// </summary>
    public ExportOperationResult() { }

    public ExportOperationResult(string filePath, string fileName, string[] details)
    {
        FilePath = filePath;
        DownloadFileName = fileName;
        Details = details;
    }
}

public class NonExportOperationResult : OperationResult
{
    public override OperationResultType Type => OperationResultType.NonExport;

    public Guid ProjectId { get; set; }

    public SignalR.Dto.ProgramDto Program { get; set; }

    public NonExportOperationResult() {}

    public NonExportOperationResult(Guid projectId, SignalR.Dto.ProgramDto program)
    {
        ProjectId = projectId;
        Program = program;
    }
}
