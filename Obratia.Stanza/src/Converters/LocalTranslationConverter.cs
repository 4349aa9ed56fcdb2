/*
 * Translates the subtitles of a source program into a target language and writes the results into
 * the target program's TTML as they arrive. Start collects the chosen source paragraphs as timed
 * JSON and hands them to an external runner together with four callbacks. Each result the runner
 * sends goes through ProcessRecognizerResult, which spreads timing across the words and feeds them
 * to a TtsResultFormatter. Each finished paragraph comes back through AddParagraph, which formats
 * it and sends it to clients as an ordered chain of append notifications. The formatter, the last
 * emitted time and the append task are state shared by these callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Obratia.Llm;
using Obratia.Stanza.JobRunners;
using Obratia.Stanza.LongRunningOperations;
using Obratia.Stanza.SignalR.Dto;
using Obratia.Stanza.TttRunner;
using Obratia.Stanza.Ttml;
using Obratia.Stanza.Validation.Rules;

namespace Obratia.Stanza.Converters;

public class LocalTranslationConverter : IDisposable
{
    private readonly ILongRunningOperationsNotificator _longRunningOperationsNotificator;
    private readonly ILogger<LocalTranslationConverter> _logger;
    private readonly ProjectFullDto _projectDto;
    private readonly ProgramDto _programDto;
    private readonly Guid _operationId;

    /// <summary>
    /// Used by TokenizeText to split on spaces and line breaks; empty pieces are dropped.
    /// </summary>
    private readonly char[] SPLIT_DELIMITERS = [' ', '\n'];
    /// <summary>
    /// Lookbehind pattern: Japanese text is split right after each listed punctuation mark, and the
    /// mark stays with the piece before it.
    /// </summary>
    private readonly string SPLIT_AND_KEEP_DELIMITERS = @"(?<=[。！？、」])";

    private readonly CancellationToken _cancellationToken;
    private readonly IEnumerable<ParagraphId> _selectedCaptionIds;

    private double _frameRate = 29.97;
    private float _begin;
    private float _duration;
    private TtsResultFormatter _ttsResultFormatter;
    /// <summary>
    /// Latest end time handed to the formatter, so later words never start at or before a word
    /// already placed.
    /// </summary>
    private float? _last = 0.0f;
    private bool _demoMode;
    private bool _firstResult = true;
    private int _paragraphUpdate;
    private readonly bool _useGpu;
    /// <summary>
    /// Tail of the chain of append notifications; each new notification is queued after this one so
    /// clients get paragraphs in order.
    /// </summary>
    private Task _appendTask = Task.CompletedTask;

    private TtmlWrapper _ttml;
    private ProgramDto _sourceProgram;
    private string _srcLang;
    private string _trgLang;
    private LlmModels? _model;
    private bool _validate;
    private bool _think;
    private string _prompt;

    public LocalTranslationConverter(ILogger<LocalTranslationConverter> logger, ProjectFullDto projectDto,
        Guid operationId,
        ProgramDto programDto, bool demoMode,
        ILongRunningOperationsNotificator longRunningOperationsNotificator,
        IEnumerable<ParagraphId> selectedCaptionIds, ProgramDto sourceProgram, string srcLanguage, string trgLanguage, LlmModels? model, bool useGpu, bool validate, bool think, string prompt,
        CancellationToken cancellationToken)
    {          
        _logger = logger;
        _projectDto = projectDto;
        _operationId = operationId;
        _programDto = programDto;
        _longRunningOperationsNotificator = longRunningOperationsNotificator;
        _cancellationToken = cancellationToken;
        _selectedCaptionIds = selectedCaptionIds;
        _demoMode = demoMode;
        _useGpu = useGpu;
        _sourceProgram = sourceProgram;
        _srcLang = srcLanguage;
        _trgLang = trgLanguage;
        _model = model;
        _validate = validate;
        _think = think;
        _prompt = prompt;
            
        _ttml = new TtmlWrapper(_programDto.Ttml);
        // Languages left blank are taken from the TTML of the programs, source from the source
        // program and target from the target program; if still blank the converter cannot run.
        if (string.IsNullOrEmpty(_srcLang))
        {
            var srcTtmlWrapper = new TtmlWrapper(_sourceProgram.Ttml);
            _srcLang = srcTtmlWrapper.Language;
            if (string.IsNullOrEmpty(_srcLang))
            {
                throw new Exception($"source language can't be blank");
            }
        }
        if (string.IsNullOrEmpty(_trgLang))
        {
            _trgLang = _ttml.Language;
            if (string.IsNullOrEmpty(_trgLang))
            {
                throw new Exception($"target language can't be blank");
            }
        }
    }
    
    private bool IsTimecodeDropFrame(double frameRate, string stringTimecode)
    {
        return ((Math.Floor(frameRate) == 29 || Math.Floor(frameRate) == 59)
                && (stringTimecode.Contains("DF") && !stringTimecode.Contains("NDF")
                    || stringTimecode.Contains(';')));
    }
    
    public void UpdateDuration(float duration)
    {
        _duration = duration;
    }

    private float percentComplete = 0;
    private async void UpdateProgress(int current)
    {
        if (percentComplete < current)
        {
            percentComplete = current;
            await _longRunningOperationsNotificator.ReportOperationProgress($"extract_audio", current, _operationId, $"file-updates-{_projectDto.Id}");
        }
    }

    private int downloadComplete = 0;
    /// <summary>
    /// Reports only values larger than any already sent, so progress shown to clients never goes
    /// backwards.
    /// </summary>
    private async void UpdateDownloadProgress(int current)
    {
        if (downloadComplete < current)
        {
            downloadComplete = current;
            await _longRunningOperationsNotificator.ReportOperationProgress($"download_progress", current, _operationId, $"file-updates-{_projectDto.Id}");
        }
    }

    /// <summary>
    /// Wraps the text into lines of at most maxLineLength through the TTML word wrap and returns
    /// them as plain strings.
    /// </summary>
    private string[] PackWordsIntoLines(string text, int maxLineLength)
    {
        var unformattedParagraph = new XElement(TtmlNamespaces.Ttml + "p", text);
        var formattedParagraph = TTMLFormatting.WordWrap(unformattedParagraph, maxLineLength);
        var lines = TTMLFormatting.GetPlainTextLines(formattedParagraph);
            
        return lines;
    }

    private void UpdateClientProgress(int progress)
    {
        Console.WriteLine($"progress: {progress:F2}");
        // Sends the same value twice: once tagged "translating" to the project's file-updates
        // group, and once as the operation's general progress.
        _longRunningOperationsNotificator.ReportOperationProgress("translating", progress, _operationId, $"file-updates-{_projectDto.Id}");
        _longRunningOperationsNotificator.ReportOperationProgress((float)progress, _operationId);
    }
    
    private void ProcessRecognizerResult(string resultString)
    {
        if (_cancellationToken.IsCancellationRequested)
            return;
            
        var subtitle = JsonConvert.DeserializeObject<TimedSubtitle>(resultString);
        var text = subtitle.text;
            
        text = text?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            UpdateClientProgress(0);
            return;
        }
        // The formatter tokenizes with the target language, because the runner's results are
        // already translated.
        var words = TokenizeText(text, _trgLang);
        var begin = subtitle.begin;
        // A result starting at or before the last placed word is moved 1 ms past it; a null begin
        // fails the comparison and is kept.
        if (begin <= _last)
            begin = _last + 0.001f;
        var end = subtitle.end;
        double confidence = subtitle.confidence;

        // Time per character of the result, e.g. begin 10, end 12 and words "hello world" (10
        // characters) give 0.2 s, so "hello" lasts 1.0 s.
        float sampleDuration = begin is not null && end is not null
            ? ((float)end - (float)begin) / Math.Max(words.Sum(word => word.Length),1)
            : 0.0f;

        // The unfinished last line in the formatter's buffer is wrapped again together with the
        // new text, so the new words fill that line before a new one is started.
        var bufferLines = _ttsResultFormatter.Buffer.Split('\n', StringSplitOptions.None);
        var lastLine = bufferLines.Length > 0 
            ? bufferLines[^1]
            : "";
        var lastLineWords = new List<string>(TokenizeText(lastLine, _trgLang));
        var textMerge = lastLine + (lastLine.Length > 0 && !lastLine.EndsWith("\n") ? " " : "") + text;
        var lines = PackWordsIntoLines(textMerge, _ttsResultFormatter.MaxLineLength);

        for (var i = 0; i < lines.Length; ++i)
        {
            var line = lines[i];
            var lineWords = TokenizeText(line, _trgLang);
            foreach (var word in lineWords)
            {
                // Words that came from the buffer's last line are already in the formatter; they
                // are counted off here so only new words are added.
                if (lastLineWords.Count > 0)
                {
                    lastLineWords.RemoveAt(0);
                    continue;
                }
                    
                // Word length is capped at 10 seconds, whatever the sample duration.
                var durationPerCharacter = MathF.Min(sampleDuration * word.Length, 10);
                var spokenWord = word;
                if (_demoMode && word.Length >= 4)
                {
                    // Next(1, 20) returns 1 to 19, so roughly one word in 19 of four or more
                    // characters has its first four characters replaced by "DEMO".
                    int rand = Random.Shared.Next(1, 20);
                    if (rand == 1)
                    {
                        spokenWord = "DEMO" + word.Substring(4);
                    }
                }
                _ttsResultFormatter.AddWord(begin, begin + durationPerCharacter, spokenWord, Convert.ToSingle(confidence));
                begin += durationPerCharacter;

                if (begin > _last)
                {
                    _last = begin;
                }
            }
                
            _ttsResultFormatter.LineBreak();
        }
            
        // A result ending in a closing bracket, parenthesis or music note finishes the paragraph
        // now instead of waiting for the formatter to fill it.
        var lastChar = text[^1];
        switch (lastChar)
        {
            case '」':
            case ')':
            case ']':
            case '♪':            
                _ttsResultFormatter.Emit();
                break;
        }
                
        try
        {
            if (_duration > 0.0f && end is not null)
            {
                // Progress is the end of this result as a share of the source span, e.g. _begin 5,
                // _duration 100, end 55 gives 50.
                float percentComplete = 100 * ((float)end - _begin) / _duration;
                UpdateClientProgress((int)percentComplete);
            }
        }
        catch (Exception)
        {
            //ignore it.
        }
    }
        
    private string[] TokenizeText(string text, string language = null)
    {
        // Japanese text has no spaces between words, so it is also split at sentence punctuation;
        // other languages split only on spaces and line breaks.
        if (language?.StartsWith("ja") == true)
        {
            var split = text.Split(SPLIT_DELIMITERS, StringSplitOptions.RemoveEmptyEntries);
            var splitKeepDelimiters = split.Select(word => Regex.Split(word, SPLIT_AND_KEEP_DELIMITERS))
                .SelectMany(list => list)
                .Where(word => !string.IsNullOrWhiteSpace(word))
                .ToArray();
            return splitKeepDelimiters;
        }

        return text.Split(SPLIT_DELIMITERS, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Called by the TtsResultFormatter each time it emits a paragraph; newline characters in the
    /// text become br elements.
    /// </summary>
    private void AddParagraph(string paragraphText, float? begin, float? end,
        double confidence)
    {
        var xElement = new XElement(TtmlNamespaces.Ttml + "p");
        var lines = paragraphText.Split('\n');
        lines = TTMLFormatting.SquareUpImpl(lines);
        for (var i = 0; i < lines.Length; ++i)
        {
            if (i > 0) //add br for multiline
            {
                xElement.Add(new XElement(TtmlNamespaces.Ttml + "br"));
            }
            xElement.Add(new XText(lines[i]));
        }

        xElement = TTMLFormatting.Expand(xElement, _projectDto.Configuration.MaxLineLength);
            
        var pElement = new PElementWrapper(xElement, null)
        {
            Begin = begin,
            End = end,
            Region = "Bottom",
            TextAlign = "center",
            Confidence = confidence
        };
        if (_projectDto.Configuration.Mode == Persistence.CaptioningMode.CEA_608)
        {
            var profile = SignalR.Dto.CaptionsConfigurationDto.FromCaptionsConfigurationDto.Invoke(_projectDto.Configuration); 
            TTMLFormatting.SubstituteCharacters(pElement.XElement, profile, " ", CharacterSet.Default608SubstituteRules);
        }    
        _ttml.AddParagraph(pElement);
        _paragraphUpdate++;

        // The full TTML is sent after the previous notification finishes; only the first call is
        // flagged as the first result.
        _appendTask = _longRunningOperationsNotificator.NotifyProgramAppendedAfter(_appendTask, _programDto.Id, _ttml.ToString(), _firstResult);
        _firstResult = false;
            
        // All paragraphs are then removed again, so each notification holds only the paragraphs
        // added since the last one.
        var ret = _ttml.BatchRemoveParagraph(_ttml.ParagraphWrappers.Select(pw => pw.Id));
    }
        
    public async Task Start()
    {
        // A line length of zero or less means no limit; the line count defaults to 2 and is
        // clamped to 1 to 2.
        int maxChars = _projectDto.Configuration.MaxLineLength;
        if (maxChars <= 0)
        {
            maxChars = int.MaxValue;
        }

        int maxLines = _projectDto.Configuration.MaxLineCount;
        if (maxLines <= 0)
        {
            maxLines = 2;
        }
        maxLines = Math.Clamp(maxLines, 1, 2);
        _ttsResultFormatter = new TtsResultFormatter(maxChars, maxLines, 1.0f,
            AddParagraph, "");

        var ttml = new TtmlWrapper(_sourceProgram.Ttml);
        var paragraphWrappers = ttml.ParagraphWrappers;
        // A selection is used only when it has more than one id and matches at least two
        // paragraphs; otherwise the whole source program is translated.
        if (_selectedCaptionIds.Count() > 1)
        {
            Console.WriteLine("selected ids: " + String.Join(',', _selectedCaptionIds));
            paragraphWrappers = paragraphWrappers.Where(pw => _selectedCaptionIds.Contains(pw.Id));
            if (paragraphWrappers.Count() < 2) // valid selection needs at least 2
            {
                Console.WriteLine("ignoring paragraph selection");
                paragraphWrappers = ttml.ParagraphWrappers;
            }
        }
        if (!paragraphWrappers.Any())
        {
            throw new Exception("empty source program / no subtitles selected");
        }

        // The span runs from the first paragraph with a begin to the last with an end; without
        // both, _duration stays 0 and ProcessRecognizerResult reports no progress.
        var start = paragraphWrappers.FirstOrDefault(pw => pw.Begin != null)?.Begin;
        var stop = paragraphWrappers.LastOrDefault(pw => pw.End != null)?.End;
        if (start != null && stop != null)
        {
            _begin = (float)start;
            _duration = (float)(stop) - _begin;

            Console.WriteLine($"duration: {_duration}");
        }
        else
        {
            _begin = 0;
            _duration = 0;
        }

        var subtitles = paragraphWrappers.Select(pw => 
                new TimedSubtitle(pw.Begin, pw.End, 1.0f, TTMLFormatting.GetPlainText(pw.XElement)))
            .ToList();
        var json = JsonConvert.SerializeObject(subtitles);
            
            
        var runner = new SpeechRunner("Ttt", _logger);
        try
        {
            // The runner gets the "source,target" language pair and the model name, defaulting to
            // trg3_fast.
            await runner.Start(ProcessRecognizerResult, UpdateClientProgress, UpdateDuration, UpdateDownloadProgress, null, 0, new List<int>() { }, json,
                token: _cancellationToken, otherSettings: $"{_srcLang},{_trgLang}", model:((_model ?? LlmModels.trg3_fast).ToString()), useGpu: _useGpu, validate: _validate, prompt: _prompt, think: _think);
            await runner.GetFinalResult(_cancellationToken);
            // Order matters: wait for the last result, flush the formatter's rest as a final
            // paragraph, wait for queued appends, and only then send the closing notification.
            _ttsResultFormatter.Emit();
            await _appendTask;
            await _longRunningOperationsNotificator.NotifyProgramAppended(_programDto.Id, _ttml.ToString(), _firstResult, true);
        }
        catch (OperationCanceledException e)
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
    {}
}
