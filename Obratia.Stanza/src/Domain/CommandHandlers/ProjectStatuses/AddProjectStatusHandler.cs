/*
 * Adds a project status at the end of the ordered steps, giving it the step number after the
 * current highest, and returns the saved entity.
 */
using System.Threading.Tasks;
using System.Threading;
using Mediator;
using Microsoft.EntityFrameworkCore;
using Obratia.Stanza.Domain.Commands.ProjectStatuses;
using Obratia.Stanza.Persistence;

namespace Obratia.Stanza.Domain.CommandHandlers.ProjectStatuses;

public class AddProjectStatusHandler : ICommandHandler<AddProjectStatus, Result>
{
    private readonly StanzaDbContext _dbContext;

    public AddProjectStatusHandler(StanzaDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async ValueTask<Result> Handle(AddProjectStatus command, CancellationToken cancellationToken)
    {
        // Last step number
        var lastStepNumber = await _dbContext.ProjectStatuses.AnyAsync(cancellationToken)
            ? await _dbContext.ProjectStatuses.MaxAsync(ps => ps.StepNumber, cancellationToken)
            : -1;

        // With steps 0, 1 and 2 stored the maximum is 2 and the new status gets 3; on an empty
        // table the fallback -1 gives step 0. The AnyAsync check is needed because MaxAsync over
        // an empty set throws.
        var newProjectStatus =
            new ProjectStatus(lastStepNumber + 1, command.Name);

        await _dbContext.ProjectStatuses.AddAsync(newProjectStatus, cancellationToken);
        await _dbContext.SaveChangesAsync(cancellationToken);

        return new SuccessWithPayload<ProjectStatus>(newProjectStatus);
    }
}
