/*
 * Renames an existing project status by its id, returning NotFound with the id as text when no
 * status has that id.
 */
using System.Threading.Tasks;
using System.Threading;
using Mediator;
using Obratia.Stanza.Domain.Commands.ProjectStatuses;
using Obratia.Stanza.Persistence;

namespace Obratia.Stanza.Domain.CommandHandlers.ProjectStatuses;

public class EditProjectStatusHandler : ICommandHandler<EditProjectStatus, Result>
{
    private readonly StanzaDbContext _dbContext;

    public EditProjectStatusHandler(StanzaDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async ValueTask<Result> Handle(EditProjectStatus command, CancellationToken cancellationToken)
    { 
        // FindAsync looks up by key and returns a tracked entity, so the Name change below is
        // written by SaveChangesAsync without an explicit update call.
        var projectStatus = await _dbContext.ProjectStatuses.FindAsync(command.StatusId);

        if (projectStatus == null)
        {
            return new NotFound<ProjectStatus>(command.StatusId.ToString());
        }

        projectStatus.Name = command.NewName;
        await _dbContext.SaveChangesAsync(cancellationToken);

        return new Success();
    }
}
