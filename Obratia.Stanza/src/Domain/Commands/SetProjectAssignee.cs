/*
 * Request to change a project's assignee; NewAssigneeId may be null.
 */
using Mediator;

namespace Obratia.Stanza.Domain.Commands;

public class SetProjectAssignee : Command, ICommand<Result>
{
    public Guid ProjectId { get; set; }

    public Guid? NewAssigneeId { get; set; }
}
