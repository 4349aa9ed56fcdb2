/*
 * A captioning project with name, dates, status, assignee, caption settings, media and timecode
 * fields, plus its programs and event log. The constructors give it a new Guid, equal Created and
 * Updated UTC timestamps, and empty collections.
 */
#pragma warning disable CS8618, CS0169
namespace Obratia.Stanza.Persistence;

public class Project
{
    public Project()
    {
        Id = Guid.NewGuid();
        Created = DateTime.UtcNow;
        Updated = Created;
        // Non-nullable, so it starts at DateTime.MinValue.
        DueDateTime = DateTime.MinValue;
        Programs = new List<Program>();
        // Only mode and line limits are overridden here; durations and MaxCPS keep the
        // CaptionsConfiguration defaults of 0.6, 10 and 25.
        Configuration = new CaptionsConfiguration // default configuration for new projects
        {
            Mode = CaptioningMode.CEA_608,
            MaxLineCount = 4,
            MaxLineLength = 32
        };
        Events = new List<ProjectEvent>();
    }

    public Project(string name, ProjectStatus initialProjectStatus)
        : this()
    {
        Name = name;
        Status = initialProjectStatus;
    }

    public Guid Id { get; set; }
    public string Name { get; set; }
    public DateTime Created { get; set; }
    public DateTime Updated { get; set; }
    public DateTime DueDateTime { get; set; }
    public ProjectStatus Status { get; set; }
    public User Assignee { get; set; }
    public CaptionsConfiguration Configuration { get; set; } 
    
    public ICollection<Program> Programs { get; set; }

    // media playback
    public string VideoFile { get; set; }
    public bool VideoFileOpen { get; set; }
    
    // timecode
    public string AvidMobId { get; set; }
    public string SelectedTimecodeTrack { get; set; }
    public string UserDefinedTimecode { get; set; }
    
    public ICollection<ProjectEvent> Events { get; set; }
}
