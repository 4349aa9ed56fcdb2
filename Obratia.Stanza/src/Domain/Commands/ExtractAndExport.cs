/*
 * Base request to extract one channel of a project's program and export it.
 */
using Mediator;

namespace Obratia.Stanza.Domain.Commands;

public class ExtractAndExport : Command, ICommand<Result>
{
    public Guid ProjectId { get; set; }

    public Guid ProgramId { get; set; }

    public int Channel { get; set; }

    public bool DemoMode { get; set; }

    public string? FileName { get; set; }

    public string? ExportLocationId { get; set; }
}
