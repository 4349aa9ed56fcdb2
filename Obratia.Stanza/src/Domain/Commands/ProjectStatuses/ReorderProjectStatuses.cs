/*
 * Request to reorder project statuses, listing status IDs in their new order.
 */
using Mediator;

namespace Obratia.Stanza.Domain.Commands.ProjectStatuses;

public class ReorderProjectStatuses : Command, ICommand<Result>
{
    public IReadOnlyList<Guid>? NewOrder { get; set; }
}
