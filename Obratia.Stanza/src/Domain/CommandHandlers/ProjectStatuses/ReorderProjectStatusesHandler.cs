/*
 * Rewrites each project status's step number to match its position in the command's id list,
 * inside one database transaction. The command's ids must be exactly the set of statuses in the
 * database, or a Failure is returned before anything is written. Numbers change in two saves:
 * first to a range above the current maximum, then to the final zero-based positions. Any
 * exception in that phase rolls back both saves and becomes a Failure carrying its message.
 */
using Obratia.Stanza.Domain.Commands.ProjectStatuses;
using Obratia.Stanza.Persistence;
using Mediator;
using Microsoft.EntityFrameworkCore;

namespace Obratia.Stanza.Domain.CommandHandlers.ProjectStatuses;

public class ReorderProjectStatusesHandler : ICommandHandler<ReorderProjectStatuses, Result>
{
    private readonly ILogger<ReorderProjectStatusesHandler> _logger;
    private readonly StanzaDbContext _dbContext;

    public ReorderProjectStatusesHandler(ILogger<ReorderProjectStatusesHandler> logger, StanzaDbContext dbContext)
    {
        _logger = logger;
        _dbContext = dbContext;
    }

    public async ValueTask<Result> Handle(ReorderProjectStatuses command, CancellationToken cancellationToken)
    {
        // Maps each id to its zero-based position, so [7, 3, 5] gives 7 to 0, 3 to 1 and 5 to 2. A
        // repeated id makes ToDictionary throw here, outside the try.
        var newStepOrderLut = command.NewOrder.Select((id, idx) => (id, idx)).ToDictionary(x => x.id, x => x.idx);
        var projectStatuses = _dbContext.ProjectStatuses.ToDictionary(ps => ps.Id);

        var projectStatusIdsFromDb = projectStatuses.Keys.ToHashSet();
        var projectStatusIdsFromCommand = newStepOrderLut.Keys;
        if (!projectStatusIdsFromDb.SetEquals(projectStatusIdsFromCommand))
        {
            var failure = new Failure("Project statuses in database differ from project statuses in command");
            return failure;
        }

        await using var dbTransaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            var maxOrder = projectStatuses.Values.Max(ps => ps.StepNumber);
            // With a current maximum of 4 the offset is 5, so the example order gets 5, 6 and 7 in
            // the first pass, none equal to an existing number.
            var offset = maxOrder + 1;

            // push all steps above the maximum order to avoid unique index errors
            foreach (var (id, projectStatus) in projectStatuses)
            {
                projectStatus.StepNumber = offset + newStepOrderLut[id];
            }
            await _dbContext.SaveChangesAsync(cancellationToken);
            
            // apply the new order
            foreach (var (id, projectStatus) in projectStatuses)
            {
                projectStatus.StepNumber = newStepOrderLut[id];
            }

            await _dbContext.SaveChangesAsync(cancellationToken);
            await dbTransaction.CommitAsync(cancellationToken);
            var success = new Success();
            return success;
        }
        catch (Exception ex)
        {
            await dbTransaction.RollbackAsync(cancellationToken);
            _logger.LogError(ex, "An error occured while removing project status");
            var failure = new Failure(ex.Message);
            return failure;
        }
    }
}
