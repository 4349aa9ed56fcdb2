/*
 * Aligns the caption paragraphs in a program's TTML to the speech in a media track, then writes
 * the resulting begin and end times and confidences back into that TTML. Start optionally loads a
 * timecode offset and frame rate, extracts the plain text of the selected paragraphs through
 * TokenizeInput, and runs a SpeechRunner with the normalized text. The runner streams JSON results
 * into ProcessRecognizerResult, which stores them and reports progress against the duration
 * supplied through UpdateDuration. Once the final result arrives, ProcessResults aligns them line
 * by line and pushes the updated program. Dispose removes the media file only when it was marked
 * temporary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Obratia.Stanza.AutoTimeStamp;
using Obratia.Stanza.Converters.Workflow;
using Obratia.Stanza.JobRunners;
using Obratia.Stanza.LongRunningOperations;
using Obratia.Stanza.SignalR.Dto;
using Obratia.Stanza.Ttml;
using Obratia.Soa.Media;
using Newtonsoft.Json;

namespace Obratia.Stanza.Converters
{
    public class AutoTimeStampConverter : IDisposable
    {
        private readonly ILongRunningOperationsNotificator _longRunningOperationsNotificator;
        private readonly ILogger<AutoTimeStampConverter> _logger;
        private readonly ProjectFullDto _projectDto;
        private readonly ProgramDto _programDto;
        private readonly Guid _operationId;
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Assigned only in Start when _isOffsetted is true; while it stays null, ProcessResults
        /// adds no offset.
        /// </summary>
        private TimeCode _timecodeOffset;
        /// <summary>
        /// A null collection means every paragraph is selected, both here and in ProcessResults.
        /// </summary>
        private readonly IEnumerable<ParagraphId> _selectedCaptionIds;
        private SpeechRunner _recognizer;
        /// <summary>
        /// Raw JSON result strings in arrival order; Start creates a new list for each run, and
        /// ProcessRecognizerResult fills it.
        /// </summary>
        private List<string> _results;
        private readonly string _language;
        private readonly int _track;
        private readonly string _videoFile;
        private readonly bool _isTempFile;
        private readonly ICollection<int> _selectedChannels;
        double _frameRate = 29.97;
        /// <summary>
        /// Set by the recognizer through UpdateDuration and used as the divisor for progress
        /// percentages.
        /// </summary>
        private float _duration;
        private readonly bool _isOffsetted;
        private readonly DibProperties _dibProperties;

        public AutoTimeStampConverter(ILogger<AutoTimeStampConverter> logger, DibProperties dibProperties,
            ProjectFullDto projectDto, Guid operationId, ProgramDto programDto,
            string videoFile,
            ILongRunningOperationsNotificator longRunningOperationsNotificator, int trackNumber,
            ICollection<int> selectedChannels,
            IEnumerable<ParagraphId> selectedCaptionIds, string language, bool isOffsetted, bool isTempFile,
            CancellationToken cancellationToken)
        {
            _logger = logger;
            _projectDto = projectDto;
            _operationId = operationId;
            _programDto = programDto;
            _longRunningOperationsNotificator = longRunningOperationsNotificator;
            _cancellationToken = cancellationToken;
            _selectedCaptionIds = selectedCaptionIds;
            _language = language;
            _track = trackNumber;
            _videoFile = videoFile;
            _isTempFile = isTempFile;
            _selectedChannels = selectedChannels;
            _isOffsetted = isOffsetted;
            _dibProperties = dibProperties;
        }

        private bool IsTimecodeDropFrame(double frameRate, string stringTimecode)
        {
            // Check the framerate value
            bool isStringTimecodeDf = Math.Floor(frameRate) == 29 || Math.Floor(frameRate) == 59;

            // Check the already existed timecode
            isStringTimecodeDf &= stringTimecode.Contains("DF") && !stringTimecode.Contains("NDF") || stringTimecode.Contains(';');

            return isStringTimecodeDf;
        }


        async Task ProcessResults(Token[] tokens, string[] lines, List<string> results)
        {
            // Aligner yields arrays parallel to lines; an entry can be null, and the matching
            // paragraph then keeps its old value.
            var (begins, ends, confidences) = Aligner.ProcessResults(tokens, lines, lines.Length, results);

            if (_programDto == null)
            {
                return;
            }

            var ttml = new TtmlWrapper(_programDto.Ttml);
            var paragraphs = ttml.ParagraphWrappers.ToArray();
            // The same selection filter as TokenizeInput, so j walks the selected paragraphs in
            // the same order as lines; a count mismatch would misassign times.
            var selectedParagraphsCount = paragraphs.Count(p => _selectedCaptionIds == null || _selectedCaptionIds.Contains(p.Id));
            if (selectedParagraphsCount != lines.Length)
            {
                throw new Exception("ATS result count doesn't match");
            }

            // The offset is added to every aligned time; for example, an offset of 3600 s and an
            // aligned begin of 12.5 give 3612.5.
            var timeCodeToSeconds = _timecodeOffset != null ? (float)_timecodeOffset.TotalSeconds() : 0;
            var j = 0;
            foreach (var paragraph in paragraphs)
            {
                if (_selectedCaptionIds != null && !_selectedCaptionIds.Contains(paragraph.Id))
                {
                    continue;
                }

                // Times are applied only when both ends are known; confidence is applied
                // independently.
                if (begins[j] != null && ends[j] != null)
                {
                    paragraph.Begin = begins[j] + timeCodeToSeconds;
                    paragraph.End = ends[j] + timeCodeToSeconds;
                }

                if (confidences[j] != null)
                {
                    paragraph.Confidence = (float)confidences[j];
                }

                j++;
            }


            // Serializes the edited wrapper back into the DTO so that UpdateProgram sends the new
            // timings.
            _programDto.Ttml = ttml.ToString();
            if (_projectDto != null)
            {
                _projectDto.Updated = DateTime.UtcNow;
            }

            await _longRunningOperationsNotificator.UpdateProgram(_programDto);
        }

        (Token[] tokens, string[] lines, string normalizedText) TokenizeInput()
        {
            var ttml = new TtmlWrapper(_programDto.Ttml);
            var paragraphs = ttml.ParagraphWrappers.ToArray();

            var lines = paragraphs.Where(p => _selectedCaptionIds == null || _selectedCaptionIds.Contains(p.Id))
                .Select(p => p.XElement.GetPlainText()).ToList();
            // With no selected paragraphs, Start fails here before any recognition begins.
            if (lines.Count == 0)
            {
                throw new Exception("Error processing text paragraphs");
            }

            var linesArray = lines.ToArray();
            // The tokens are kept for alignment in ProcessResults; the normalized text goes to the
            // recognizer.
            var (tokens, normalizedText) = Aligner.ProcessInput(linesArray);
            return (tokens, linesArray, normalizedText);
        }

        public void UpdateDuration(float duration)
        {
            _duration = duration;
        }

        void ProcessRecognizerResult(string result)
        {
            // Every non-empty result is stored before parsing, so a progress failure never drops
            // it from alignment.
            if (!string.IsNullOrEmpty(result))
            {
                _results.Add(result);
                try
                {
                    dynamic jResult = JsonConvert.DeserializeObject(result);
                    if (jResult?.result == null)
                    {
                        return;
                    }

                    // Progress is the last word's end over the duration; for example, end 30 with
                    // duration 120 gives 25. Any parse or reporting exception is swallowed by the
                    // empty catch.
                    float end = (float)jResult.result?.Last.end.Value; // may throw an exception if no results
                    var progress = 100 * end / _duration;
                    // Reported twice: once on the project's file-updates channel and once against
                    // the operation id alone.
                    _longRunningOperationsNotificator.ReportOperationProgress("auto_time_stamp", progress, _operationId,
                        $"file-updates-{_projectDto.Id}");
                    _longRunningOperationsNotificator.ReportOperationProgress(progress, _operationId);
                }
                catch (Exception)
                {
                }
            }
        }

        public async Task Start()
        {
            // Loaded before tokenizing so that ProcessResults can apply the offset.
            if (_isOffsetted)
            {
                (_timecodeOffset, _frameRate) = await _dibProperties.GetProjectTimeCodeOffset(_projectDto);
            }

            var (tokens, lines, normalizedText) = TokenizeInput();
            _recognizer = new SpeechRunner("Ats");
            _results = new List<string>();
            try
            {
                await _recognizer.Start(ProcessRecognizerResult, null, UpdateDuration, null, _videoFile, _track,
                    _selectedChannels, normalizedText,
                    _cancellationToken, _language);
                // Waits for the recognizer to finish; the cancellation check that follows stops a
                // cancelled run from writing alignments.
                await _recognizer.GetFinalResult(_cancellationToken);
                _cancellationToken.ThrowIfCancellationRequested();
                await ProcessResults(tokens, lines, _results);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.StackTrace);
                throw;
            }
        }

        public void Dispose()
        {
            // Deletion failures are logged and not thrown, so disposing never raises.
            if (_isTempFile)
            {
                try
                {
                    File.Delete(_videoFile);
                }
                catch (Exception)
                {
                    Console.Error.WriteLine("unable to delete temp file '" + _videoFile);
                }
            }
        }
    }
}
