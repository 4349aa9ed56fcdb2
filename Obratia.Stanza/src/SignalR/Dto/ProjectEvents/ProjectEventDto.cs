using Obratia.Stanza.Persistence;

namespace Obratia.Stanza.SignalR.Dto.ProjectEvents;

/// <summary>
/// One entry of a project's history: who or what made the change (Origin) and what changed
/// (Payload), each with its type name so clients can tell the kinds apart.
/// </summary>
public class ProjectEventDto
{
    public int Id { get; set; }
    public DateTime Timestamp { get; set; }
    public string OriginType { get; set; }
    public object Origin { get; set; }
    public string PayloadType { get; set; }
    public object Payload { get; set; }

    public static ProjectEventDto FromProjectEvent(ProjectEvent projectEvent) => new()
    {
        Id = projectEvent.Id,
        Timestamp = projectEvent.Timestamp,
        OriginType = projectEvent.OriginType,
        Origin = projectEvent.Origin,
        PayloadType = projectEvent.PayloadType,
        Payload = projectEvent.Payload
    };
}
