/*
 * Request to delete a project, carrying the requester's connection ID and remote address.
 */
using Mediator;

namespace Obratia.Stanza.Domain.Commands;

public class RemoveProject : Command, ICommand<Result>
{
    public Guid ProjectId { get; set; }

    public string? ConnectionId { get; set; }

    public string? IpRemoteAddress { get; set; }
}
