/*
 * Base class for long-running jobs. Each job holds its identity, project, caller, status, error,
 * result, progress and output file name, while subclasses supply Type, IsExportOperation and
 * Start. The main constructor assigns an id, puts the job in Waiting and creates the cancellation
 * source whose token subclasses pass to their converters. Status changes made through
 * UpdateOperationStatus or UpdateOperationError are pushed to OperationStatusState subscribers.
 * Every Update and Set method stamps DateModified with local time.
 */
using System.Reactive.Subjects;
using Obratia.Stanza.Settings;

namespace Obratia.Stanza.LongRunningOperations.Operations;

public abstract class Operation
{
    public abstract OperationType Type { get; }
    public abstract bool IsExportOperation { get; }
    public abstract Task<OperationResult> Start();

    public Guid Id { get; }
    public string ProcessingHost { get; protected set; }
    public Guid ProjectId { get; }
    public string CallerId { get; }
    public string[] ProgramsNames { get; protected set; }
    public OperationStatus Status { get; protected set; }
    public DateTime DateModified { get; protected set; }
    public bool Batch { get; }
    public bool Scheduled { get; set; }
    public string Error { get; protected set; }
    public OperationResult OperationResult { get; protected set; }
    public ExportLocation ExportLocation { get; init; }

    public CancellationToken CancellationToken { get; }
    public CancellationTokenSource CancellationTokenSource { get; }
    public string FileNameFullWithoutExtension { get; protected set; }
    public string ResolvedExportFileName { get; protected set; }

    private readonly Subject<OperationStatus> _operationStatusState = new Subject<OperationStatus>();
    public ISubject<OperationStatus> OperationStatusState => _operationStatusState;

    public int Progress { get; set; }
    public string WorkflowSettings { get; set; }

    /// <summary>
    /// Sets nothing, so get-only members such as Id and CancellationToken keep their default values
    /// and CancellationTokenSource is null.
    /// </summary>
    public Operation()
    {
        
    }
    public Operation(Guid projectId, string callerId, string exportFileName, bool batch = false, Guid? operationId = null)
    {
        // A supplied id is reused as is; otherwise a fresh Guid is generated.
        Id = operationId ?? Guid.NewGuid();
        ProcessingHost = string.Empty;
        ProjectId = projectId;
        CallerId = callerId;
        Status = OperationStatus.Waiting;
        DateModified = DateTime.Now;
        Batch = batch;
        Scheduled = false;
        ResolvedExportFileName = exportFileName;
        // Both names start out equal, but SetUniqueFilename later replaces only
        // FileNameFullWithoutExtension. Subclasses read that property in Start, so the rename has
        // to happen before Start to affect the output.
        FileNameFullWithoutExtension = exportFileName;

        CancellationTokenSource = new CancellationTokenSource();
        CancellationToken = CancellationTokenSource.Token;
    }

    public void UpdateOperationStatus(OperationStatus status)
    {
        Status = status;
        DateModified = DateTime.Now;
        _operationStatusState.OnNext(status);
    }

    /// <summary>
    /// Unlike a status change, storing a result publishes nothing to OperationStatusState.
    /// </summary>
    public void UpdateOperationResult(OperationResult result)
    {
        OperationResult = result;
        DateModified = DateTime.Now;
    }

    /// <summary>
    /// Sets Failed directly and publishes it, without going through UpdateOperationStatus.
    /// </summary>
    public void UpdateOperationError(string error)
    {
        Status = OperationStatus.Failed;
        Error = error;
        DateModified = DateTime.Now;
        _operationStatusState.OnNext(OperationStatus.Failed);
    }

    public void UpdateProcessingHost(string host)
    {
        ProcessingHost = host;
        DateModified = DateTime.Now;
    }

    public void SetUniqueFilename(string filenameWithFullPath)
    {
        FileNameFullWithoutExtension = filenameWithFullPath;
        DateModified = DateTime.Now;
    }

    public void Dispose()
    {
        _operationStatusState.Dispose();
    }
}
