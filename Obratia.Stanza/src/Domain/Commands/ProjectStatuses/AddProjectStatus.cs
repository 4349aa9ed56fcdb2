/*
 * Request to create a project status with the given Name.
 */
using Mediator;

namespace Obratia.Stanza.Domain.Commands.ProjectStatuses;

public class AddProjectStatus : Command, ICommand<Result>
{
    public string? Name { get; set; }
}
