/*
 * Moves a project to another status, or to none, and records a ProjectStatusChanged event with
 * snapshots of the old and new status and the current origin. Handle checks permission, loads the
 * project with its status, rejects a change to the same status, looks up the new status, and saves
 * the change and the event together.
 */
using System.Threading.Tasks;
using Mediator;
using Obratia.Stanza.Authentication;
using Obratia.Stanza.Domain.Commands;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Obratia.Stanza.Persistence;

namespace Obratia.Stanza.Domain.CommandHandlers;

public class SetProjectStatusHandler : ICommandHandler<SetProjectStatus, Result>
{
    private readonly StanzaDbContext _dbContext;
    private readonly IOriginContext _originContext;
    private readonly IUserAuthenticator _userAuthenticator;

    public SetProjectStatusHandler(StanzaDbContext dbContext, IOriginContext originContext, IUserAuthenticator userAuthenticator)
    {
        _dbContext = dbContext;
        _originContext = originContext;
        _userAuthenticator = userAuthenticator;
    }

    public async ValueTask<Result> Handle(SetProjectStatus command, CancellationToken cancellationToken)
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.ModifyProjectSettings))
        {
            return NotAuthorized.Instance;
        }
        
        var project = await _dbContext.Projects
            .Include(p => p.Assignee)
            .Include(p => p.Status)
            .FirstOrDefaultAsync(p => p.Id == command.ProjectId, cancellationToken);
        if (project == null)
        {
            return new NotFound<Project>(command.ProjectId.ToString());
        }

        // The old status id comes from the included navigation, and the status is then read again
        // from ProjectStatuses by that id for the snapshot.
        var oldStatusId = project.Status?.Id;
        var oldStatus = oldStatusId == null
            ? null
            : await _dbContext.ProjectStatuses.FirstOrDefaultAsync(ps => ps.Id == oldStatusId, cancellationToken);
        // If the project has no status and NewStatusId is null, both sides are null and the
        // command is rejected as a no-op, as with assignees.
        if (oldStatus?.Id == command.NewStatusId)
        {
            return new InvalidCommand("New project status is the same as current project status");
        }

        // No existence check follows: if no status matches NewStatusId, newStatus is null and the
        // project is left with no status, recorded as a change to null.
        var newStatus = await _dbContext.ProjectStatuses.FirstOrDefaultAsync(ps => ps.Id == command.NewStatusId, cancellationToken);

        project.Status = newStatus;
        
        // A snapshot is built only for a side that exists; a missing side is stored as null in the
        // event.
        var oldStatusSnapshot = oldStatus != null ? ProjectStatusSnapshot.FromProjectStatus(oldStatus) : null;
        var newStatusSnapshot = newStatus != null ? ProjectStatusSnapshot.FromProjectStatus(newStatus) : null;
        
        var projectEvent = new ProjectEvent(this._originContext.CurrentOrigin, (ProjectEventPayload) new ProjectStatusChanged(oldStatusSnapshot, newStatusSnapshot));
        project.Events.Add(projectEvent);
        
        await _dbContext.SaveChangesRetryAsync();

        return Success.Instance;
    }
}
