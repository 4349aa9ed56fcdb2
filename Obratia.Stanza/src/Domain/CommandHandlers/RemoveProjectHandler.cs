/*
 * Deletes a project for a user allowed to delete projects, then tells connected clients and drops
 * the caller's session for that project. Handle removes the entity and saves, builds a DTO from
 * the removed instance, broadcasts it to the "projects" SignalR group, and finally resolves a
 * session manager from a fresh DI scope to remove the session keyed by the caller's IP, connection
 * id and project id. Notification and session removal happen only after the delete has been saved.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Mediator;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Obratia.Stanza.Authentication;
using Obratia.Stanza.Domain.Commands;
using Obratia.Stanza.Persistence;
using Obratia.Stanza.Sessions;
using Obratia.Stanza.SignalR;
using Obratia.Stanza.SignalR.Dto;

namespace Obratia.Stanza.Domain.CommandHandlers;

public class RemoveProjectHandler : ICommandHandler<RemoveProject, Result>
{
    private readonly StanzaDbContext _dbContext;
    private readonly IUserAuthenticator _userAuthenticator;
    /// <summary>
    /// Used to open a new scope from which ISessionManager is resolved at the end of Handle.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly IHubContext<ProjectHub, IUpdatesClient> _hubContext;

    public RemoveProjectHandler(StanzaDbContext dbContext, IUserAuthenticator userAuthenticator, IServiceProvider serviceProvider, IHubContext<ProjectHub, IUpdatesClient> hubContext)
    {
        _dbContext = dbContext;
        _userAuthenticator = userAuthenticator;
        _serviceProvider = serviceProvider;
        _hubContext = hubContext;
    }

    public async ValueTask<Result> Handle(RemoveProject command, CancellationToken cancellationToken)
    {
        if (!_userAuthenticator.CanPerformAction(ActionType.DeleteProjects))
        {
            return NotAuthorized.Instance;
        }

        var projectToRemove = await _dbContext.Projects.AsQueryable()
            .FirstOrDefaultAsync(sf => sf.Id == command.ProjectId);
        // A missing project returns a generic Failure, not the NotFound used by the other handlers
        // here.
        if (projectToRemove == null)
        {
            return new Failure("No such project");
        }

        _dbContext.Projects.Remove(projectToRemove);
        await _dbContext.SaveChangesRetryAsync();

        // The DTO is built from the in-memory entity after deletion, so it still carries the
        // removed project's data for clients.
        var result = ProjectFullDto.FromProject(projectToRemove);

        await _hubContext.Clients.Groups("projects").NotifyProjectRemoved(result);

        // The scope and the session manager it produced are disposed when the method returns.
        using var scope = _serviceProvider.CreateScope();
        var sessionManager = scope.ServiceProvider.GetRequiredService<ISessionManager>();
        await sessionManager.RemoveSessionAsync(Session.CalculateSessionKey(command.IpRemoteAddress, command.ConnectionId, command.ProjectId.ToString()));

        return new SuccessWithPayload<ProjectFullDto>(result);
    }
}
