/*
 * A persisted project event whose origin and payload are stored as JSON text beside their short
 * runtime type names. The public constructor serializes both with their runtime types, so subclass
 * properties are written. The Origin and Payload getters look the stored name up in TypeMap,
 * deserialize once, and cache the object.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

#pragma warning disable CS8618

namespace Obratia.Stanza.Persistence;

public class ProjectEvent
{
    /// <summary>
    /// Enums are written as their names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonSerializerOptions = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };
    
    /// <summary>
    /// A name missing from this map makes the getter throw KeyNotFoundException, so each new origin
    /// or payload subclass needs an entry.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Type> TypeMap = new Dictionary<string, Type>
    {
        ["EmptyOrigin"] = typeof(EmptyOrigin),
        ["UserOrigin"] = typeof(UserOrigin),
        
        ["ProjectStatusChanged"] = typeof(ProjectStatusChanged),
        ["ProjectAssigneeChanged"] = typeof(ProjectAssigneeChanged),
        ["ProjectDueChanged"] = typeof(ProjectDueChanged),
    };

    private ProjectEventPayload? _payload;
    private Origin? _origin;
    
    /// <summary>
    /// Parameterless constructor for EF Core materialization.
    /// </summary>
    private ProjectEvent() { }
    
    public ProjectEvent(Origin origin, ProjectEventPayload payload)
    {
        Timestamp = DateTime.UtcNow;
        
        OriginType = origin.GetType().Name;
        OriginSerialized = JsonSerializer.Serialize(origin, origin.GetType(), JsonSerializerOptions);

        PayloadType = payload.GetType().Name;
        PayloadSerialized = JsonSerializer.Serialize(payload, payload.GetType(), JsonSerializerOptions);
    }

    public int Id { get; set; }
    public DateTime Timestamp { get; set; }
    
    public Project Project { get; set; }
    
    public ProjectEventPayload Payload => _payload ??= (ProjectEventPayload) JsonSerializer.Deserialize(PayloadSerialized, TypeMap[PayloadType], JsonSerializerOptions);
    public string PayloadSerialized { get; set; }
    public string PayloadType { get; set; }

    public Origin Origin => _origin ??= (Origin) JsonSerializer.Deserialize(OriginSerialized, TypeMap[OriginType], JsonSerializerOptions);
    public string OriginSerialized { get; set; }
    public string OriginType { get; set; }
}
