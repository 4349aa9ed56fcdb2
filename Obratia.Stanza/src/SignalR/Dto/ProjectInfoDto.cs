/*
 * Builds a lighter project summary than ProjectFullDto, without the configuration, the video-open
 * flag, the Avid id or program TTML, and with programs reduced to id and name. The mapping is
 * written once as an expression tree that a query provider can translate, then compiled once into
 * FromProject for in-memory use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Obratia.Stanza.Persistence;

namespace Obratia.Stanza.SignalR.Dto;

public class ProjectInfoDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public DateTime Created { get; set; }
    public DateTime Updated { get; set; }
    public DateTime DueDateTime { get; set; }
    public Guid? StatusId { get; set; }
    public UserInfoDto Assignee { get; set; }
    public List<ProgramInfoDto> Programs { get; set; }
    public string VideoFile { get; set; }
    public string SelectedTimecodeTrack { get; set; }
    public string UserDefinedTimecode { get; set; }

    /// <summary>
    /// The null checks use the conditional operator because expression trees cannot contain the ?.
    /// operator. Programs go through AsQueryable().Select with ProgramInfoDto's expression, so the
    /// nested mapping stays an expression as well.
    /// </summary>
    public static Expression<Func<Project, ProjectInfoDto>> FromProjectExpr { get; } = project => new ProjectInfoDto
    {
        Id = project.Id,
        Name = project.Name,
        Created = project.Created,
        Updated = project.Updated,
        DueDateTime = project.DueDateTime,
        StatusId = project.Status != null ? project.Status.Id : null,
        Assignee = project.Assignee != null
            ? new UserInfoDto(project.Assignee.Id, project.Assignee.Name, project.Assignee.UserRole.Name)
            : null!,
        Programs = project.Programs.AsQueryable().Select(ProgramInfoDto.FromProgramExpr).ToList(),
        VideoFile = project.VideoFile,
        SelectedTimecodeTrack = project.SelectedTimecodeTrack,
        UserDefinedTimecode = project.UserDefinedTimecode
    };

    /// <summary>
    /// Static initializers run in text order, so this must stay below FromProjectExpr or Compile
    /// would run on null.
    /// </summary>
    public static Func<Project, ProjectInfoDto> FromProject { get; } = FromProjectExpr.Compile();
}
