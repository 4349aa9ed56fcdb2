/*
 * Defines the AutoTimeStamp operation, which times captions against a program's video. It is not
 * an export. Start opens a DI scope and resolves the logger, settings and path resolver from it.
 * It then maps the stored video path to a local media path and runs an AutoTimeStampConverter with
 * the selected channels, captions, language and track. It returns a non-export result for the
 * project and program.
 */
using Obratia.Stanza.Converters;
using Obratia.Stanza.Converters.Workflow;
using Obratia.Stanza.SignalR.Dto;
using Obratia.Stanza.Ttml;

namespace Obratia.Stanza.LongRunningOperations.Operations
{
    public class AutoTimeStamp : Operation
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILongRunningOperationsNotificator _longRunningOperationsNotificator;

        public Guid ProgramId { get; init; }
        public IEnumerable<int> SelectedChannels { get; init; }
        public IEnumerable<ParagraphId> SelectedCaptionIds { get; init; }
        public bool IsOffsetted { get; init; }
        public string Language { get; init; }
        public int Track { get; init; }
        public ProgramDto ProgramDto { get; init; }
        public ProjectFullDto ProjectDto { get; init; }
        public string VideoFile { get; init; }

        public override OperationType Type => OperationType.AutoTimeStamp;
        public override bool IsExportOperation => false;

        public AutoTimeStamp(
            Guid? operationId,
            Guid projectId,
            Guid programId,
            string programName,
            IServiceProvider serviceProvider, 
            string videoFile,
            ILongRunningOperationsNotificator longRunningOperationsNotificator,
            IEnumerable<int> selectedChannels,
            IEnumerable<ParagraphId> selectedCaptionIds,
            string language,
            bool isOffsetted,
            string callerId,
            int trackNumber,
            ProjectFullDto projectDto,
            ProgramDto programDto)
            : base(projectId, callerId, String.Empty, false, operationId)
        {
            ProgramId = programId;
            _serviceProvider = serviceProvider;
            _longRunningOperationsNotificator = longRunningOperationsNotificator;
            SelectedChannels = selectedChannels;
            SelectedCaptionIds = selectedCaptionIds;
            Language = language;
            IsOffsetted = isOffsetted;
            // ProgramsNames holds one entry, the program this run times.
            ProgramsNames = [programName];
            Track = trackNumber;
            ProjectDto = projectDto;
            ProgramDto = programDto;
            VideoFile = videoFile;
        }

        public override async Task<OperationResult> Start()
        {
            // Scoped services live only for this run; the scope is disposed when Start returns or
            // throws.
            using var scope = _serviceProvider.CreateScope();
            var logger = scope.ServiceProvider.GetRequiredService<ILogger<AutoTimeStampConverter>>();
            var dibProperties = scope.ServiceProvider.GetRequiredService<DibProperties>();
            var physPathResolver = scope.ServiceProvider.GetRequiredService<Obratia.Glimpse.Core.IPhysicalPathResolver>();
            
            // VideoFile is first resolved to a physical path; GetMediaPath then returns a usable
            // local path and whether it is a temporary copy.
            var (videoFile, isTempAsset) = await ExternalStorageProvider.GetMediaPath(physPathResolver.ResolvePath(VideoFile));
             
            // Unlike the export operations, this one does not delete the temporary copy itself;
            // the isTempAsset flag is handed to the converter, which is disposed at the end of
            // Start.
            using var converter = new AutoTimeStampConverter(
                logger,
                dibProperties,
                ProjectDto, 
                Id,
                ProgramDto, 
                videoFile,
                _longRunningOperationsNotificator,
                Track, 
                SelectedChannels.ToArray(), 
                SelectedCaptionIds, 
                Language,
                IsOffsetted,
                isTempAsset,
                CancellationToken);
            
            await converter.Start();
            // The result carries the project id and the program DTO rather than a file.
            return new NonExportOperationResult(ProjectDto.Id, ProgramDto);
        }
    }
}
