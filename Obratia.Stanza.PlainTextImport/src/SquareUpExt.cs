/*
 * Rebalances a paragraph's words over a fixed number of lines so the line lengths come out as even
 * as possible. SquareUp reduces the words to their lengths and asks BestLayout for per-line word
 * counts. BestLayout scores every split into that many non-empty lines. SquareUp then slices the
 * words in order by the chosen counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obratia.Stanza.PlainTextImport
{
    public static class SquareUpExt
    {
        public static IEnumerable<IEnumerable<string>> SquareUp(IEnumerable<string> words, int lines)
        {
            var wordsList = words.ToList();
            // The accumulator carries how many words are already placed, so each line skips that
            // many and takes its own count.
            return BestLayout(wordsList.Select(w => w.Length).ToArray(), lines).Aggregate(
                seed: (acc: 0, res: new List<List<string>>()),
                func: (acc, lineWords) =>
                {
                    var l = wordsList.Skip(acc.acc).Take(lineWords).ToList();
                    acc.res.Add(l);
                    return (acc.acc + lineWords, acc.res);
                },
                resultSelector: acc => acc.res
            );
        }

        public static int[] BestLayout(int[] wordLengths, int lines)
        {
            // Target length is all characters plus the words-minus-lines joining spaces, shared
            // evenly: lengths [6,2,3] over 2 lines give (11 + 1) / 2 = 6.
            var averageLength = (float)(wordLengths.Sum() + (wordLengths.Length - lines)) / lines;

            var optimalLengthRank = Single.MaxValue;
            int[]? optimalLayout = null;
            // Every layout puts at least one word per line, so at least as many words as lines are
            // needed for any layout to exist.
            foreach (var layout in ValidParagraphLayouts(wordLengths.Length, lines))
            {
                var lengthRank = 0F;
                var wordStart = 0;
                for (var line = 0; line < lines; line++)
                {
                    var lineLen = 0;
                    for (var word = wordStart; word < (wordStart + layout[line]); word++)
                    {
                        lineLen += wordLengths[word];
                    }
                    // Adds the spaces between this line's words.
                    lineLen += layout[line] - 1;
                    // calculate distance ensuring it's always positive
                    var diff = lineLen - averageLength;
                    var distance = diff * diff;
                    lengthRank += distance;
                    wordStart += layout[line];
                }

                // Strict comparison keeps the earliest enumerated layout on ties.
                if (lengthRank < optimalLengthRank)
                {
                    optimalLengthRank = lengthRank;
                    optimalLayout = layout;
                }
            }

            return optimalLayout!;
        }

        // Possible layouts for a paragraph containing `words` spread across `lines`.
        // For example, `ValidParagraphLayouts(3, 2)` has the results:
        // [1,2] -> [["salmon"],["in","sea"]]
        // [2,1] -> [["salmon","in"],["sea"]]
        // because each sub-layout represents items per line. The resulting subarrays sum to the original input number.
        public static IEnumerable<int[]> ValidParagraphLayouts(int words, int lines)
        {
            if (words < 1)
            {
                yield break;
            }

            if (lines > 1)
            {
                var layout = new int[lines];
                var wordsLeft = words;
                var idx = 0;

                // idx works as a depth: each step either adds a word to line idx and moves down,
                // or returns that line's words to wordsLeft and backs up, stopping once the first
                // line can grow no further.
                while (true)
                {
                    if (idx == lines - 1)
                    {
                        if (wordsLeft > 0)
                        {
                            layout[idx] = wordsLeft;
                            // The working array keeps changing after the yield, so each result is
                            // a separate copy that callers such as BestLayout can hold on to.
                            var ret = new int[lines]; layout.CopyTo(ret, 0);
                            yield return ret;
                            layout[idx] = 0;
                        }

                        idx--;
                    }

                    if (wordsLeft > 1)
                    {
                        layout[idx]++;
                        wordsLeft--;
                        idx++;
                    }
                    else
                    {
                        if (idx == 0)
                        {
                            break;
                        }
                        wordsLeft += layout[idx];
                        layout[idx] = 0;
                        idx--;
                    }
                }
            }
            else
            {
                yield return new[] { words };
            }
        }

        public static IEnumerable<int[]> ValidParagraphLayouts_ReferenceImplementation(int words, int lines)
        {
            if (words < 1) yield break;
            if (lines > 1)
            {
                var wordsInCurrentLine = 1;
                while (wordsInCurrentLine < words)
                {
                    foreach (var p in ValidParagraphLayouts_ReferenceImplementation(words - wordsInCurrentLine, lines - 1))
                    {
                        var l = new int[lines];
                        l[0] = wordsInCurrentLine;
                        p.CopyTo(l, 1);
                        yield return l;
                    }
                    wordsInCurrentLine++;
                }
            }
            else
            {
                yield return new[] { words };
            }
        }
    }
}
