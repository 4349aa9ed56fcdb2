/*
 * Maps a program to only its id and name, both as an expression tree that a query provider can
 * translate and as a delegate compiled from that tree.
 */
using System;
using System.Linq.Expressions;
using Obratia.Stanza.Persistence;

namespace Obratia.Stanza.SignalR.Dto;

public class ProgramInfoDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }

    public static Expression<Func<Program, ProgramInfoDto>> FromProgramExpr { get; } = program => new ProgramInfoDto
    {
        Id = program.Id,
        Name = program.Name
    };

    /// <summary>
    /// Static initializers run in text order, so this line must stay below FromProgramExpr or
    /// Compile would be called on null.
    /// </summary>
    public static Func<Program, ProgramInfoDto> FromProgram { get; } = FromProgramExpr.Compile();
}
