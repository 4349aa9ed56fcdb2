/*
 * Holds posted project-creation input as settable properties and has no logic of its own. Nearly
 * every property is a string, so nothing is parsed or checked here.
 */
using Obratia.Stanza.Authentication;
using Obratia.Stanza.Persistence;
using Obratia.Stanza.Settings;
using Obratia.Stanza.SignalR;
using Obratia.Stanza.SignalR.Dto;
using Mediator;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Dynamic;
using System.IO.Compression;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;

namespace Obratia.Stanza.Controllers;

public class AddProjectRequest
{
    public string ProjectName { get; set; }
    public string VideoFile { get; set; }
    /// <summary>
    /// Nullable, so an absent value stays distinct from false.
    /// </summary>
    public bool? VideoFileOpen { get; set; }
    public string SubtitleFile { get; set; }
    /// <summary>
    /// Kept as raw text; this type does no parsing of it.
    /// </summary>
    public string DueDateTime { get; set; }
    public CaptionsConfigurationDto Configuration { get; set; }
    public string Language { get; set; }
    public string SelectedTimecodeTrack { get; set; }
    public string UserDefinedTimecode { get; set; }
}
