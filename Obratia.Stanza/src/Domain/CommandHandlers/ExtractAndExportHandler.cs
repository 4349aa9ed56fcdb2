/*
 * Runs an embedded-caption extraction and then an export for the same program as one command. Each
 * step waits for its long-running operation to reach Finished or Failed before moving on. Handle
 * checks both permissions and calls ExtractOperation, and only if that did not return Failure does
 * it call ExportOperation, which picks the TTML or caption-file export creator by the command's
 * concrete type. Both wait methods create the operation through the gateway, fetch the full
 * tracked operation by id, watch its status stream and complete a TaskCompletionSource on a
 * terminal status. The caller gets the export result, not the extract result, on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Mediator;
using Obratia.Stanza.Authentication;
using Obratia.Stanza.Domain.Commands;
using Obratia.Stanza.LongRunningOperations;
using Obratia.Stanza.LongRunningOperations.Operations;
using Obratia.Stanza.SignalR.Dto;

namespace Obratia.Stanza.Domain.CommandHandlers;

public class ExtractAndExportHandler : ICommandHandler<ExtractAndExport, Result>
{
    /// <summary>
    /// Gateway that creates the extract and export operations, returns their live tracked objects
    /// by id and cancels them locally.
    /// </summary>
    private readonly ILongRunningOperationsGateway _longRunningOperationsGateway;
    private readonly IUserAuthenticator _userAuthenticator;

    public ExtractAndExportHandler(ILongRunningOperationsGateway longRunningOperationsGateway,
        IUserAuthenticator userAuthenticator)
    {
        _longRunningOperationsGateway = longRunningOperationsGateway;
        _userAuthenticator = userAuthenticator;
    }

    public async ValueTask<Result> Handle(ExtractAndExport command, CancellationToken cancellationToken)
    {
        // Both permissions are required; lacking either one returns NotAuthorized before any
        // operation is created.
        if (
            !(_userAuthenticator.CanPerformAction(ActionType.RunExportOperations) &&
              _userAuthenticator.CanPerformAction(ActionType.ExtractCaptions)))
        {
            return NotAuthorized.Instance;
        }

        var operationResult = await ExtractOperation(command, cancellationToken);

        // Only a Failure stops the chain; a Success from extraction lets the export start.
        if (operationResult is Failure)
        {
            return operationResult;
        }

        return await ExportOperation(command, cancellationToken);
    }

    private async Task<Result> ExportOperation(ExtractAndExport command,
        CancellationToken cancellationToken)
    {
        // The concrete command type picks the export creator; any other subtype of
        // ExtractAndExport throws NotSupportedException.
        var createExportOperation = command switch
        {
            ExtractAndExportTtml ttml => await CreateExportTtmlOperation(ttml),
            ExtractAndExportCaptions captions => await CreateExportCaptionsOperation(captions),
            _ => throw new NotSupportedException()
        };

        switch (createExportOperation)
        {
            case SuccessWithPayload<IEnumerable<OperationDto>> spExport:
            {
                var operationError = "";
                var exportOperationStatus = new TaskCompletionSource<OperationStatus>();

                // Only the first operation in the returned list is tracked; First throws if the
                // list is empty.
                var exportCaptionsOperation = _longRunningOperationsGateway.GetFullOperation(spExport.Entity.First().Id);

                // Cancelling the token asks the gateway to cancel the local operation, but the
                // await below is not tied to the token and ends only once the operation reports
                // Finished or Failed.
                cancellationToken.Register(() =>
                {
                    _longRunningOperationsGateway.CancelLocalOperation(exportCaptionsOperation.Id);
                });

                // Merging a deferred Return of the current Status into the change stream means a
                // status reached before subscribing is still seen, so an operation that already
                // finished does not leave the wait hanging. Scan's accumulator returns the newest
                // value, so it passes each status on unchanged, and DistinctUntilChanged drops
                // repeats.
                var exportOperationStatusChanges = exportCaptionsOperation.OperationStatusState
                    .Merge(Observable.Defer(() => Observable.Return(exportCaptionsOperation.Status)))
                    .Scan(OperationStatus.Waiting, (_, newStatus) => newStatus).DistinctUntilChanged()
                    .Select(exportingStatus =>
                    {
                        if (exportingStatus == OperationStatus.Finished)
                        {
                            exportOperationStatus.SetResult(OperationStatus.Finished);
                        }
                        else if (exportingStatus == OperationStatus.Failed)
                        {
                            // The error is copied before SetResult so it is already set when the
                            // awaiting code resumes and builds the Failure.
                            operationError = exportCaptionsOperation.Error;
                            exportOperationStatus.SetResult(OperationStatus.Failed);
                        }

                        return exportingStatus;
                    }).Subscribe();
                var exportStatus = await exportOperationStatus.Task;

                // The subscription is disposed only after a terminal status has arrived.
                exportOperationStatusChanges.Dispose();

                // On success the payload is a DTO of the tracked export operation.
                return exportStatus == OperationStatus.Finished
                    ? new SuccessWithPayload<OperationDto>(OperationDto.ToDto(exportCaptionsOperation))
                    : new Failure(operationError);
            }
            case Failure entity:
            {
                return entity;
            }
            default:
                throw new ArgumentOutOfRangeException("exportOperation",
                    "CreateExportOperation method returned unhandled result.");
        }
    }

    private async Task<Result> ExtractOperation(ExtractAndExport command,
        CancellationToken cancellationToken)
    {
        // The created operation's id is used below to fetch the tracked operation whose status is
        // watched.
        var createExtractOperation =
            await _longRunningOperationsGateway.CreateExtractEmbeddedCaptionsOperation(command.ProjectId,
                command.ProgramId, command.Channel, true, command.DemoMode, string.Empty);

        switch (createExtractOperation)
        {
            case SuccessWithPayload<OperationDto> spExtract:
            {
                var operationError = "";
                var extractOperationStatus = new TaskCompletionSource<OperationStatus>();

                // Same wait pattern as in ExportOperation; on Finished this returns a plain
                // Success with no payload, since only the export result reaches the caller.
                var extractCaptionsOperation = _longRunningOperationsGateway.GetFullOperation(spExtract.Entity.Id);

                cancellationToken.Register(() =>
                {
                    _longRunningOperationsGateway.CancelLocalOperation(extractCaptionsOperation.Id);
                });

                var extractOperationStatusChanges = extractCaptionsOperation.OperationStatusState
                    .Merge(Observable.Defer(() => Observable.Return(extractCaptionsOperation.Status)))
                    .Scan(OperationStatus.Waiting, (_, newStatus) => newStatus).DistinctUntilChanged()
                    .Select(extractingStatus =>
                    {
                        if (extractingStatus == OperationStatus.Finished)
                        {
                            extractOperationStatus.SetResult(OperationStatus.Finished);
                        }
                        else if (extractingStatus == OperationStatus.Failed)
                        {
                            operationError = extractCaptionsOperation.Error;
                            extractOperationStatus.SetResult(OperationStatus.Failed);
                        }

                        return extractingStatus;
                    }).Subscribe();
                var extractStatus = await extractOperationStatus.Task;

                extractOperationStatusChanges.Dispose();

                return extractStatus == OperationStatus.Finished
                    ? new Success()
                    : new Failure(operationError);
            }
            case Failure entity:
            {
                return entity;
            }
            default:
                throw new ArgumentOutOfRangeException("extractOperation",
                    "CreateExportOperation method returned unhandled result.");
        }
    }

    private async Task<Result> CreateExportTtmlOperation(ExtractAndExportTtml command)
    {
        // The single program id is wrapped in an array because the gateway creator takes a
        // collection; the gateway result is passed back unchanged for ExportOperation to inspect.
        var createExportTtmlOperation =
            await _longRunningOperationsGateway.CreateExportTtmlOperation(command.ProjectId,
                new[] { command.ProgramId }, command.Profile, command.TimeFormat, command.SetFramerate,
                command.Framerate,
                command.SetAspectRatio, command.ArNumerator, command.ArDenominator, command.Language, command.FileName,
                command.Extension, command.ExportLocationId, String.Empty, command.AllowOverlaps, command.DemoMode,
                String.Empty);
        return createExportTtmlOperation;
    }

    private async Task<Result> CreateExportCaptionsOperation(ExtractAndExportCaptions command)
    {
        // As with TTML, the program id is wrapped in an array and the result is returned as is.
        var createExportCaptionsOperation =
            await _longRunningOperationsGateway.CreateExportCaptionFileOperation(command.ProjectId,
                new[] { command.ProgramId }, command.Format, command.Framerate, command.DropFrame, command.FileName,
                command.ExportLocationId, command.Options, String.Empty, command.DemoMode, "");
        return createExportCaptionsOperation;
    }
}
