/*
 * Request to create a caption project; AddProjectHandler fills in defaults and imports
 * SubtitleFile when it is given.
 */
using Mediator;
using Obratia.Stanza.SignalR.Dto;

namespace Obratia.Stanza.Domain.Commands;

public class AddProject : Command, ICommand<Result>
{
    public string? ProjectName { get; set; }

    public string? VideoFile { get; set; }

    public bool? VideoFileOpen { get; set; }

    public string? SubtitleFile { get; set; }

    /// <summary>
    /// Parsed with Convert.ToDateTime; an empty value means the Unix epoch.
    /// </summary>
    public string? DueDateTime { get; set; }

    public CaptionsConfigurationDto? Configuration { get; set; }

    public string? Language { get; set; }

    public bool IsDemoMode { get; set; }

    public string? SelectedTimecodeTrack { get; set; }

    public string? UserDefinedTimecode { get; set; }
}
