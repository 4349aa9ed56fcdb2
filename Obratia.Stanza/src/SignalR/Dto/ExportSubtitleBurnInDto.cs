/*
 * Builds an immutable snapshot of a subtitle burn-in job for web clients. Besides the shared job
 * fields, it carries the source video path, one TTML string, the output size, format and bitrate,
 * and an offset. The mapping constructor copies every value straight across with no unit
 * conversion, so the DTO reports the same numbers the operation holds.
 */
using System.ComponentModel;
using Obratia.Glimpse.Core;
using Obratia.Stanza.LongRunningOperations.Operations;

namespace Obratia.Stanza.SignalR.Dto
{
    public class ExportSubtitleBurnInDto : SpecificOperationDto
    {
        /// <summary>
        /// Get-only, so Type is always ExportSubtitleBurnIn.
        /// </summary>
        [DefaultValue(OperationType.ExportSubtitleBurnIn)]
        public OperationType Type => OperationType.ExportSubtitleBurnIn;
        public string ProjectName { get; init; }
        public GlimPath SourceVideo { get; init; }
        public string Ttml { get; init; }
        /// <summary>
        /// Width of the video
        /// </summary>
        public int Width { get; init; }
        /// <summary>
        /// Height of the video
        /// </summary>
        public int Height { get; init; }
        /// <summary>
        /// Format of the output video
        /// </summary>
        public string Format { get; init; }
        /// <summary>
        /// Bitrate in kbps
        /// </summary>
        public int Bitrate { get; init; }
        /// <summary>
        /// Time offset in seconds subtitles should be put
        /// </summary>
        public double Offset { get; init; }
        public bool DemoMode { get; init; }
        public string FileName { get; init; }

        public ExportSubtitleBurnInDto()
        {
        }

        public ExportSubtitleBurnInDto(ExportSubtitleBurnIn operation)
        {
            Id = operation.Id;
            ProcessingHost = operation.ProcessingHost;
            ProjectId = operation.ProjectId;
            CallerId = operation.CallerId;
            ProgramsNames = operation.ProgramsNames;
            Status = operation.Status.ToString();
            DateModified = operation.DateModified;
            Batch = operation.Batch;
            Scheduled = operation.Scheduled;
            Error = operation.Error;
            OperationResult = operation.OperationResult;
            ExportLocation = operation.ExportLocation;
            ProjectName = operation.ProjectName;
            SourceVideo = operation.SourceVideo;
            Ttml = operation.Ttml;
            // Width and Height are plain ints copied as given; this class does not check them, so
            // a zero stays zero.
            Width = operation.Width;
            Height = operation.Height;
            Format = operation.Format;
            // Copied as is in kbps: a value of 8000 means 8 Mbps and is not rescaled here.
            Bitrate = operation.Bitrate;
            // Kept in seconds as a double, so 12.5 means twelve and a half seconds; no conversion
            // to frames takes place.
            Offset = operation.Offset;
            DemoMode = operation.DemoMode;
            FileName = operation.FileNameFullWithoutExtension;
            WorkflowSettings = operation.WorkflowSettings;
        }
    }
}
