/*
 * Groups recognized words into caption-sized paragraphs and passes each finished paragraph, with
 * its start, end and average confidence, to the AddParagraph callback given at construction.
 * Fragment objects enter through AddWord(Fragment), which holds each word back by one call so that
 * a following punctuation fragment can be glued onto it before the text goes to the timed AddWord
 * overload. That overload appends to a shared buffer, adding spaces or line breaks within the line
 * length and line count limits. It calls Emit on long time gaps, speaker changes, non-verbal
 * openers, line overflow and sentence-ending words. Drain must be called at the end to release the
 * held word and flush the last buffer.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Obratia.Stanza.Converters.TtsApiDtos;
using Obratia.Stanza.PlainTextImport;

namespace Obratia.Stanza.Converters
{
    public class TtsResultFormatter
    {
        /// <summary>
        /// Paragraph text being built; lines inside it are separated by '\n', and AddWord keeps
        /// their number within _maxLineCount wherever a line break is chosen.
        /// </summary>
        private string _buffer;
        private readonly int _maxLineLength;
        private readonly int _maxLineCount;
        /// <summary>
        /// Time span of the buffered text; Emit does not reset these, they are overwritten when the
        /// next paragraph starts.
        /// </summary>
        private float? _bufferStart;
        private float? _bufferEnd;
        private readonly float _maxGapTime;
        /// <summary>
        /// One confidence per word added to the buffer; every path that fills the buffer also adds
        /// here, so Emit's Average never sees an empty list.
        /// </summary>
        private readonly List<double> _confidences;
        private readonly AddParagraph _addParagraph;
        /// <summary>
        /// Fragments already seen; a fragment equal to one in the set by HashSet equality is
        /// ignored by AddWord.
        /// </summary>
        private HashSet<Fragment> _fragments;
        /// <summary>
        /// Word held back one call so that a following punctuation fragment can be appended to it.
        /// </summary>
        private Fragment _prevWord;
        /// <summary>
        /// Last non-null speaker; IsSpeakerChange compares against "" while this is null, so the
        /// first named speaker counts as a change.
        /// </summary>
        private string _prevSpeaker;
        private string _speakerChangeIndicator;
        public int MaxLineLength => _maxLineLength;
        public int MaxLineCount => _maxLineCount;
        public string Buffer => _buffer;

        public int BufferLen => _buffer.Length;

        public delegate void AddParagraph(string paragraphText,
            float? begin, float? end, double confidence);
        public TtsResultFormatter(int maxLineLength, 
            int maxLineCount,
            float maxGapTime,
            AddParagraph ap,
            string speakerChangeIndicator = "")
        {
            _maxLineLength = maxLineLength;
            _maxLineCount = maxLineCount;
            _maxGapTime = maxGapTime;
            _addParagraph = ap;
            _confidences = new List<double>();
            _buffer = "";
            _fragments = new HashSet<Fragment>();
            _speakerChangeIndicator = speakerChangeIndicator;
        }

        /// <summary>
        /// Scans from the end, dropping closing quotes and the whitespace before them, until
        /// terminal punctuation decides. For example, `done."` becomes `done.` and returns true.
        /// The result is false when the whole word matches an entry of Lexer.nonBreakingTokens,
        /// when any other character is reached, or when nothing is left.
        /// </summary>
        private static bool IsSentenceBreak(ReadOnlySpan<char> word)
        {
            while (!word.IsEmpty)
            {
                switch (word[^1])
                {
                    case '.':
                    case '?':
                    case '!':
                    case '।': // Hindi
                    case '。': // CJK languages
                    case '！':
                    case '？':
                        var str = word.ToString();
                        return ! Lexer.nonBreakingTokens.Any(nbt => nbt == str);

                    case '"':
                    case '\'':
                    case '»':
                    case '’':
                    case '”':
                    case '」':
                        word = word[..^1].TrimEnd();
                        break;

                    default:
                        return false;
                }
            }

            return false;
        }

        /// <summary>
        /// True when the first non-space character is '[', '(' or '*', or is character code 9834
        /// while the buffer holds no '♪' yet.
        /// </summary>
        private bool StartsNonVerbal(string word)
        {
            var nvChars = new char[] { '[', '(', '*', };
            var c = word.TrimStart()[0];
            if (nvChars.Contains(c)) {
                return true;
            }
            if (((int) c == 9834) && !_buffer.ToString().Contains('♪')) {
                return true;
            }
            return false;
        }
        public void AddWord(Fragment word)
        {
            // Duplicate fragment: nothing is added and the held word stays held.
            if (!_fragments.Add(word))
            {
                //already added: skip it
                return;
            }

            if (_prevWord != null)
            {
                if (word.WordType.HasValue)
                {
                    if(word.WordType == WordType.Punctuation)
                    {
                        // Punctuation is glued to the held word's first variant, e.g. "Hello" plus
                        // "," becomes "Hello,".
                        _prevWord.Variants[0].Fragment += word.Variants[0].Fragment;
                    }
                }

                AddWord(
                    _prevWord.StartTime,
                    _prevWord.EndTime,
                    _prevWord.Variants[0].Fragment,
                    _prevWord.Variants[0].Confidence,
                    _prevWord.Variants[0].Speaker);
                // A punctuation fragment is consumed here and not held; any other word becomes the
                // new held word below.
                _prevWord = null;

                if (word.WordType.HasValue)
                {
                    if(word.WordType == WordType.Punctuation)
                    {
                        return;
                    }
                }

            }

            _prevWord = word;
        }

        /// <summary>
        /// Has a side effect: a detected change updates _prevSpeaker, so each new speaker is
        /// reported once. A null speaker never counts as a change.
        /// </summary>
        private bool IsSpeakerChange(string newSpeaker)
        {
            if (newSpeaker == null)
            {
                return false;
            }

            if (newSpeaker != (_prevSpeaker ??  "")) 
            {
                _prevSpeaker = newSpeaker;
                return true;
            } else
            {
                return false;
            }
        }

        public void AddWord(float? StartTime, float? EndTime, string Fragment, float Confidence, string speaker = null)
        {
            var toAdd = Fragment;

            // Rounds to whole milliseconds: 1.23456 → 1234.56 + 0.5 = 1235.06 → 1235 → 1.235.
            StartTime = StartTime != null ? (float?)(((int)(StartTime * 1000 + .5)) / 1000.0f) : null;
            EndTime = EndTime != null ? (float?)(((int)(EndTime * 1000 + .5)) / 1000.0f) : null;


            // Evaluated once before the checks below because the call updates _prevSpeaker.
            bool isSpeakerChange = IsSpeakerChange(speaker);

            // A gap longer than _maxGapTime after the buffer's end, a speaker change or a
            // non-verbal opener closes the current paragraph. Example: buffer ends at 2.0, maxGap
            // 1.5, next start 4.0 → gap 2.0 > 1.5 → new paragraph. If either time is null, the gap
            // comparison is false.
            if (Buffer.Length > 0 && ((StartTime - _bufferEnd) > _maxGapTime) || isSpeakerChange || StartsNonVerbal(Fragment))
            {
                //time gap: emit paragraph
                Emit();

                if (isSpeakerChange)
                {
                    _buffer = _speakerChangeIndicator + toAdd;
                }
                else
                {
                    _buffer = toAdd;
                }
                
                _confidences.Add(Confidence);
                _bufferStart = StartTime;
                _bufferEnd = EndTime;
                // Returning here skips the sentence-break check, so a sentence-ending word that
                // opens a paragraph stays buffered until a later call.
                return;
            }


            // start a paragraph
            if (Buffer.Length == 0)
            {
                _buffer = toAdd;
                _confidences.Add(Confidence);
                _bufferStart = StartTime;
                _bufferEnd = EndTime;
                return;
            }

            // add space between words
            var spacer = "";
            // No space after an explicit line break.
            if (Buffer.Length > 0 && (Buffer.Last() != '\n'))
            {
                spacer = " ";
            }

            // add the fragment, how big will the paragraph be?
            var paraText = Buffer + spacer + toAdd;
            var lines = paraText.Split('\n');

            // too long? add a new-line and try again
            if (lines.Last().Length > _maxLineLength)
            {
                paraText = Buffer + '\n' + toAdd;
                lines = paraText.Split('\n');
            }

            // now is it too many lines?
            if (lines.Length > _maxLineCount)
            {
                // it's now an overflow so start a new line
                Emit();
                _buffer = toAdd;
                _bufferStart = StartTime;
            }
            else
            {
                // still fits nicely
                _buffer = paraText;
            }

            _confidences.Add(Confidence);
            _bufferEnd = EndTime;

            // Checked after the word is stored, so the punctuated word ends the paragraph it
            // belongs to.
            if (IsSentenceBreak(toAdd))
            {
                Emit();
            }
        }
        /// <summary>
        /// Forces a line break, or emits if that would exceed the line count. With maxLineCount 2,
        /// "a\nb" + '\n' splits into three parts, so the buffer is emitted.
        /// </summary>
        public void LineBreak()
        {
            var buflen = _buffer.Length;
            if (buflen == 0)
            {
                return;
            }

            var paraText = _buffer + '\n';
            var lines = paraText.Split("\n");
            if (lines.Length > _maxLineCount)
            {
                Emit();
                return;
            }

            _buffer = paraText;
        }

        /// <summary>
        /// No-op on an empty buffer; otherwise reports the averaged confidence and resets the text
        /// and confidences.
        /// </summary>
        public void Emit()
        {
            if (_buffer.Length == 0)
            {
                return;
            }

            _addParagraph(_buffer, _bufferStart, _bufferEnd, _confidences.Average());
            _buffer = "";
            _confidences.Clear();
        }

        /// <summary>
        /// Releases the held word through the timed AddWord overload, then flushes whatever is
        /// buffered.
        /// </summary>
        public void Drain()
        {
            if (_prevWord != null)
            {
                AddWord(
                    _prevWord.StartTime,
                    _prevWord.EndTime,
                    _prevWord.Variants[0].Fragment,
                    _prevWord.Variants[0].Confidence,
                    _prevWord.Variants[0].Speaker);
            }

            Emit();
        }
    }
}
