/*
 * Deletes a project status, returns NotFound when the id matches nothing, and otherwise detaches
 * the status from every project that held it, logging a change event on each. It then closes the
 * gap in step numbers inside one transaction. On an exception it rolls back and returns a Failure
 * carrying the message.
 */
using Mediator;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Obratia.Stanza.Domain.Commands.ProjectStatuses;
using Obratia.Stanza.Persistence;

namespace Obratia.Stanza.Domain.CommandHandlers.ProjectStatuses
{
    public class RemoveProjectStatusHandler(ILogger<RemoveProjectStatusHandler> logger, StanzaDbContext dbContext) : ICommandHandler<RemoveProjectStatus, Result>
    {
        private readonly ILogger<RemoveProjectStatusHandler> _logger = logger;
        private readonly StanzaDbContext _dbContext = dbContext;

        public async ValueTask<Result> Handle(RemoveProjectStatus command, CancellationToken cancellationToken)
        {
            var statusToRemove = await _dbContext.ProjectStatuses.FindAsync(command.StatusId);

            if (statusToRemove == null)
            {
                return new NotFound<ProjectStatus>(command.StatusId.ToString());
            }

            // Projects with no status fail this comparison, so only projects pointing at the
            // removed status are loaded.
            Project[] projectsWithStatus = _dbContext.Projects.Where(p => p.Status!.Id == statusToRemove.Id).ToArray();

            foreach (Project p in projectsWithStatus)
            {
                p.Status = null;

                // The event records the old status snapshot and null as the new status.
                var projectEvent = new ProjectEvent(
                    Origin.Empty,
                    new ProjectStatusChanged(
                        ProjectStatusSnapshot.FromProjectStatus(statusToRemove),
                        null));
                p.Events.Add(projectEvent);
            }

            _dbContext.ProjectStatuses.Remove(statusToRemove);
            
            await using IDbContextTransaction transaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken);
            Result result;

            try
            {
                var remainingStatus = _dbContext.ProjectStatuses.Where(status => status.StepNumber > statusToRemove.StepNumber).OrderBy(status => status.StepNumber).ToArray();
                // DefaultIfEmpty yields 0 when nothing follows the removed step, and both loops
                // then do nothing.
                var maxStepNumber = (remainingStatus.Select(ps => ps.StepNumber)).DefaultIfEmpty().Max();
                foreach (ProjectStatus status in remainingStatus)
                {
                    // Lifting every later step above the current maximum keeps the first save from
                    // holding two rows with the same number; for example, removing step 2 with
                    // steps 3 and 4 gives 7 and 8, then 2 and 3.
                    status.StepNumber += maxStepNumber;
                }

                // This first save also writes the pending status removal and project changes
                // inside the transaction.
                await _dbContext.SaveChangesAsync(cancellationToken);

                var nextStep = statusToRemove.StepNumber;
                foreach (ProjectStatus status in remainingStatus)
                {
                    status.StepNumber = nextStep++;
                }

                await _dbContext.SaveChangesAsync(cancellationToken);

                await transaction.CommitAsync(cancellationToken);

                result = new Success();
            }
            catch (Exception ex)
            {
                // Rolling back discards both saves, so numbering and deletion stay unchanged.
                await transaction.RollbackAsync(cancellationToken);

                _logger.LogError(ex, "An error occured while removing project status");
                result = new Failure(ex.Message);
            }

            return result;
        }
    }
}
