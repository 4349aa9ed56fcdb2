/*
 * Pulls embedded captions out of a project's video and merges them into one program's TTML. Start
 * resolves the project's video file to a local media path and lets CaptionsToTextConverter read
 * the chosen channel. It writes the captions into the program's existing TTML, marks the project
 * as updated in UTC, and pushes the changed program through the notificator. No file is exported,
 * so the base gets an empty export name, and the result carries the project id and the program.
 */
using Microsoft.Extensions.DependencyInjection;
using Obratia.Glimpse.Core;
using Obratia.Stanza.Converters;
using Obratia.Stanza.SignalR.Dto;
using Obratia.Stanza.Ttml;

namespace Obratia.Stanza.LongRunningOperations.Operations;

public class ExtractEmbededCaptions : Operation
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILongRunningOperationsNotificator _longRunningOperationsNotificator;
    
    public override OperationType Type => OperationType.ExtractEmbedCC;
    public override bool IsExportOperation => false;
    public Guid ProgramId { get; init; }
    public int Channel { get; init; }
    public bool DemoMode { get; init; }
    public ProgramDto ProgramDto { get; init; }
    public ProjectFullDto ProjectDto { get; init; }
    public bool SkipVideoData { get; init; }

    public ExtractEmbededCaptions(Guid? operationId, Guid projectId, Guid programId, int channel, bool skipVideoData, bool demoMode, IServiceProvider serviceProvider, ILongRunningOperationsNotificator longRunningOperationsNotificator, string callerId, ProjectFullDto projectDto, ProgramDto programDto) : base(projectId, callerId, string.Empty, false, operationId)
    {
        _serviceProvider = serviceProvider;
        _longRunningOperationsNotificator = longRunningOperationsNotificator;
        ProgramId = programId;
        Channel = channel;
        DemoMode = demoMode;
        ProjectDto = projectDto;
        ProgramDto = programDto;
        SkipVideoData = skipVideoData;
    }

    public override async Task<OperationResult> Start()
    {
        using var scope = _serviceProvider.CreateScope();
        var physicalPathResolver = scope.ServiceProvider.GetRequiredService<IPhysicalPathResolver>();
        // The temporary-copy flag is handed to the converter together with the path. Unlike the
        // teletext export, this method deletes nothing itself.
        var (videoPath, isTempFile) = await ExternalStorageProvider.GetMediaPath(physicalPathResolver.ResolvePath(ProjectDto.VideoFile));
        var captionsToTextConverter = new CaptionsToTextConverter(videoPath, isTempFile, Channel, SkipVideoData, DemoMode ,_longRunningOperationsNotificator, ProjectId, Id, CancellationToken);
        var captions = await captionsToTextConverter.Convert();

        // The existing TTML is parsed and updated rather than replaced. The serialized result goes
        // back into the same ProgramDto object the caller passed in. This happens before
        // UpdateProgram, so the notification carries the new captions.
        var oldTtml = new TtmlWrapper(ProgramDto.Ttml);
        oldTtml.UpdateElements(captions);
        ProgramDto.Ttml = oldTtml.ToString();

        ProjectDto.Updated = DateTime.UtcNow;

        await _longRunningOperationsNotificator.UpdateProgram(ProgramDto);

        return new NonExportOperationResult(ProjectDto.Id, ProgramDto);
    }
}
