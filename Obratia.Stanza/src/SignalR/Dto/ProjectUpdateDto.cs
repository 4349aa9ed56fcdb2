/*
 * Carries the project fields sent for an update. Unlike ProjectFullDto, DueDateTime, StatusId and
 * VideoFileOpen are nullable here, so a missing value can be told apart from a set one.
 */
using System;

namespace Obratia.Stanza.SignalR.Dto;

public class ProjectUpdateDto
{
    public string Name { get; set; }
    public DateTime? DueDateTime { get; set; }
    public Guid? StatusId { get; set; }
    public UserInfoDto Assignee { get; set; }
    public CaptionsConfigurationDto Configuration { get; set; }
    public string VideoFile { get; set; }
    public bool? VideoFileOpen { get; set; }
    public string SelectedTimecodeTrack { get; set; }
    public string UserDefinedTimecode { get; set; }
    public string AvidMobId { get; set; }
}
