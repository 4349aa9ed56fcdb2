/*
 * Runs a local speech recognizer over one track of a media file and turns its streamed JSON
 * results into timed caption paragraphs, which are pushed to clients in batches. Start builds a
 * SpeechRunner and a TtsResultFormatter and passes ProcessRecognizerResult as the result callback.
 * That method holds one result back so it can merge repeated non-verbal cues and drop blocked or
 * repeated output, then spreads each accepted result's time over its words and hands them to the
 * formatter. The formatter calls back into AddParagraph, which builds TTML paragraphs in a shared
 * wrapper that is cleared after each batch of ten is sent. When recognition ends, Start flushes
 * the held result, drains the formatter and sends the remainder as the final update, and Dispose
 * deletes the input file when it is temporary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Obratia.Soa.Media;
using Obratia.Stanza.Converters.Workflow;
using Obratia.Stanza.JobRunners;
using Obratia.Stanza.LongRunningOperations;
using Obratia.Stanza.Persistence;

using Obratia.Stanza.SignalR.Dto;
using Obratia.Stanza.Ttml;
using Obratia.Stanza.Validation.Rules;

namespace Obratia.Stanza.Converters
{
    /// <summary>
    /// The fields below carry state across recognizer callbacks within a run, such as the held
    /// result, the last word end time and the paragraph counter.
    /// </summary>
    public class LocalSpeechToTextConverter : IDisposable
    {
        private readonly ILongRunningOperationsNotificator _longRunningOperationsNotificator;
        private readonly ILogger<LocalSpeechToTextConverter> _logger;
        private readonly ProjectFullDto? _projectDto;
        private readonly ProgramDto _programDto;
        private readonly Guid _operationId;
        private readonly System.Threading.CancellationToken _cancellationToken;
        /// <summary>
        /// Set by Start only when offsetting is requested; AddParagraph adds its seconds to
        /// paragraph times when it is present.
        /// </summary>
        private TimeCode? _timecodeOffset;
        private readonly IEnumerable<ParagraphId>? _selectedCaptionIds;
        private SpeechRunner? _recognizer;
        private readonly string? _language;
        /// <summary>
        /// Default frame rate, replaced by the project's rate when Start loads a time code offset.
        /// </summary>
        private double _frameRate = 29.97;
        private readonly int _track;
        private readonly string _videoFile;
        private readonly bool _isTempFile;
        private readonly ICollection<int> _selectedChannels;
        /// <summary>
        /// Media length from the recognizer's duration callback, in the same units as result end
        /// times; percentages are reported only while it is above zero.
        /// </summary>
        private float _duration;
        /// <summary>
        /// Stays true until the first batch notification is sent, and is passed with each
        /// notification.
        /// </summary>
        private bool _firstResult = true;
        /// <summary>
        /// Chain of append notifications: each new one is issued after the previous one, and Start
        /// awaits the last before the final update.
        /// </summary>
        private Task _appendTask = Task.CompletedTask;
        private TtsResultFormatter? _ttsResultFormatter;
        private bool _isOffsetted = false;
        private string? _model;
        private bool _translate;
        private string? _prompt;
        private bool _refineTiming;
        /// <summary>
        /// End time of the last word handed to the formatter; later results never start before it,
        /// so word times stay non-decreasing.
        /// </summary>
        private float _last;
        private bool _demoMode;
        /// <summary>
        /// The one recognizer result held back, as parsed JSON, until the next result shows whether
        /// it should be merged or released.
        /// </summary>
        private object? _cachedResult;
        /// <summary>
        /// Last result seen, compared with the next one in IsHallucinationResult to spot a repeated
        /// line.
        /// </summary>
        private dynamic? _previousResult;
        private readonly DibProperties _dibProperties;
        /// <summary>
        /// Count of paragraphs added; every tenth triggers a batch notification.
        /// </summary>
        private int _paragraphUpdate;
        private readonly bool _useGpu;
        private TtmlWrapper? _ttml = null;
        private readonly double? _markInTime;
        private readonly double? _markOutTime;
        /// <summary>
        /// Music words in several languages; IsMusicResult applies it only to text inside brackets
        /// or parentheses.
        /// </summary>
        private static Regex MusicWords = new Regex(@"(♪|music|música|musique|musik|muziek|muzyka|音楽|BGM|音乐|音樂|مُوسِيقَى|hudba|μουσική|음악|musiikki|ดนตรี|संगीत)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Energy threshold below which a result counts as silent: it is dropped as a
        /// hallucination, and is not merged as a repeated non-verbal cue.
        /// </summary>
        private static float _minEnergy = 0.0001F;
        /// <summary>
        /// Matches silence markers such as "[silence]", "(no audio)" or "[audio out]".
        /// </summary>
        private static Regex silence = new Regex(@"[([*][ ]*(silence|silent|silenzio|blank|no|audio)[ _]?(audio|out)?[ ]*[)\]*]", RegexOptions.IgnoreCase);
        private static Regex copyright = new Regex(@"^((©|copyright|\(c\)).(company|co|llc|ltd|inc|corp|gmbh|kk)[.]?)?(all rights reserved[.]?)?$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Channel promotion phrases; IsBlockedResult drops them only when confidence or energy is
        /// low.
        /// </summary>
        private static Regex subscribe = new Regex(@"(like and subscribe|subscribe [\w]+ channel)", RegexOptions.IgnoreCase);
        private readonly string? _normalizeMusic;
        private readonly NormalizeNonVerbal? _normalizeNonVerbal;

        /// <summary>
        /// Word separators for TokenizeText; empty entries are removed, so repeated spaces yield no
        /// empty words.
        /// </summary>
        private readonly char[] SPLIT_DELIMITERS = { ' ', '\n' };
        /// <summary>
        /// Zero-width split point after Japanese sentence punctuation and the closing quote, so the
        /// mark stays on the preceding token.
        /// </summary>
        private static Regex SPLIT_AND_KEEP_DELIMITERS = new Regex(@"(?<=[。！？、」])");

        /// <summary>
        /// Copies the settings and, before returning, empties the program's TTML by blocking on the
        /// removal, so each batch sent later carries only newly recognized paragraphs.
        /// </summary>
        public LocalSpeechToTextConverter(ILogger<LocalSpeechToTextConverter> logger,
            DibProperties dibProperties,
            ProjectFullDto? projectDto,
            Guid operationId,
            ProgramDto programDto,
            bool demoMode,
            string videoFile,
            ILongRunningOperationsNotificator longRunningOperationsNotificator,
            int trackNumber,
            ICollection<int> selectedChannels,
            IEnumerable<ParagraphId>? selectedCaptionIds,
            string? language,
            bool isOffsetted,
            string? model,
            bool translate,
            string? prompt,
            bool refineTiming,
            bool isTempFile,
            bool useGpu,
            double? markInTime,
            double? markOutTime,
            string? normalizeMusic,
            NormalizeNonVerbal? normalizeNonVerbal,
            System.Threading.CancellationToken cancellationToken)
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
            _model = model;
            _translate = translate;
            _prompt = prompt;
            _refineTiming = refineTiming;
            _demoMode = demoMode;
            _cachedResult = null;
            _dibProperties = dibProperties;
            _useGpu = useGpu;
            _markInTime = markInTime;
            _markOutTime = markOutTime;
            _normalizeMusic = normalizeMusic;
            _normalizeNonVerbal = normalizeNonVerbal;
            _ttml = new(_programDto.Ttml);
            Task.Run(async () =>
            {
                // remove all paragraphs
                await _ttml.BatchRemoveParagraph(_ttml.ParagraphWrappers.Select((PElementWrapper pw) => pw.Id));
            }).Wait();

        }

        /// <summary>
        /// True only for 29.x or 59.x frame rates whose time code is marked drop frame, by a
        /// semicolon or by "DF" that is not part of "NDF"; e.g. 29.97 with "01:00:00;00" gives
        /// true, while 25 never does.
        /// </summary>
        private bool IsTimecodeDropFrame(double frameRate, string stringTimecode)
        {
            return (Math.Floor(frameRate) == 29 || Math.Floor(frameRate) == 59) && ((stringTimecode.Contains("DF") && !stringTimecode.Contains("NDF")) || stringTimecode.Contains(';'));
        }

        /// <summary>
        /// Recognizer callback that records the media duration used to turn result end times into a
        /// percentage.
        /// </summary>
        public void UpdateDuration(float duration)
        {
            _duration = duration;
        }

        float percentComplete = 0;
        /// <summary>
        /// Reports audio extraction progress only when the value rises, so repeated or lower values
        /// from the recognizer are not resent.
        /// </summary>
        private async void UpdateProgress(int current)
        {
            if (percentComplete < current)
            {
                percentComplete = current;
                await _longRunningOperationsNotificator.ReportOperationProgress("extract_audio", current, _operationId, $"file-updates-{_projectDto.Id}");
            }
        }

        int downloadComplete = 0;
        /// <summary>
        /// Same rising-only rule as UpdateProgress, for the download stage.
        /// </summary>
        private async void UpdateDownloadProgress(int current)
        {
            if (downloadComplete < current)
            {
                downloadComplete = current;
                await _longRunningOperationsNotificator.ReportOperationProgress("download_progress", current, _operationId, $"file-updates-{_projectDto.Id}");
            }
        }

        /// <summary>
        /// Word-wraps plain text to maxLineLength by placing it in a temporary TTML p element, then
        /// reads the wrapped lines back as strings.
        /// </summary>
        private string[] PackWordsIntoLines(string text, int maxLineLength)
        {
            var p = new System.Xml.Linq.XElement(TtmlNamespaces.Ttml + "p", text);

            p = TTMLFormatting.WordWrap(p, maxLineLength);

            return TTMLFormatting.GetPlainTextLines(p);
        }

        /// <summary>
        /// Logistic curve that returns 0.5 at center and approaches 0 or 1 with steepness k; e.g.
        /// with k 10 and center 0.6, an input of 0.8 gives about 0.88.
        /// </summary>
        private double SCurve(double x, double k, double center)
        {
            return 1.0 / (1.0 + Math.Exp(-k * (x - center)));
        }

        /// <summary>
        /// Checks the text field of a parsed result; a null result is never non-verbal.
        /// </summary>
        private bool IsNonVerbalResult(dynamic result)
        {
            // == [NON_VERBAL]
            if (result == null) return false;
            string text = (string)result.text;
            return IsNonVerbalString(text);
        }

        /// <summary>
        /// After trimming, text counts as non-verbal when it opens and closes with the same kind of
        /// marker: brackets, parentheses, music notes or asterisks. A lone "♪" also counts, because
        /// it both starts and ends with the note.
        /// </summary>
        private bool IsNonVerbalString(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;

            text = text.Trim();

            // [AUDIO OUT]
            if (text.StartsWith('[') && text.EndsWith(']')) return true;

            // (AUDIO OUT)
            if (text.StartsWith('(') && text.EndsWith(')')) return true;

            // ♪
            if (text.StartsWith('♪') && text.EndsWith('♪')) return true;

            // *MUSIC*
            if (text.StartsWith('*') && text.EndsWith('*')) return true;

            return false;
        }

        /// <summary>
        /// Music is either a bracketed or parenthesized cue containing a music word, e.g. "[upbeat
        /// music]", or note-wrapped text; "*music*" and "(applause)" are not music here.
        /// </summary>
        private bool IsMusicResult(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;

            text = text.Trim();

            // [NON_VERBAL]
            // (NON_VERBAL)
            if ((text.StartsWith('[') && text.EndsWith(']'))
                || (text.StartsWith('(') && text.EndsWith(')')))
            {
                // Strips only the outer pair before matching, so the regex sees the cue's words.
                text = text[1..(text.Length - 1)];
                if (MusicWords.IsMatch(text)) return true;
            }

            // ♪
            if (text.StartsWith('♪') && text.EndsWith('♪')) return true;

            return false;
        }

        /// <summary>
        /// Replaces any music cue with the configured text when one is set, and otherwise keeps it.
        /// </summary>
        private string NormalizeMusicText(string text)
        {
            if (_normalizeMusic != null) return _normalizeMusic;
            return text;
        }

        /// <summary>
        /// Applies the configured style to a cue that IsNonVerbalString accepted. Default or unset
        /// keeps it, Remove empties it, and the bracket styles swap the outer pair, e.g. "(laughs)"
        /// becomes "[laughs]"; any other value leaves the bare words.
        /// </summary>
        private string NormalizeNonVerbalText(string text)
        {
            if (!_normalizeNonVerbal.HasValue || _normalizeNonVerbal == NormalizeNonVerbal.Default) return text;

            if (_normalizeNonVerbal == NormalizeNonVerbal.Remove) return string.Empty;

            // Drops the first and last character, which are the cue's outer marker pair.
            text = text.Trim().Substring(1, text.Length - 2).Trim();

            if (_normalizeNonVerbal == NormalizeNonVerbal.Parentheses) return "(" + text + ")";
            if (_normalizeNonVerbal == NormalizeNonVerbal.SquareBrackets) return "[" + text + "]";

            return text;
        }

        /// <summary>
        /// Two results form one repeated cue when both are non-verbal and either both are music,
        /// whatever their wording, or their text is identical and the second is not silent; a
        /// missing energy does not block the merge.
        /// </summary>
        private bool IsRepeatedNonVerbalResult(dynamic result1, dynamic result2)
        {
            // == [NON_VERBAL]
            if (!IsNonVerbalResult(result1) || !IsNonVerbalResult(result2)) return false;

            string text1 = result1?.text;
            string text2 = result2?.text;

            if (IsMusicResult(text1) && IsMusicResult(text2)) return true;

            if (text1 != text2) return false;

            if (result2.energy?.Value < _minEnergy) return false;

            return true;
        }

        /// <summary>
        /// Flags result2 as spurious when its energy is below _minEnergy, even with no previous
        /// result, or when it repeats result1's verbal text with nearly the same length. For
        /// example, "Thank you." at 3.00–4.50 and then at 10.00–11.51 differs by 0.01 s in length
        /// and is flagged.
        /// </summary>
        private bool IsHallucinationResult(dynamic result1, dynamic result2)
        {
            if (result2 == null) return false;

            // low energy
            float? energy = (float?)result2.energy?.Value;
            if (energy != null && energy < _minEnergy)
            {
                Console.WriteLine($"low energy: {result2}");
                return true;
            }

            // skip if either result is non-verbal sound
            if (result1 == null) return false;
            // Cues are handled by the merge in ProcessRecognizerResult, so they are never flagged
            // here.
            if (IsNonVerbalResult(result1) || IsNonVerbalResult(result2)) return false;

            string? text1 = (string)result1.text;
            string? text2 = (string)result2.text;

            // skip if text is different
            if (text1?.Trim() != text2?.Trim()) return false;

            // flag if both have similar duration
            double start1 = (double)(result1?.start?.Value ?? 0.0d);
            double start2 = (double)(result2?.start?.Value ?? 0.0d);
            double end1 = (double)(result1?.end?.Value ?? 0.0d);
            double end2 = (double)(result2?.end?.Value ?? 0.0d);
            double duration1 = end1 - start1;
            double duration2 = end2 - start2;
            // Tolerance of 0.02 on the difference between the two durations.
            if (Math.Abs(duration2 - duration1) <= 0.02)
            {
                return true;
            }
            return false;
        }

        private bool IsBlockedResult(dynamic result)
        {
            string text = (string)result?.text?.Value?.Trim();
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            if (silence.IsMatch(text))
            {
                Console.WriteLine($"skip silence: {text}");
                return true;
            }
            if (copyright.IsMatch(text))
            {
                Console.WriteLine($"skip copyright: {text}");
                return true;
            }
            if (subscribe.IsMatch(text))
            {
                dynamic confidence = result.confidence?.Value ?? 0;
                dynamic energy = result.energy?.Value ?? 0;
                if (confidence < 0.8 || energy < 0.01)
                {
                    Console.WriteLine($"skip subscribe: {text}");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sends the conversion percentage on the project's update channel and as the operation's
        /// general progress; neither call is awaited.
        /// </summary>
        private void UpdateClientProgress(float progress)
        {
            _longRunningOperationsNotificator.ReportOperationProgress("converting_speech", progress, _operationId, $"file-updates-{_projectDto.Id}");
            _longRunningOperationsNotificator.ReportOperationProgress(progress, _operationId);
        }

        /// <summary>
        /// Entry used as the recognizer callback, so each result goes through the hold-back and
        /// filtering steps.
        /// </summary>
        private void ProcessRecognizerResult(string result)
        {
            ProcessRecognizerResult(result, false);
        }

        /// <summary>
        /// Handles one JSON result with a one-result delay. A normal call only filters the result
        /// and holds it in _cachedResult, while the held result is replayed with processImmediately
        /// set, which skips the filters and turns it into timed words. The delay lets the next
        /// result extend the held end time, or merge into it, before it is written.
        /// </summary>
        private void ProcessRecognizerResult(string result, bool processImmediately)
        {
            if (_cancellationToken.IsCancellationRequested)
            {
                return;
            }
            if (String.IsNullOrEmpty(result))
            {
                return;
            }

            dynamic response = JsonConvert.DeserializeObject(result);
            float recognizerProgress = (float)response?.start?.Value;
            string? text = response?.text;
            if (text != null) text = text?.Trim();

            dynamic decision = _cachedResult;
            if (decision != null)
            {
                float decisionEnd = (float)decision.end.Value;
                // If the new result starts less than a second after the held one ends, the held
                // end is stretched to meet it; e.g. a held end of 4.20 and a new start of 4.80
                // gives an end of 4.80, while larger gaps are kept.
                float gap = recognizerProgress;
                if (gap > decisionEnd && (gap - decisionEnd) < 1.0f)
                {
                    _logger.LogDebug("close gap: adjusting prev end time from {old:F3} to {new:F3}", decisionEnd, gap);
                    decision.end = gap;
                }
            }

            // A repeated cue is folded into the held result by widening its span to cover both,
            // and the new result is not kept on its own.
            if (IsRepeatedNonVerbalResult(decision, response))
            {
                decision.start = Math.Min((double)decision.start.Value, (double)response.start.Value);
                decision.end = Math.Max((double)decision.end.Value, (double)response.end.Value);

                if (_duration > 0)
                {
                    float percent = 100.0F;
                    // Progress is 100 times the result's end over the duration, e.g. end 30 of 120
                    // gives 25.
                    var frameRate = percent * (float)response.end.Value / _duration;
                    UpdateClientProgress(frameRate);
                }
                _previousResult = response;
                return;
            }

            // Any other result first releases the held one; _cachedResult is cleared before the
            // replay, so the nested call sees no held result.
            if (_cachedResult != null)
            {
                string x = JsonConvert.SerializeObject(_cachedResult);
                _cachedResult = null;
                ProcessRecognizerResult(x, true);
            }
            // Empty text is dropped after the release, and progress is reported as 0.
            if (String.IsNullOrEmpty(text))
            {
                UpdateClientProgress(0);
                return;
            }

            // Filters apply only to new results; a replayed result already passed them when it was
            // held.
            if (IsBlockedResult(response) && !processImmediately)
            {
                if (_duration > 0)
                {
                    float percent = 100.0F;
                    var frameRate = percent * (float)response.end.Value / _duration;
                    UpdateClientProgress(frameRate);
                }
                return;
            }
            if (IsHallucinationResult(_previousResult, response) && !processImmediately)
            {
                if (_duration > 0)
                {
                    float percent = 100.0F;
                    var frameRate = percent * (float)response.end.Value / _duration;
                    UpdateClientProgress(frameRate);
                }
                return;
            }
            // A new result that passed the filters becomes the held one and is written on the next
            // release.
            if (processImmediately == false)
            {
                _cachedResult = response;

                if (_duration > 0)
                {
                    float percent = 100.0F;
                    var frameRate = percent * (float)response.end.Value / _duration;
                    UpdateClientProgress(frameRate);
                }
                _previousResult = response;
                return;
            }

            _previousResult = response;

            if (IsMusicResult(text))
            {
                text = NormalizeMusicText(text);
            }
            else if (IsNonVerbalString(text))
            {
                text = NormalizeNonVerbalText(text);
            }

            // Second pass: a cue restyled into brackets can now read as music, e.g. "*music*" with
            // square brackets becomes "[music]" and then gets the music text.
            if (IsMusicResult(text))
            {
                text = NormalizeMusicText(text);
            }
            else if (IsNonVerbalString(text))
            {
                text = NormalizeNonVerbalText(text);
            }

            var words = TokenizeText(text, _language);

            // Never starts before the last word already placed, so overlapping results do not move
            // time backwards.
            float start = recognizerProgress;
            if (start <= _last)
            {
                start = _last;
            }
            float end = (float)response.end.Value;
            float duration = end - start;
            // Results that end at or before that point are dropped.
            if (duration <= 0)
            {
                _logger.LogDebug("skipping text='{text}' duration={duration}", text, duration);
                return;
            }

            // Time is shared by character count: e.g. 2 s over "hello world" (10 letters) gives
            // 0.2 s per letter and 1 s per word; each word is capped at 10 s below.
            float totalLength = words.Sum(word => word.Length);
            float frameDuration = duration / totalLength;
            // Maps recognizer confidence through SCurve, so 0.6 becomes 0.5 and values above or
            // below it are pushed apart.
            float confidence = (float)SCurve((double)response.confidence.Value, 10.0, 0.6);

            // The formatter's last buffered line is re-wrapped together with the new text, so
            // wrapping accounts for words already there. Those leading words are counted so the
            // loop skips them instead of adding them again.
            string[] buffer = _ttsResultFormatter.Buffer.Split('\n');
            string lastLine = buffer.Length > 0 ? buffer[buffer.Length - 1] : "";
            var wordsInLineAlready = new List<string>(TokenizeText(lastLine, _language));

            var linesOfText = PackWordsIntoLines(lastLine + (lastLine.Length > 0 && !lastLine.EndsWith("\n") ? " " : "") + text, _ttsResultFormatter.MaxLineLength);
            for (var lineNo = 0; lineNo < linesOfText.Length; lineNo++)
            {
                var line = linesOfText[lineNo];
                var wordTokens = TokenizeText(line, _language);
                foreach (string word in wordTokens)
                {
                    if (wordsInLineAlready.Count > 0)
                    {
                        wordsInLineAlready.RemoveAt(0);
                        continue;
                    }

                    float wordDuration = Math.Min(frameDuration * word.Length, 10f);

                    var outputWord = word;
                    // In demo mode, a word of four or more characters has a 1 in 19 chance, since
                    // Next(1, 20) returns 1 to 19, of having its first four characters replaced
                    // with DEMO.
                    if (_demoMode && word.Length >= 4)
                    {
                        var i = Random.Shared.Next(1, 20);
                        if (i == 1)
                        {
                            outputWord = "DEMO" + word[4..];
                        }
                    }

                    _ttsResultFormatter.AddWord(start, start + wordDuration, outputWord, confidence);

                    // The next word starts where this one ends, and _last follows the furthest
                    // end.
                    start += wordDuration;
                    if (start > _last)
                    {
                        _last = start;
                    }
                }

                // Each wrapped line is closed in the formatter after its words.
                _ttsResultFormatter.LineBreak();
            }

            // Text ending in a closing cue marker or the Japanese closing quote makes the
            // formatter emit at once.
            var lastChar = text.Length > 0 ? text[^1] : '\0';
            switch (lastChar)
            {
                case ')':
                case ']':
                case '♪':
                case '」':
                    _ttsResultFormatter.Emit();
                    break;
                default:
                    break;
            }

            // Progress errors are ignored, so a failed report cannot stop the conversion.
            try
            {
                if (_duration > 0)
                {
                    var frameRate = 100.0f * (float)end / _duration;
                    UpdateClientProgress(frameRate);
                }
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Formatter callback that builds a TTML p with br between lines after SquareUpImpl evens
        /// them, expands it to the project's line length and adds it to the shared wrapper. Times
        /// are shifted by the project's time code offset when offsetting is on and an offset was
        /// loaded.
        /// </summary>
        private void AddParagraph(string? paragraphText, float? begin, float? end, double confidence)
        {
            var p = new System.Xml.Linq.XElement(TtmlNamespaces.Ttml + "p");

            var lines = paragraphText.Trim().Split("\n");
            lines = TTMLFormatting.SquareUpImpl(lines);
            for (int idx = 0; idx < lines.Length; idx++)
            {
                if (idx > 0)
                {
                    p.Add(new System.Xml.Linq.XElement(TtmlNamespaces.Ttml + "br"));
                }
                p.Add(new System.Xml.Linq.XText(lines[idx]));
            }

            p = TTMLFormatting.Expand(p, _projectDto.Configuration.MaxLineLength);

            var pTag = new PElementWrapper(p)
            {
                Begin = _isOffsetted && _timecodeOffset != null
                        ? begin + (float?)_timecodeOffset.TotalSeconds()
                        : begin,
                End = _isOffsetted && _timecodeOffset != null
                        ? end + (float?)_timecodeOffset.TotalSeconds()
                        : end,
                Region = "Bottom",
                TextAlign = "center",
                Confidence = confidence,
            };

            // CEA-608 projects get character substitution, passing a space and the default 608
            // rules.
            if (_projectDto.Configuration.Mode == CaptioningMode.CEA_608)
            {
                TTMLFormatting.SubstituteCharacters(
                    pTag.XElement,
                    CaptionsConfigurationDto.FromCaptionsConfigurationDto(_projectDto.Configuration),
                    " ",
                    CharacterSet.Default608SubstituteRules);
            }

            _ttml.AddParagraph(pTag);

            // send the paragraphs every ten
            _paragraphUpdate++;

            // we need to check if it is the first result so the client can determine the source language
            if (_paragraphUpdate % 10 == 0)
            {
                // Sends the current ten paragraphs after the previous notification, then clears
                // the wrapper so the next batch holds only new paragraphs; leftovers go out in
                // Start's final notification.
                _appendTask = _longRunningOperationsNotificator.NotifyProgramAppendedAfter(_appendTask, _programDto.Id, _ttml.ToString(), _firstResult);
                _firstResult = false;

                // remove all paragraphs
                Task task = _ttml.BatchRemoveParagraph(_ttml.ParagraphWrappers.Select((PElementWrapper pw) => pw.Id));
            }
        }

        /// <summary>
        /// Splits on spaces and newlines. For languages starting with "ja", it also splits after
        /// Japanese punctuation, e.g. "はい。そうです" gives "はい。" and "そうです".
        /// </summary>
        private string[] TokenizeText(string text, string language = null)
        {
            if (language != null && language.StartsWith("ja"))
            {
                string[] words = text.Split(SPLIT_DELIMITERS, StringSplitOptions.RemoveEmptyEntries);
                return words.Select(word => SPLIT_AND_KEEP_DELIMITERS.Split(word)).SelectMany(list => list).Where(word => !string.IsNullOrWhiteSpace(word)).ToArray();
            }

            return text.Split(SPLIT_DELIMITERS, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Runs the whole conversion and returns after the final notification; cancellation and
        /// other errors are rethrown, and for other errors the stack trace is first written to
        /// standard error.
        /// </summary>
        public async Task Start()
        {
            if (_isOffsetted)
            {
                var (timeCodeOffset, frameRate) = await _dibProperties.GetProjectTimeCodeOffset(_projectDto);
                _timecodeOffset = timeCodeOffset;
                _frameRate = frameRate;
            }

            _recognizer = new SpeechRunner("Stt", _logger);

            var maxLineLength = _projectDto.Configuration.MaxLineLength;
            // A zero or negative length limit means no limit; the line count falls back to 2 and
            // is held to 1 or 2.
            if (maxLineLength <= 0) maxLineLength = int.MaxValue;

            var maxLineCount = _projectDto.Configuration.MaxLineCount;
            if (maxLineCount <= 0) maxLineCount = 2;
            maxLineCount = Math.Clamp(maxLineCount, 1, 2);

            _ttsResultFormatter = new TtsResultFormatter(maxLineLength, maxLineCount, 1.0f, AddParagraph, "");

            // Region tags are passed with underscores, e.g. "en-US" becomes "en_US".
            string? lang = _language?.Replace("-", "_");

            try
            {
                await _recognizer.Start(ProcessRecognizerResult, UpdateProgress, UpdateDuration, UpdateDownloadProgress, _videoFile, _track, _selectedChannels, null, _cancellationToken, language: lang, model: _model, translate: _translate, prompt: _prompt, refineTiming: _refineTiming, useGpu: _useGpu, markInTime: _markInTime, markOutTime: _markOutTime);
                // Waits for the recognizer's final result before flushing, since the last accepted
                // result is still held in _cachedResult.
                await _recognizer.GetFinalResult(_cancellationToken);

                if (_cachedResult != null)
                {
                    string x = JsonConvert.SerializeObject(_cachedResult);
                    _cachedResult = null;
                    ProcessRecognizerResult(x, true);
                }

                // drain remaining words
                _ttsResultFormatter.Drain();

                // Earlier batch notifications finish first, so the final update, flagged as last,
                // is sent after them.
                await _appendTask;
                await _longRunningOperationsNotificator.NotifyProgramAppended(_programDto.Id, _ttml.ToString(), _firstResult, true);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Deletes the input only when it is a temporary file; a failed delete is written to
        /// standard error and not rethrown.
        /// </summary>
        public void Dispose()
        {
            if (_isTempFile)
            {
                try
                {
                    File.Delete(_videoFile);
                }
                catch (Exception)
                {
                    Console.Error.WriteLine($"unable to delete temp file '{_videoFile}");
                }
            }
        }
    }
}
