/*
 * One undo/redo record for a program: patch text, kind, and a redo flag.
 */
using System.ComponentModel.DataAnnotations;

#pragma warning disable CS8618

namespace Obratia.Stanza.Persistence;

public class UndoRedo
{
    [Key]
    public int Id { get; init; }
    public Guid ProgramId { get; set; }
    public string Patch { get; set; }
    public string Kind { get; set; }
    public bool Redo { get; set; }
}
