/*
 * Request to delete the project status identified by StatusId.
 */
using Mediator;

namespace Obratia.Stanza.Domain.Commands.ProjectStatuses;

public class RemoveProjectStatus : Command, ICommand<Result>
{
    public Guid StatusId { get; set; }
}
