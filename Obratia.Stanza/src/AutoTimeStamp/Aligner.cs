/*
 * Turns recognizer word timings into a begin time, end time and average confidence for each input
 * text line. ProcessInput normalizes each line with FilterText into tokens tagged with their line
 * index, and builds the recognizer text, where bracketed spans and lines wrapped in ♪ become
 * "[unk]". ProcessResults parses recognizer JSON into words and maps them onto those tokens with
 * Align, a weighted edit-distance alignment. It then fills missing times, merges them per line,
 * closes small gaps and spreads out lines that are too short. lineNum must exceed every token's
 * line index, or the per-line arrays are indexed out of range.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Obratia.Stanza.AutoTimeStamp
{
	class Aligner
	{
		/// <summary>
		/// Round parentheses become square brackets, so parenthesized text is later treated as a
		/// bracketed span by ProcessInput.
		/// </summary>
		static Dictionary<char, char> replaceChars = new Dictionary<char, char>() { { '‘', '\'' }, { '’', '\'' }, { '“', '"' }, { '”', '"' }, { '(', '[' }, { ')', ']' } };
		/// <summary>
		/// A hyphen is also listed in whiteSpaceChars, which is checked first, so hyphens become
		/// spaces rather than being dropped.
		/// </summary>
		static char[] filterChars = { '"', '\r', '-', '.', ',', '!', '¡', '?', '¿', ':', ';', '<', '>', '«', '»' };
		static char[] whiteSpaceChars = { '\n', '\t', '-' };

		/// <summary>
		/// Example: "Hello,  “World”-now\n" gives "hello world now": the comma and quotes are
		/// dropped, the hyphen and newline become spaces, letters are lowercased, then runs of
		/// spaces collapse and the ends are trimmed.
		/// </summary>
		public static string FilterText(string text)
		{
			var resultSB = new StringBuilder();

			for(int i = 0; i < text.Length; i++)
			{
				char c = text[i];

				if(replaceChars.ContainsKey(c)){
					c = replaceChars[c];
				}
				

				if (whiteSpaceChars.Contains(c))
				{
					resultSB.Append(" ");
				}
				else
				{
					if (!filterChars.Contains(c))
					{
						resultSB.Append(Char.ToLower(c));
					}
				}
			}
			string result = Regex.Replace(resultSB.ToString(), @"[\s]+", " ");
			return result.Trim();
		}

		/// <summary>
		/// lineNum advances for every input line, even one yielding no tokens, so a token's line
		/// always equals its index in lines.
		/// </summary>
		public static (Token[] tokens, string text) ProcessInput(string[] lines)
		{
			var result = new List<Token>();
			var asrTextSB = new StringBuilder();


			// Not reset per line, so a bracketed span may cross words and lines.
			bool square = false;
			int lineNum = 0;

			foreach (var line in lines)
			{
				// The whole line contributes one "[unk]" and no tokens.
				if (line.StartsWith("♪") && line.EndsWith("♪"))
				{
					asrTextSB.Append("[unk] ");

					++lineNum;
					continue;
				}
				string text = FilterText(line);

				string[] splitted = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				

				foreach (var word in splitted)
				{
					// Every word becomes a token, bracketed ones included; only the recognizer
					// text omits them.
					result.Add(new Token(word, lineNum));
					if (word.StartsWith("["))
					{
						square = true;
					}
					if (!square)
					{
						asrTextSB.Append(word.Trim());
						asrTextSB.Append(" ");
					}
					// Example: "[door" and "slams]" give two tokens but only one "[unk]" in the
					// text; "[music]" alone also gives one.
					if (word.EndsWith("]"))
					{
						square = false;
						asrTextSB.Append("[unk] ");
					}
				}
				
				++lineNum;
			}

			return (result.ToArray(), asrTextSB.ToString().Trim());
		}

		/// <summary>
		/// Null means "no value yet", not zero: (null, 2.5) returns 2.5.
		/// </summary>
		static float? GetMinValue(float? v1, float? v2)
		{
			if (!v1.HasValue && !v2.HasValue)
			{
				return null;
			}

			if(v1.HasValue && !v2.HasValue)
			{
				return v1;
			}

			if (!v1.HasValue && v2.HasValue)
			{
				return v2;
			}

			return Math.Min(v1.Value, v2.Value);
		}

		static float? GetMaxValue(float? v1, float? v2)
		{
			if (!v1.HasValue && !v2.HasValue)
			{
				return null;
			}

			if (v1.HasValue && !v2.HasValue)
			{
				return v1;
			}

			if (!v1.HasValue && v2.HasValue)
			{
				return v2;
			}

			return Math.Max(v1.Value, v2.Value);
		}

		/// <summary>
		/// Each result string is JSON whose "result" array holds objects with word, start, end and
		/// conf; words are lowercased to match FilterText tokens. Throws if no words are parsed at
		/// all.
		/// </summary>
		public static (float?[] begin, float?[] end, float?[] confidence) ProcessResults(Token[] tokens, string[] lines, int lineNum, IEnumerable<string> results)
		{
			var resultsHyp = new List<ResultWord>();

			foreach (string hyp in results)
			{
				dynamic jobject = JsonConvert.DeserializeObject(hyp);
				if (!(jobject == null || jobject?.result == null))
				{
					foreach (var word in jobject?.result ?? Enumerable.Empty<object>())
					{
						// Line -1 is a placeholder; Align copies the line from the matched
						// reference token.
						resultsHyp.Add(new ResultWord(((string)word.word.Value).ToLower(), (float)word.start.Value, (float)word.end.Value, (float)word.conf.Value, -1));
					}
				}
			}

			if(resultsHyp.Count == 0)
			{
				throw new Exception("No results from recognizer");
			}

			var alignResults = Align(tokens, resultsHyp.ToArray());

			// Tokens the recognizer missed get begin from the nearest earlier end (else 0) and end
			// from the nearest later begin (else their own begin). Example: [1.0–1.4], [none],
			// [2.0–2.3] makes the middle word 1.4–2.0.
			for(int i = 0; i < alignResults.Length; i++)
			{
				if (!alignResults[i].begin.HasValue)
				{
					for(int j = i - 1; j >= 0; j--)
					{
						if (alignResults[j].end.HasValue)
						{
							alignResults[i].begin = alignResults[j].end;
							break;
						}
					}
					if (!alignResults[i].begin.HasValue)
					{
						alignResults[i].begin = 0;
					}
				}
				if (!alignResults[i].end.HasValue)
				{
					for (int j = i + 1; j < alignResults.Length; j++)
					{
						if (alignResults[j].begin.HasValue)
						{
							alignResults[i].end = alignResults[j].begin;
							break;
						}
					}
					if (!alignResults[i].end.HasValue)
					{
						alignResults[i].end = alignResults[i].begin;
					}
				}
			}


			// Lines without tokens, such as ♪ lines, stay null here until the fill pass below.
			var resultBegin = new float?[lineNum];
			var resultEnd = new float?[lineNum];
			var resultConf = new float?[lineNum];

			var resultWords = new int?[lineNum];
			
			foreach (var result in alignResults)
			{
				resultBegin[result.line] = GetMinValue(resultBegin[result.line], result.begin);
				resultEnd[result.line] = GetMaxValue(resultEnd[result.line], result.end);
				// Summed here and divided below into a per-line average; lines with no words get
				// confidence 0.
				resultConf[result.line] = (resultConf[result.line] ?? 0) + result.conf;
				resultWords[result.line] = (resultWords[result.line] ?? 0) + 1;
			}

			for (int i = 0; i < lineNum; i++)
			{
				if(resultConf[i].HasValue && resultWords[i].HasValue && resultWords[i] > 0)
				{
					resultConf[i] = resultConf[i] / resultWords[i];
				}
				else
				{
					resultConf[i] = 0;
				}
			}


			// Same gap filling as for words, now between lines.
			for (int i = 0; i < lineNum; i++)
			{
				if (!resultBegin[i].HasValue)
				{
					for (int j = i - 1; j >= 0; j--)
					{
						if (resultEnd[j].HasValue)
						{
							resultBegin[i] = resultEnd[j];
							break;
						}
					}
					if (!resultBegin[i].HasValue)
					{
						resultBegin[i] = 0;
					}
				}
				if (!resultEnd[i].HasValue)
				{
					for (int j = i + 1; j < lineNum; j++)
					{
						if (resultBegin[j].HasValue)
						{
							resultEnd[i] = resultBegin[j];
							break;
						}
					}
					if (!resultEnd[i].HasValue)
					{
						resultEnd[i] = resultBegin[i];
					}
				}
			}

			// A gap under one second, or an overlap, is closed by moving the end to the next
			// line's begin: end 3.2 and next begin 3.9 give end 3.9.
			for (int i = 0; i + 1 < lineNum; i++)
			{
				float? nextResultDur = resultBegin[i + 1] - resultEnd[i];
				if(nextResultDur < 1.0f)
				{
					resultEnd[i] = resultBegin[i + 1];
				}
			}

			// A line shorter than 0.2 s is merged with nearby low-confidence (under 0.7) or short
			// lines, and their combined span is split evenly.
			for (int i = 0; i < lineNum; i++)
			{
				float? curResultDur = resultEnd[i] - resultBegin[i];
				if (curResultDur < 0.2f)
				{
					//find non empty lines:
					int pos1 = i;
					while (pos1 - 1 >= 0 && resultConf[pos1 - 1] < 0.7f)
					{
						pos1 -= 1;
					}

					int pos2 = i;
					while (pos2 + 1 < lineNum 
							&& (resultEnd[pos2 + 1] - resultBegin[pos2 + 1] < 0.2f || resultConf[pos2 + 1] < 0.7f)
						)
					{
						pos2 += 1;
					}

					float start = resultBegin[pos1].GetValueOrDefault();
					// Only when neighbours exist on both sides is the previous line pulled in as
					// the start anchor.
					if (pos1 - 1 >= 0 && pos2 + 1 < lineNum)
					{
						start = resultBegin[pos1 - 1].GetValueOrDefault();
						pos1 -= 1;
					}


					float end;
					if (pos2 + 1 < lineNum)
					{
						end = resultEnd[pos2 + 1].GetValueOrDefault();
						pos2 += 1;
					}
					else
					{
						end = resultEnd[lineNum - 1].GetValueOrDefault();
						pos2 = lineNum - 1;
						// At the end of the list, a span still under 0.2 s is stretched by one
						// second per line in the range.
						if(end - start < 0.2f)
						{
							end = end + (pos2 - pos1 + 1);
						}
					}



					int dif = pos2 - pos1 + 1;
					// Example: start 10, end 12, four lines gives step 0.499, so lines run
					// 10–10.499, 10.499–10.998 and so on, each beginning where the last ended.
					float step = (end - start) / dif - 0.001f;

					if(step <= 0)
					{
						Console.Error.WriteLine("aligner edge case: duration zero or negative");
					}


					for (int j = pos1; j <= pos2; j++)
					{
						resultBegin[j] = start;
						resultEnd[j] = start + step;
						start += step;
					}
					// Resumes after the redistributed range, since the loop's increment moves to
					// pos2 + 1.
					i = pos2;
				}
			}
			
			return (resultBegin, resultEnd, resultConf);
		}

		private enum EditType
		{
			Match,
			Substitution,
			Deletion,
			Insertion
		}
		
		private class Result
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
		/// Rows are reference tokens, columns recognized words. Costs: match 0, insertion (extra
		/// recognized word) 0.9, deletion (unrecognized token) 1, substitution 1.1. Since 1.1 &lt;
		/// 0.9 + 1, a mismatched pair is preferred to a separate insertion and deletion.
		/// </summary>
		public static ResultWord[] Align(Token[] reference, ResultWord[] hyp)
		{
			Result[,] matrix = new Result[reference.Length + 1, hyp.Length + 1];

			matrix[0, 0] = new Result(0, EditType.Match);

			for (int i = 1; i <= hyp.Length; i++)
			{
				matrix[0, i] = new Result(i, EditType.Insertion);
			}

			for (int j = 1; j <= reference.Length; j++)
			{
				matrix[j, 0] = new Result(j, EditType.Deletion);
			}

			for (int j = 1; j <= reference.Length; j++)
			{
				for (int i = 1; i <= hyp.Length; i++)
				{
					// Upper bound: the insertion candidate is always below it, so every cell is
					// assigned. Strict comparisons let the earlier candidate win ties.
					float minCost = reference.Length + hyp.Length; // max cost
					float currCost = matrix[j, i - 1].cost + 0.9f;
					if (currCost < minCost)
					{
						minCost = currCost;
						matrix[j, i] = new Result(currCost, EditType.Insertion);
					}

					currCost = matrix[j - 1, i].cost + 1;
					if (currCost < minCost)
					{
						minCost = currCost;
						matrix[j, i] = new Result(currCost, EditType.Deletion);
					}

					if (reference[j - 1].word == hyp[i - 1].word)
					{
						currCost = matrix[j - 1, i - 1].cost;
						if (currCost < minCost)
						{
							minCost = currCost;
							matrix[j, i] = new Result(currCost, EditType.Match);
						}
					}
					else
					{
						currCost = matrix[j - 1, i - 1].cost + 1.1f;
						if (currCost < minCost)
						{
							minCost = currCost;
							matrix[j, i] = new Result(currCost, EditType.Substitution);
						}
					}

				}
			}
			

			// Backtracks from the bottom-right cell; the stack reverses the path into forward
			// order, and x and y end at 0 and are reused as forward indices.
			Stack<EditType> alignView = new Stack<EditType>();
			int x = matrix.GetLength(0) - 1;
			int y = matrix.GetLength(1) - 1;

			int substits = 0;
			int insertions = 0;
			int deletions = 0;
			while (x > 0 || y > 0)
			{
				alignView.Push(matrix[x, y].editType);

				switch (matrix[x, y].editType)
				{
					case EditType.Match:
						y--;
						x--;
						break;
					case EditType.Substitution:
						y--;
						x--;
						substits++;
						break;
					case EditType.Insertion:
						y--;
						insertions++;
						break;
					case EditType.Deletion:
						x--;
						deletions++;
						break;
				}
			}

			var report = new List<ResultWord>();

			while (alignView.Count > 0)
			{
				var operation = alignView.Pop();
				switch (operation)
				{
					case EditType.Match:
						report.Add(new ResultWord(reference[x].word, hyp[y].begin, hyp[y].end, hyp[y].conf, reference[x].line));
						y++;
						x++;
						break;
					case EditType.Substitution:
						// Mismatched words keep the recognizer's timing but only half its
						// confidence.
						report.Add(new ResultWord(reference[x].word, hyp[y].begin, hyp[y].end, hyp[y].conf * 0.5f, reference[x].line));
						y++;
						x++;
						break;
					// Recognized words with no reference token are dropped, so the output has one
					// entry per reference token, in order.
					case EditType.Insertion:
						y++;
						break;
					case EditType.Deletion:
						// No timing and zero confidence; ProcessResults fills the times from
						// neighbours.
						report.Add(new ResultWord(reference[x].word, null, null, 0, reference[x].line));
						x++;
						break;
				}
			}

			return report.ToArray();
		}

	}
}
