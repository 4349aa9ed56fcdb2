/*
 * Maps a Project, together with its status, assignee, configuration and programs, into one object
 * that includes each program's TTML text. FromProject is a plain delegate, so it runs in memory on
 * the Project instance it is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Obratia.Stanza.Persistence;

namespace Obratia.Stanza.SignalR.Dto;

public class ProjectFullDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public DateTime Created { get; set; }
    public DateTime Updated { get; set; }
    public DateTime DueDateTime { get; set; }
    public Guid? StatusId { get; set; }
    public UserInfoDto Assignee { get; set; }
    public CaptionsConfigurationDto Configuration { get; set; }
    public List<ProgramDto> Programs { get; set; }
    public string VideoFile { get; set; }
    public bool VideoFileOpen { get; set; }
    public string SelectedTimecodeTrack { get; set; }
    public string UserDefinedTimecode { get; set; }
    public string AvidMobId { get; set; }
    
    /// <summary>
    /// A null Status gives a null StatusId, and a null Assignee gives a null Assignee.
    /// Configuration is passed straight to FromCaptionsConfiguration. Programs must not be null,
    /// because Select throws on a null source.
    /// </summary>
    public static Func<Project, ProjectFullDto> FromProject { get; } = project => new ProjectFullDto
    {
        Id = project.Id,
        Name = project.Name,
        Created = project.Created,
        Updated = project.Updated,
        DueDateTime = project.DueDateTime,
        StatusId = project.Status?.Id,
        Assignee = project.Assignee is not null ? UserInfoDto.FromUser(project.Assignee) : null,
        Configuration = CaptionsConfigurationDto.FromCaptionsConfiguration(project.Configuration),
        Programs = project.Programs.Select(ProgramDto.FromProgram).ToList(),
        VideoFile = project.VideoFile,
        VideoFileOpen = project.VideoFileOpen,
        SelectedTimecodeTrack = project.SelectedTimecodeTrack,
        UserDefinedTimecode = project.UserDefinedTimecode,
        AvidMobId = project.AvidMobId
    };
}
