/*
 * Aligns a known transcript, given as lines, with timed word results from a speech recognizer, and
 * derives a start time, end time and mean confidence for each line. ProcessInput normalizes lines
 * with FilterText into tokens tagged with their line index. It also builds a consolidated text in
 * which bracketed runs and lines framed by ♪ become [unk]. ProcessResults parses JSON results,
 * matches their words to those tokens with the weighted edit alignment in Align, fills missing
 * times and folds them per line, so lineNum must exceed every token's line index. CleanText,
 * LevenshteinDistance and WordErrorRate score recognizer output against expected lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Obratia.Stanza.AutoTimeStamp
{
	public class Aligner
	{
		/// <summary>
		/// Curly quotes become straight ones and parentheses become square brackets, so
		/// parenthesized text is later treated like bracketed text; the straight double quote
		/// produced here is then dropped by filterChars.
		/// </summary>
		private static Dictionary<char, char> replaceChars = new Dictionary<char, char> { { '‘', '\'' }, { '’', '\'' }, { '“', '\"' }, { '”', '\"' }, { '(', '[' }, { ')', ']' } };
		private static char[] filterChars = new char[] { '"', '\r', '-', '.', ',', '!', '¡', '?', '¿', ':', ';', '<', '>', '«', '»' };
		/// <summary>
		/// Checked before filterChars in FilterText, so '-' becomes a space rather than being
		/// dropped, even though it is in both arrays.
		/// </summary>
		private static char[] whiteSpaceChars = new char[] { '\n', '\t', '-' };

		/// <summary>
		/// Replaces, maps or drops each character, lowercases the rest, then collapses whitespace
		/// runs and trims; "Hello-World, (Laughs)!" becomes "hello world [laughs]".
		/// </summary>
		public static string FilterText(string text)
		{
			StringBuilder sb = new StringBuilder();
			for (int j = 0; j < text.Length; j++)
			{
				var c = text[j];
				if (replaceChars.ContainsKey(c))
				{
					c = replaceChars[c];
				}
				if (whiteSpaceChars.Contains(c))
				{
					sb.Append(" ");
				}
				else if (filterChars.Contains(c) == false)
				{
					sb.Append(Char.ToLower(c));
				}
			}
			return Regex.Replace(sb.ToString(), @"[\s]+", " ").Trim();
		}

		/// <summary>
		/// Returns one token per word with its line index, plus the consolidated text of the kept
		/// words.
		/// </summary>
		public static (Token[], string) ProcessInput(string[] lines)
		{
			List<Token> tokens = new List<Token>();
			StringBuilder consolidated = new StringBuilder();
			bool skip = false;
			int line = 0;
			foreach (var l in lines)
			{
				// Such a line yields no tokens but still uses a line index, so later token line
				// numbers stay in step with the input array.
				if (l.StartsWith("♪") && l.EndsWith("♪"))
				{
					consolidated.Append("[unk] ");
					line++;
				}
				else
				{
					var words = FilterText(l).Split(' ', StringSplitOptions.RemoveEmptyEntries);
					foreach (var w in words)
					{
						// Every word becomes a token, bracketed ones included, so Align still
						// gives each of them an entry.
						tokens.Add(new Token(w, line));
						// skip runs from a word starting with [ through one ending with ], across
						// words and lines; a single word like [music] sets and clears it in one
						// pass, leaving one [unk].
						if (w.StartsWith("["))
						{
							skip = true;
						}
						if (skip == false)
						{
							consolidated.Append(w.Trim());
							consolidated.Append(" ");
						}
						if (w.EndsWith("]"))
						{
							skip = false;
							consolidated.Append("[unk] ");
						}
					}
					line++;
				}
			}
			return (tokens.ToArray(), consolidated.ToString().Trim());
		}

		/// <summary>
		/// Ignores a missing side and returns null only when both are null, so the per-line fold
		/// can start from an empty slot.
		/// </summary>
		private static float? GetMinValue(float? v1, float? v2)
		{
			if (v1.HasValue == false && v2.HasValue == false)
			{
				return null;
			}
			if (v1.HasValue == true && v2.HasValue == false)
			{
				return v1;
			}
			if (v1.HasValue == false && v2.HasValue == true)
			{
				return v2;
			}
			return Math.Min(v1!.Value, v2!.Value);
		}

		private static float? GetMaxValue(float? v1, float? v2)
		{
			if (v1.HasValue == false && v2.HasValue == false)
			{
				return null;
			}
			if (v1.HasValue == true && v2.HasValue == false)
			{
				return v1;
			}
			if (v1.HasValue == false && v2.HasValue == true)
			{
				return v2;
			}
			return Math.Max(v1!.Value, v2!.Value);
		}

		/// <summary>
		/// Each results string should be JSON with a result array of objects holding word, start,
		/// end and conf; strings lacking it are skipped. Returns start, end and mean confidence
		/// arrays of length lineNum, or three empty arrays when no word was found.
		/// </summary>
		public static (float?[], float?[], float?[]) ProcessResults(Token[] tokens, string[] lines, int lineNum, IEnumerable<string> results)
		{
			int i;
			float? prevValue;
			float? nextValue;
			int j;

			List<ResultWord> words = new List<ResultWord>();
			foreach (string result in results)
			{
				dynamic jd = JsonConvert.DeserializeObject(result);
				if (jd?.result == null)
				{
					continue;
				}
				foreach (var wd in jd.result)
				{
					// Lowercased to match FilterText tokens; line -1 is replaced by the reference
					// line in Align.
					words.Add(new ResultWord(((string)wd.word.Value).ToLower(), (float)wd.start.Value, (float)wd.end.Value, (float)wd.conf.Value, -1));
				}
			}
			if (words.Count == 0)
			{
				return (new float?[0], new float?[0], new float?[0]);
			}
			// One entry per reference token in order; tokens with no recognized word have null
			// times.
			var bwords = Align(tokens, words.ToArray());
			for (i = 0; i < bwords.Length; i++)
			{
				// Fill in remaining gaps
				if (bwords[i].begin == null)
				{
					// Earlier entries were already filled by this loop, so for i > 0 the previous
					// end is the prior entry's end; with that end at 2.0 and the next begin at
					// 3.0, the token gets begin 2.5 and, by the same search, end 2.5.
					prevValue = null;
					nextValue = null;
					for (j = i - 1; j >= 0; j--)
					{
						if (bwords[j].end != null)
						{
							prevValue = bwords[j].end!;
							break;
						}
					}
					for (j = i + 1; j < bwords.Length; j++)
					{
						if (bwords[j].begin != null)
						{
							nextValue = bwords[j].begin!;
							break;
						}
					}
					if (prevValue != null && nextValue != null)
					{
						bwords[i].begin = prevValue.Value + (nextValue.Value - prevValue.Value) / 2.0f;
					}
					else if (prevValue != null)
					{
						bwords[i].begin = prevValue.Value;
					}
					else if (nextValue != null)
					{
						bwords[i].begin = nextValue.Value;
					}
					else
					{
						bwords[i].begin = 0.0f;
					}
				}
				if (bwords[i].end == null)
				{
					prevValue = null;
					nextValue = null;
					for (j = i - 1; j >= 0; j--)
					{
						if (bwords[j].end != null)
						{
							prevValue = bwords[j].end!;
							break;
						}
					}
					for (j = i + 1; j < bwords.Length; j++)
					{
						if (bwords[j].begin != null)
						{
							nextValue = bwords[j].begin!;
							break;
						}
					}
					if (prevValue != null && nextValue != null)
					{
						bwords[i].end = prevValue.Value + (nextValue.Value - prevValue.Value) / 2.0f;
					}
					else if (prevValue != null)
					{
						bwords[i].end = prevValue.Value;
					}
					else if (nextValue != null)
					{
						bwords[i].end = nextValue.Value;
					}
					else
					{
						bwords[i].end = bwords[i].begin;
					}
				}
				// Keeps begin non-negative and end not before begin.
				if (bwords[i].begin < 0.0f)
				{
					bwords[i].begin = 0.0f;
				}
				if (bwords[i].end < bwords[i].begin)
				{
					bwords[i].end = bwords[i].begin;
				}
			}
			// Per-line fold: earliest begin, latest end, confidence sum and word count.
			var result0 = new float?[lineNum];
			var result1 = new float?[lineNum];
			var result2 = new float?[lineNum];
			var count = new int?[lineNum];
			foreach (var bword in bwords)
			{
				result0[bword.line] = GetMinValue(result0[bword.line], bword.begin);
				result1[bword.line] = GetMaxValue(result1[bword.line], bword.end);
				result2[bword.line] = result2[bword.line].GetValueOrDefault() + bword.conf;
				count[bword.line] = count[bword.line].GetValueOrDefault() + 1;
			}
			for (i = 0; i < lineNum; i++)
			{
				// Lines with no aligned words get confidence 0, so the redistribution step below
				// treats them as low-confidence.
				if (result2[i] != null && count[i] != null && count[i] > 0)
				{
					result2[i] = result2[i] / (float)count[i]!;
				}
				else
				{
					result2[i] = 0.0f;
				}
			}
			// A line with no words starts at the nearest earlier line's end (0 if none) and ends
			// at the nearest later line's start, else its own start; earlier lines are already
			// filled, later ones only if they had words.
			for (i = 0; i < lineNum; i++)
			{
				if (result0[i] == null)
				{
					for (j = i - 1; j >= 0; j--)
					{
						if (result1[j] != null)
						{
							result0[i] = result1[j];
							break;
						}
					}
					if (result0[i] == null)
					{
						result0[i] = 0.0f;
					}
				}
				if (result1[i] == null)
				{
					for (j = i + 1; j < lineNum; j++)
					{
						if (result0[j] != null)
						{
							result1[i] = result0[j];
							break;
						}
					}
					if (result1[i] == null)
					{
						result1[i] = result0[i];
					}
				}
			}
			for (i = 0; i + 1 < lineNum; i++)
			{
				// A gap under one second is closed by moving the end to the next start, which also
				// trims any overlap.
				if (result0[i + 1] - result1[i] < 1.0f)
				{
					result1[i] = result0[i + 1];
				}
			}
			for (i = 0; i < lineNum; i++)
			{
				// Lines under 0.2 s are spread out: the run grows backward over lines with
				// confidence under 0.7 and forward over lines that are short or low-confidence,
				// takes one neighbouring line on each side as an anchor where possible, and the
				// span is then split into equal slices.
				if (result1[i] - result0[i] < 0.2f)
				{
					int start = i;
					while (start - 1 >= 0 && result2[start - 1] < 0.7f)
					{
						start--;
					}
					int end = i;
					while (end + 1 < lineNum && (result1[end + 1] - result0[end + 1] < 0.2f || result2[end + 1] < 0.7f))
					{
						end++;
					}
					var bstart = result0[start];
					// The earlier anchor is used only when a later line also exists, tested before
					// end is extended.
					if (start - 1 >= 0 && end + 1 < lineNum)
					{
						bstart = result0[start - 1];
						start -= 1;
					}
					float? bend;
					if (end + 1 < lineNum)
					{
						bend = result1[end + 1];
						end += 1;
					}
					else
					{
						bend = result1[lineNum - 1];
						end = lineNum - 1;
						// At the last line there is no later anchor; a span still under 0.2 s is
						// stretched by one second per line in the run.
						if (bend - bstart < 0.2f)
						{
							bend += (end - start + 1);
						}
					}
					int length = end - start + 1;
					float dur = (float)(bend - bstart) / length - 0.001f;
					if (dur <= 0f)
					{
						// Only reported; the slices are still written.
						Console.Error.WriteLine("aligner edge case: duration zero or negative");
					}
					for (j = start; j <= end; j++)
					{
						result0[j] = bstart;
						result1[j] = bstart + dur;
						bstart += dur;
					}
					// Continues after the run, so its lines are not revisited.
					i = end;
				}
			}
			return (result0, result1, result2);
		}
		enum EditType
		{
			Match,
			Substitution,
			Deletion,
			Insertion
		}

		/// <summary>
		/// Cost-table cell holding the lowest cost to reach it and the edit that produced it, used
		/// for backtracking.
		/// </summary>
		class Result
		{
			public float cost;
			public EditType editType;
			public Result(float cost, EditType editType)
			{
				this.cost = cost;
				this.editType = editType;
			}
		}

		/// <summary>
		/// Weighted edit alignment: match 0, insertion (extra recognized word) 0.9, deletion (token
		/// with no recognized word) 1.0, substitution 1.1. Output has one ResultWord per reference
		/// token, in order, carrying the reference word and line.
		/// </summary>
		public static ResultWord[] Align(Token[] reference, ResultWord[] hyp)
		{
			Result[,] D = new Result[reference.Length + 1, hyp.Length + 1];
			D[0, 0] = new Result(0.0f, EditType.Match);
			int i;
			int j;
			for (i = 1; i <= hyp.Length; i++)
			{
				// penalty for inserts is 1.0 at the start. 0.9 afterwards
				D[0, i] = new Result(i, EditType.Insertion);
			}
			for (i = 1; i <= reference.Length; i++)
			{
				// The edges are pure insertions or deletions, so backtracking from any edge cell
				// reaches the origin.
				D[i, 0] = new Result(i, EditType.Deletion);
			}
			// Calculate Levenshtein distance
			for (i = 1; i <= reference.Length; i++)
			{
				for (j = 1; j <= hyp.Length; j++)
				{
					// The insertion score always stays below this bound, so every cell gets a
					// Result; later candidates replace it only when strictly lower, so ties keep
					// insertion, then deletion.
					float min = reference.Length + hyp.Length;
					// Insertion
					float score;
					score = D[i, j - 1].cost + 0.9f;
					if (score < min)
					{
						min = score;
						D[i, j] = new Result(score, EditType.Insertion);
					}
					// Deletion
					score = D[i - 1, j].cost + 1.0f;
					if (score < min)
					{
						min = score;
						D[i, j] = new Result(score, EditType.Deletion);
					}
					// Match
					if (reference[i - 1].word == hyp[j - 1].word)
					{
						score = D[i - 1, j - 1].cost + 0.0f;
						if (score < min)
						{
							min = score;
							D[i, j] = new Result(score, EditType.Match);
						}
					}
					else
					{
						// Substitute
						score = D[i - 1, j - 1].cost + 1.1f;
						if (score < min)
						{
							min = score;
							D[i, j] = new Result(score, EditType.Substitution);
						}
					}
				}
			}
			// Edits are pushed while backtracking so they pop in forward order; the walk ends with
			// i and j at 0, ready for the forward pass.
			var path = new Stack<EditType>();
			i = D.GetLength(0) - 1;
			j = D.GetLength(1) - 1;
			int substitutions = 0;
			int insertions = 0;
			int deletions = 0;
			while (i > 0 || j > 0)
			{
				var res = D[i, j];
				path.Push(res.editType);
				switch (res.editType)
				{
					case EditType.Match:
						j--;
						i--;
						break;
					case EditType.Substitution:
						j--;
						i--;
						substitutions++;
						break;
					case EditType.Insertion:
						j--;
						insertions++;
						break;
					case EditType.Deletion:
						i--;
						deletions++;
						break;
				}
			}
			// Walk through the edit operations to create the aligned results
			var alignedHyp2 = new List<ResultWord>();
			while (path.Count > 0)
			{
				var edit = path.Pop();
				switch (edit)
				{
					case EditType.Match:
						// Matched and substituted tokens take the recognized word's times;
						// substitutions halve its confidence.
						alignedHyp2.Add(new ResultWord(reference[i].word, hyp[j].begin, hyp[j].end, hyp[j].conf, reference[i].line));
						j++;
						i++;
						break;
					case EditType.Substitution:
						alignedHyp2.Add(new ResultWord(reference[i].word, hyp[j].begin, hyp[j].end, hyp[j].conf * 0.5f, reference[i].line));
						j++;
						i++;
						break;
					case EditType.Insertion:
						// Extra recognized words are dropped.
						j++;
						break;
					case EditType.Deletion:
						// Null times are filled later by ProcessResults.
						alignedHyp2.Add(new ResultWord(reference[i].word, null, null, 0.0f, reference[i].line));
						i++;
						break;
				}
			}
			return alignedHyp2.ToArray();
		}

		/// <summary>
		/// After FilterText, bracketed spans (parentheses already became brackets) and characters
		/// other than word characters, whitespace and apostrophes are removed; the result is not
		/// trimmed, so "[laughs] hi" becomes " hi".
		/// </summary>
		public static string[] CleanText(string[] lines)
		{
			List<string> cleanText = new List<string>();
			foreach (var l in lines)
			{
				var cleaned = FilterText(l);
				cleaned = Regex.Replace(cleaned, @"\[.*?\]|\(.*?\)", "");
				cleaned = Regex.Replace(cleaned, @"[^\w\s']", "");
				cleaned = Regex.Replace(cleaned, @"\s+", " ");
				cleanText.Add(cleaned);
			}
			return cleanText.ToArray();
		}

		/// <summary>
		/// "hello [laughs] world (sighs)" becomes " hello world"; null or empty input is returned
		/// unchanged.
		/// </summary>
		public static string RemoveNonVerbalResults(string input)
		{
			// Check if the input is null or empty
			if (string.IsNullOrEmpty(input)) return input;

			// Remove bracketed text and replace with a space
			string withoutBrackets = Regex.Replace(input, @"\s*\[\s*.*?\s*\]\s*", " ");

			// Remove parenthesized text and replace with a space
			string withoutParens = Regex.Replace(withoutBrackets, @"\s*\(\s*[^)]*\s*\)\s*", " ");

			// Collapse multiple spaces into one and trim
			string collapsedSpaces = Regex.Replace(withoutParens, @"\s+", " ").Trim();

			// Ensure the text starts with a space if it's not empty
			if (!string.IsNullOrEmpty(collapsedSpaces))
			{
				collapsedSpaces = " " + collapsedSpaces;
			}

			return collapsedSpaces;
		}

		/// <summary>
		/// Distance counts array elements, not characters: each cleaned element is compared as a
		/// whole string, so two lines that differ by one word still cost 1. An empty array returns
		/// the other array's length.
		/// </summary>
		public static int LevenshteinDistance(string[] source1, string[] source2)
		{
			source1 = CleanText(source1);
			source2 = CleanText(source2);
			var source1Length = source1.Length;
			var source2Length = source2.Length;
			var matrix = new int[source1Length + 1, source2Length + 1];
			if (source1Length == 0)
				return source2Length;
			if (source2Length == 0)
				return source1Length;

			var i = 0;
			while (i <= source1Length)
				matrix[i, 0] = i++;

			var j = 0;
			while (j <= source2Length)
				matrix[0, j] = j++;

			for (i = 1; i <= source1Length; i++)
				for (j = 1; j <= source2Length; j++)
				{
					var cost = (source2[j - 1] == source1[i - 1]) ? 0 : 1;

					matrix[i, j] = Math.Min(
						Math.Min(matrix[i - 1, j] + 1, matrix[i, j - 1] + 1),
						matrix[i - 1, j - 1] + cost);
				}

			return matrix[source1Length, source2Length];
		}

		/// <summary>
		/// Element-level distance divided by the number of expected elements, truncated to four
		/// decimals; distance 1 over 3 elements gives 0.3333.
		/// </summary>
		public static double WordErrorRate(string[] currentResults, string[] expectedResults)
		{
			int numberOfWords = expectedResults.Length;
			int distance = LevenshteinDistance(currentResults, expectedResults);
			return Math.Truncate((double)distance / numberOfWords * 10000.0) / 10000.0;
		}
	}
}
