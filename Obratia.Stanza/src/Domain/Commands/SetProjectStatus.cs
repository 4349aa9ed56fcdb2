/*
 * Request to move a project to the status NewStatusId.
 */
using Mediator;

namespace Obratia.Stanza.Domain.Commands;

public class SetProjectStatus : Command, ICommand<Result>
{
    public Guid ProjectId { get; set; }

    public Guid NewStatusId { get; set; }
}
