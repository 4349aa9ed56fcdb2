/*
 * Changes or clears a project's assignee and records the change as a project event holding
 * snapshots of the old and new assignee along with the current origin. The command is rejected
 * when the user lacks project-settings permission, the project is missing, the new assignee equals
 * the current one, or a given user id is unknown. The assignee change and the event are saved
 * together.
 */
using System.Threading;
using System.Threading.Tasks;
using Mediator;
using Obratia.Stanza.Authentication;
using Obratia.Stanza.Domain.Commands;
using Obratia.Stanza.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Obratia.Stanza.Domain.CommandHandlers;

public class SetProjectAssigneeHandler : ICommandHandler<SetProjectAssignee, Result>
{
    private readonly StanzaDbContext _dbContext;
    private readonly IOriginContext _originContext;
    private readonly IUserAuthenticator _userAuthenticator;

    public SetProjectAssigneeHandler(StanzaDbContext dbContext, IOriginContext originContext, IUserAuthenticator userAuthenticator)
    {
        _dbContext = dbContext;
        _originContext = originContext;
        _userAuthenticator = userAuthenticator;
    }

    public async ValueTask<Result> Handle(SetProjectAssignee command, CancellationToken cancellationToken)
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.ModifyProjectSettings))
        {
            return NotAuthorized.Instance;
        }
        
        // Assignee is loaded eagerly so the old assignee can be snapshotted before it is replaced.
        var project = await _dbContext.Projects
            .Include(p => p.Assignee).FirstOrDefaultAsync(p => p.Id == command.ProjectId);
        if (project == null)
        {
            return new NotFound<Project>(command.ProjectId.ToString());
        }

        var oldAssigneeSnapshot = project.Assignee != null ? UserSnapshot.FromUser(project.Assignee) : null;
        // Clearing an already unassigned project is also rejected here: with no assignee the
        // snapshot is null, its UserId reads as null, and a null NewAssigneeId compares equal.
        if (oldAssigneeSnapshot?.UserId == command.NewAssigneeId)
        {
            return new InvalidCommand("New assignee is the same as current assignee");
        }
        
        // A null id means unassign.
        if (command.NewAssigneeId == null)
        {
            project.Assignee = null;
        }
        else
        {
            var u = await _dbContext.Users.FindAsync(command.NewAssigneeId);
            if (u == null)
            {
                // An unknown user id yields InvalidCommand rather than NotFound, and the project
                // is left unchanged.
                return new InvalidCommand("User not found");
            }
            
            project.Assignee = u;
        }
        
        var newAssigneeSnapshot = project.Assignee != null ? UserSnapshot.FromUser(project.Assignee) : null;
        // Adding the event to the project's Events collection means it is saved in the same
        // SaveChangesRetryAsync call as the assignee change.
        project.Events.Add(new ProjectEvent(
            this._originContext.CurrentOrigin, (ProjectEventPayload) new ProjectAssigneeChanged(oldAssigneeSnapshot, newAssigneeSnapshot)));
        await _dbContext.SaveChangesRetryAsync();

        return Success.Instance;
    }
}
