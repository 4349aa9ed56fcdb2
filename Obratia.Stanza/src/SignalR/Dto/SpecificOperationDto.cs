/*
 * Defines the fields that operation payloads share in an abstract base, plus one concrete form,
 * ExportTtmlDto, which adds TTML export parameters. Its second constructor copies an ExportTtml
 * operation field by field. It turns Status into its enum name and takes FileName from
 * FileNameFullWithoutExtension, keeping Extension as a separate field.
 */
using System;
using Obratia.Stanza.LongRunningOperations.Operations;
using Obratia.Stanza.Settings;

namespace Obratia.Stanza.SignalR.Dto
{
    public abstract class SpecificOperationDto
    {
        public Guid Id { get; set; }
        public string ProcessingHost { get; set; }
        public Guid ProjectId { get; set; }
        public string CallerId { get; set; }
        public string[] ProgramsNames { get; set; }
        public string Status { get; set; }
        public DateTime DateModified { get; set; }
        public bool Batch { get; set; }
        public bool Scheduled { get; set; }
        public string Error { get; set; }
        public OperationResult OperationResult { get; set; }
        /// <summary>
        /// Because the accessor is init, this can be set only in an object initializer or a
        /// constructor, including the derived ExportTtmlDto constructor; after that it cannot be
        /// changed.
        /// </summary>
        public ExportLocation ExportLocation { get; init; }
        public string WorkflowSettings { get; set; }
    }

    public class ExportTtmlDto : SpecificOperationDto
    {
        /// <summary>
        /// This property is computed and has no setter, so it always returns ExportTtml, however
        /// the object was created.
        /// </summary>
        public OperationType Type => OperationType.ExportTtml;
        public string ProjectName { get; set; }
        public string Ttml { get; set; }
        public int Profile { get; set; }
        public int TimeFormat { get; set; }
        public bool SetFramerate { get; set; }
        public double Framerate { get; set; }
        public bool SetAspectRatio { get; set; }
        public int ArNumerator { get; set; }
        public int ArDenominator { get; set; }
        public string Language { get; set; }
        public bool DemoMode { get; set; }
        public string FileName { get; set; }
        public string Extension { get; set; }
        public bool AllowOverlaps { get; set; }

        /// <summary>
        /// Leaves every property at its default, so the object can be filled through setters or an
        /// object initializer.
        /// </summary>
        public ExportTtmlDto() { }

        /// <summary>
        /// The base fields are assigned first, then the export-specific ones. ExportLocation is
        /// assigned inside this constructor, which its init accessor allows.
        /// </summary>
        public ExportTtmlDto(ExportTtml operation)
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

            ProjectName = operation.ProjectName;
            Ttml = operation.Ttml;
            Profile = operation.Profile;
            TimeFormat = operation.TimeFormat;
            SetFramerate = operation.SetFramerate;
            Framerate = operation.Framerate;
            SetAspectRatio = operation.SetAspectRatio;
            ArNumerator = operation.ArNumerator;
            ArDenominator = operation.ArDenominator;
            Language = operation.Language;
            DemoMode = operation.DemoMode;
            ExportLocation = operation.ExportLocation;
            FileName = operation.FileNameFullWithoutExtension;
            Extension = operation.Extension;
            WorkflowSettings = operation.WorkflowSettings;
            AllowOverlaps = operation.AllowOverlaps;
        }
    }
}
