/*
 * Carries a program's id, name, project id and TTML text. FromProgram copies program.Ttml, while
 * FromProgramAndTtml takes the text as a separate argument instead of reading it from the program.
 */
using System;
using System.Linq.Expressions;
using Obratia.Stanza.Persistence;

namespace Obratia.Stanza.SignalR.Dto;

public class ProgramDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public Guid ProjectId { get; set; }
    public string Ttml { get; set; }

    public static ProgramDto FromProgramAndTtml(Program program, string ttml)
    {
        return new ProgramDto
        {
            Id = program.Id,
            Name = program.Name,
            ProjectId = program.ProjectId,
            Ttml = ttml
        };
    }

    public ProgramDto() {}

    /// <summary>
    /// This is a plain delegate, not an expression, so it runs in memory on a Program that has
    /// already been loaded.
    /// </summary>
    public static Func<Program, ProgramDto> FromProgram { get; } = program => new ProgramDto
    {
        Id = program.Id,
        Name = program.Name,
        ProjectId = program.ProjectId,
        Ttml = program.Ttml
    };
}
