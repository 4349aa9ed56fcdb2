/*
 * A named program inside a project, holding a required TTML document and its undo/redo history;
 * each construction assigns a fresh Guid.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

#pragma warning disable CS8618, CS0169
namespace Obratia.Stanza.Persistence;

public class Program
{
    public Program()
    {
        Id = Guid.NewGuid();
        History = new List<UndoRedo>();
    }

    public Program(string name, Guid projectId)
        : this()
    {
        Name = name;
        ProjectId = projectId;
    }

    public Guid Id { get; set; }

    public Guid ProjectId { get; set; }

    public string Name { get; set; }

    [Required]
    public TtmlDocument Document { get; set; } = new();

    /// <summary>
    /// Not stored as a column: reads and writes pass straight through to the owned Document.
    /// </summary>
    [NotMapped]
    public string Ttml
    {
        get => Document.ToTtml();
        set => Document.FromTtml(value);
    }
    
    public ICollection<UndoRedo> History { get; set; }
}
