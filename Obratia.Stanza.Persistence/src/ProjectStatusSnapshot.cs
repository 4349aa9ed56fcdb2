/*
 * Copies a status's id and name into a standalone object, so an event keeps the name as it was.
 */
#pragma warning disable CS8618

namespace Obratia.Stanza.Persistence;

public class ProjectStatusSnapshot
{
    public Guid ProjectStatusId { get; set; }
    public string Name { get; set; }
    
    public static ProjectStatusSnapshot FromProjectStatus(ProjectStatus projectStatus) =>
        new()
        {
            ProjectStatusId = projectStatus.Id,
            Name = projectStatus.Name
        };
}
