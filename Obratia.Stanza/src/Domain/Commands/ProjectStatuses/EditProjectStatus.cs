/*
 * Request to rename the project status identified by StatusId.
 */
using Mediator;

namespace Obratia.Stanza.Domain.Commands.ProjectStatuses;

public class EditProjectStatus : Command, ICommand<Result>
{
    public Guid StatusId { get; set; }

    public string? NewName { get; set; }
}
