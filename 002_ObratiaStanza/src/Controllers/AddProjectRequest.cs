using Obratia.Stanza.Authentication;
using Obratia.Stanza.Caption.Convert;
using Obratia.Stanza.Caption.Convert.Ebu;
using Obratia.Stanza.ExportImport;
using Obratia.Stanza.Git;
using Obratia.Stanza.Persistence;
using Type = Obratia.Stanza.Persistence.Type;
using Obratia.Stanza.Persistence.Repositories;
using Obratia.Stanza.Progress;
using Obratia.Stanza.Settings;
using Obratia.Stanza.SignalR;
using Obratia.Stanza.SignalR.Dto;
using Obratia.Stanza.SignalR.Events;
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
using Obratia.Stanza.Mueue.Message;
using Obratia.Stanza.PersistentCache;
using Obratia.Stanza.ProgressMonitoring;
using Obratia.Stanza.QueueManager.Factory;
using Obratia.Stanza.Translate;

namespace Obratia.Stanza.Controllers;

public class AddProjectRequest
{
    public string ProjectName { get; set; }
    public string VideoFile { get; set; }
    public bool? VideoFileOpen { get; set; }
    public string SubtitleFile { get; set; }
    public string DueDateTime { get; set; }
    public CaptionsConfigurationDto Configuration { get; set; }
    public string Language { get; set; }
    public string SelectedTimecodeTrack { get; set; }
    public string UserDefinedTimecode { get; set; }
}
