/*
 * Edits TTML paragraph elements through their plain text, in which each br counts as one newline
 * and each whitespace run as one space. ExtractPlainText reads that text, and Substring and Insert
 * map a plain-text offset back onto the text node that holds it. Normalize tidies a tree after
 * edits by merging neighbouring spans with equal attributes, collapsing whitespace, stripping edge
 * breaks and wrapping loose paragraph text in spans. The reflow methods decide the new lines as
 * strings, replace every break with a space, insert br elements at computed offsets and normalize
 * again. Many of them return the untouched input when a limit can't be met.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Obratia.Stanza.Persistence;
using Obratia.Stanza.Ttml;
using Obratia.Stanza.Validation.Rules;

namespace Obratia.Stanza
{
    public static class TTMLFormatting
    {
        /// <summary>
        /// Every run of non-newline whitespace in extracted plain text is reduced to this one
        /// space, and the reflow code treats it as the word boundary.
        /// </summary>
        public static readonly string WORD_SEPARATOR = " ";
        /// <summary>
        /// Extracted plain text uses this character only for a br element; newline characters
        /// inside text nodes are dropped during extraction.
        /// </summary>
        public static readonly string LINE_SEPARATOR = "\n";
        /// <summary>
        /// The plain-text and reflow helpers match br elements under this namespace, while
        /// Normalize, RemoveSpacesAtStartOfLines and ExcludeLineBreakFromSpanElement match them
        /// under TtmlNamespaces.Ttml.
        /// </summary>
        public static readonly XNamespace TTML_NAME_SPACE = "http://www.w3.org/ns/ttml";
        public static readonly int MAX_LINE_COUNT = 4;

        /// <summary>
        /// Parses a whole serialized document and extracts from its root, so malformed XML surfaces
        /// as the XmlException thrown by XDocument.Parse.
        /// </summary>
        public static string GetPlainText(string xml)
        {
            var xmlDoc = XDocument.Parse(xml);
            return ExtractPlainText(xmlDoc.Root);
        }

        /// <summary>
        /// Extension form: serializes the element and parses it back, so extraction runs on a
        /// detached copy and the caller's tree is never touched.
        /// </summary>
        public static string GetPlainText(this XElement xml)
        {
            var xmlDoc = XElement.Parse(xml.ToString());
            return ExtractPlainText(xmlDoc);
        }

        /// <summary>
        /// Splitting with StringSplitOptions.None keeps empty lines, so N breaks yield N + 1
        /// entries; a paragraph without breaks gives one line, and an empty one gives a single
        /// empty string.
        /// </summary>
        public static string[] GetPlainTextLines(XElement xml)
        {
            var plainText = GetPlainText(xml);
            return plainText.Split(new[] { LINE_SEPARATOR }, StringSplitOptions.None);
        }

        /// <summary>
        /// Works on a deep copy, so the input is unchanged, and Substring then cuts the copy down
        /// to the requested plain-text range. For &lt;p&gt;&lt;span&gt;Hello
        /// &lt;/span&gt;&lt;span&gt;world&lt;/span&gt;&lt;/p&gt; with start 6 and length 3, the
        /// first span is dropped and the result is &lt;p&gt;&lt;span&gt;wor&lt;/span&gt;&lt;/p&gt;.
        /// </summary>
        public static XElement GetSubstring(XElement ttmlParagraph, int start, int length)
        {
            var paragraph = new XElement(ttmlParagraph);
            Substring(paragraph, start, length);
            return paragraph;
        }

        /// <summary>
        /// Builds a copy of destination followed by source's nodes. One space is added first only
        /// when the destination's plain text is non-empty and ends in neither a space nor a line
        /// break, so 'a' and 'b' give 'a b' while 'a ' and 'b' also give 'a b'. Add clones nodes
        /// that already have a parent, so source keeps its children.
        /// </summary>
        public static XElement AppendContents(XElement destination, XElement source)
        {
            var result = new XElement(destination);
            var plainText = GetPlainText(destination);
            if (plainText.Length > 0 && !plainText.EndsWith(WORD_SEPARATOR) && !plainText.EndsWith(LINE_SEPARATOR))
            {
                result.Add(new XText(WORD_SEPARATOR));
            }
            result.Add(source.Nodes());
            return result;
        }

        /// <summary>
        /// Decides whether two attributes, either of which may be null, count as equal for span
        /// merging. Two nulls match, and a single null does not. Names must agree, and tts:color or
        /// tts:backgroundColor values are compared after TtmlWrapperHelper.ParseColor, so different
        /// spellings of one color still match. Any other attribute needs the identical string
        /// value.
        /// </summary>
        private static bool AttributeEquals(XAttribute a, XAttribute b)
        {
            if (a != null && b == null)
            {
                return false;   // in a, not in b
            }
            else if (a == null && b != null)
            {
                return false;   // in b, not in a
            }
            else if (a == null && b == null)
            {
                return true;    // matching nulls
            }

            if (a.Name != b.Name)
            {
                return false;
            }
            else if (a.Name == TtmlNamespaces.Tts + "color" || a.Name == TtmlNamespaces.Tts + "backgroundColor")
            {
                // Ignore case.
                //
                // Normalizing color attributes here to common value to avoid differential serialization behavior
                var aColor = TtmlWrapperHelper.ParseColor(a);
                var bColor = TtmlWrapperHelper.ParseColor(b);

                if (aColor != bColor)
                {
                    return false;
                }
            }
            else if (a.Value != b.Value)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Two-way check: the first loop proves every attribute of a has an equal counterpart in b,
        /// so the second only has to find attributes present in b but missing from a. Namespace
        /// declarations are attributes too, so a span that declares xmlns:tts differs from one that
        /// doesn't.
        /// </summary>
        private static bool HasEqualAttributes(XElement a, XElement b)
        {
            foreach (var attr in a.Attributes())
            {
                if (!AttributeEquals(attr, b.Attribute(attr.Name)))
                {
                    return false;
                }
            }

            foreach (var attr in b.Attributes())
            {
                var other = a.Attribute(attr.Name);
                if (other == null)
                {
                    return false;
                } // else we already covered the requirement for equal attribute values
            }

            return true;
        }

        /// <summary>
        /// Rewrites a subtree in place into a canonical shape. The importing flag only affects the
        /// node passed in, because recursive calls use the default; leading whitespace is therefore
        /// trimmed only on a paragraph given directly.
        /// </summary>
        public static void Normalize(XNode node, bool importing = false)
        {
            var element = node as XElement;
            if (element != null)
            {
                // ToList takes a snapshot because attributes are removed and added inside the
                // loop. Any attribute whose value is the tts namespace URI under a prefix other
                // than tts is replaced by an xmlns:tts declaration, so that namespace is declared
                // under the tts prefix.
                foreach (var attributes in element.Attributes().ToList())
                {
                    if ((XNamespace)attributes.Value == TtmlNamespaces.Tts && attributes.Name != XNamespace.Xmlns + "tts")
                    {
                        attributes.Remove();
                        element.Add(new XAttribute(XNamespace.Xmlns + "tts", TtmlNamespaces.Tts));
                    }
                }

                // Span rules: an empty span that has a parent is deleted and processing stops
                // there. Otherwise every immediately following span with equal attributes is
                // folded into this one, so <span>a</span><span>b</span> becomes <span>ab</span>.
                if (element.Name == TtmlNamespaces.Ttml + "span")
                {
                    if (element.Parent != null && !element.Nodes().Any())
                    {
                        element.Remove();
                        return;
                    }
                    else
                    {
                        while (node.NextNode is XElement &&
                               ((XElement)node.NextNode).Name == TtmlNamespaces.Ttml + "span" &&
                               HasEqualAttributes(element, (XElement)node.NextNode))
                        {
                            element.Add(((XElement)node.NextNode).Nodes());
                            ((XElement)node.NextNode).Remove();
                        }
                    }

                    // A span holding only one space is redundant when a neighbouring element
                    // already supplies the space at the junction; otherwise the space is moved
                    // into a suitable neighbour. Only element siblings are checked, so a
                    // neighbouring text node never causes removal.
                    if (element.Value == " ")
                    {
                        var previous = element.PreviousNode as XElement;
                        var next = element.NextNode as XElement;

                        if (previous != null && previous.Value.EndsWith(' ') ||
                            next != null && next.Value.StartsWith(' '))
                        {
                            element.Remove();
                        }
                        else if (previous != null && next !=null &&
                            previous.Name == TtmlNamespaces.Ttml + "span" &&
                            next.Name == previous.Name &&
                            HasEqualAttributes(previous, next))
                        {
                            // Equal neighbours around the lone space are joined into the previous
                            // span with the space between them. The merged span is normalized
                            // again because it may now match its new next sibling.
                            previous.Add(new XText(" "));
                            previous.Add(next.Nodes());
                            element.Remove();
                            next.Remove();

                            Normalize(previous);
                        }
                        else if (next != null && next.Name == TtmlNamespaces.Ttml + "span")
                        {
                            // With no equal pair, the space moves to the front of a following
                            // span, and that span is normalized again.
                            next.AddFirst(new XText(" "));
                            element.Remove();

                            Normalize(next);
                        }
                    }
                    else if (element.Value.EndsWith(' '))
                    {
                        // A span that ends in a space, followed by an element that starts with
                        // one, loses its own trailing whitespace, which leaves a single space at
                        // the join.
                        var next = element.NextNode as XElement;
                        if (next != null && next.Value.StartsWith(' '))
                        {
                            TrimEnd(element);
                        }
                    }
                }
                else if (element.Name == TtmlNamespaces.Ttml + "br")
                {
                    // Whitespace just before a break has no place in the rendered line, so the
                    // last text reached through the previous sibling is trimmed at its end.
                    TrimEnd(element.PreviousNode);
                }
                else if (element.Name == TtmlNamespaces.Ttml + "p")
                {
                    // Avoid &#10; (line break) entities by excluding the Environment.NewLine from being inside of a span element.
                    // Placement of the newline seqment within the span element causes a &#10; entity in the output xml.
                    //
                    ExcludeLineBreakFromSpanElement(element);
                    // Strip leading breaks
                    while((element.FirstNode is XElement) && ((XElement)element.FirstNode).Name == TtmlNamespaces.Ttml + "br")
                    {
                        // Breaks at either edge of the paragraph would only render empty lines.
                        // Only direct children are checked, after ExcludeLineBreakFromSpanElement
                        // has lifted breaks out of spans.
                        element.FirstNode.Remove();
                    }

                    // Strip trailing breaks
                    while ((element.LastNode is XElement) && ((XElement)element.LastNode).Name == TtmlNamespaces.Ttml + "br")
                    {
                        element.LastNode.Remove();
                    }

                    // Trim the leading edge if importing
                    if(importing)
                    {
                        // Only when importing, leading whitespace-only text nodes are dropped and
                        // the first remaining text node is trimmed at its start; trailing
                        // whitespace is trimmed in every case just below.
                        while (element.FirstNode is XText && string.IsNullOrWhiteSpace(((XText)element.FirstNode).Value))
                        {
                            element.FirstNode.Remove();
                        }
                        if(element.FirstNode is XText)
                        {
                            ((XText)element.FirstNode).Value = ((XText)element.FirstNode).Value.TrimStart();
                        }
                    }

                    // Whitespace-only text nodes at the end go first, so the TrimEnd after them
                    // reaches a node that holds visible text.
                    while (element.LastNode is XText && string.IsNullOrWhiteSpace(((XText)element.LastNode).Value))
                    {
                        element.LastNode.Remove();
                    }
                    if (element.LastNode is XText)
                    {
                        ((XText)element.LastNode).Value = ((XText)element.LastNode).Value.TrimEnd();
                    }

                    // Snapshot of children, since whitespace nodes next to each direct br are
                    // removed in the loop. Whitespace before a break is always trimmed, and
                    // whitespace after it only when importing.
                    foreach(XNode xNode in element.Nodes().ToList())
                    {
                        XElement xElement = xNode as XElement;

                        if (xElement != null && xElement.Name == TtmlNamespaces.Ttml + "br")
                        {
                            while (xElement.PreviousNode is XText && string.IsNullOrWhiteSpace(((XText)xElement.PreviousNode).Value))
                            {
                                xElement.PreviousNode.Remove();
                            }
                            if(xElement.PreviousNode is XText)
                            {
                                ((XText)xElement.PreviousNode).Value = ((XText)xElement.PreviousNode).Value.TrimEnd();
                            }

                            if (importing)
                            {
                                while (xElement.NextNode is XText && string.IsNullOrWhiteSpace(((XText)xElement.NextNode).Value))
                                {
                                    xElement.NextNode.Remove();
                                }
                                if (xElement.NextNode is XText)
                                {
                                    ((XText)xElement.NextNode).Value = ((XText)xElement.NextNode).Value.TrimStart();
                                }
                            }
                        }
                    }

                    // Each direct text child is wrapped in a bare span, so the recursion that
                    // follows can merge these spans with neighbouring spans that have no
                    // attributes.
                    foreach (var child in element.Nodes().ToList())
                    {
                        if(child is XText)
                        {
                            XElement span = new XElement(TtmlNamespaces.Ttml + "span");
                            span.Add(child);
                            child.ReplaceWith(span);
                        }
                    }
                }

                // Recursion runs over a snapshot because children may be merged away or removed
                // while their siblings are being processed.
                foreach (var child in element.Nodes().ToList())
                {
                    Normalize(child);
                }
            }
            else
            {
                var text = node as XText;
                if (text != null)
                {
                    // Adjacent text nodes are merged first, so whitespace collapsing and the
                    // lone-space checks below see the whole run.
                    while (node.NextNode is XText)
                    {
                        text.Value = text.Value + ((XText)node.NextNode).Value;
                        ((XText)node.NextNode).Remove();
                    }

                    // Any run of whitespace, including the no-break space U+00A0, becomes one
                    // WORD_SEPARATOR, so a space, a no-break space and a tab in a row become one
                    // space.
                    text.Value = Regex.Replace(text.Value, @"[\s\u00a0]+", TTMLFormatting.WORD_SEPARATOR);

                    // A text node that is now a single space between two spans with equal
                    // attributes is absorbed into the left span, together with the right span's
                    // content. Otherwise, if a span follows, the space moves to its start. In both
                    // cases the receiving span is normalized again.
                    if (text.Value == TTMLFormatting.WORD_SEPARATOR)
                    {
                        var leftSibling = text.PreviousNode as XElement;
                        var rightSibling = text.NextNode as XElement;

                        if (leftSibling != null && rightSibling != null &&
                            leftSibling.Name == TtmlNamespaces.Ttml + "span" &&
                            rightSibling.Name == leftSibling.Name &&
                            HasEqualAttributes(leftSibling, rightSibling))
                        {
                            leftSibling.Add(new XText(TTMLFormatting.WORD_SEPARATOR));
                            leftSibling.Add(rightSibling.Nodes());
                            text.Remove();
                            rightSibling.Remove();

                            Normalize(leftSibling);
                        }
                        else if (rightSibling != null &&
                                 rightSibling.Name == TtmlNamespaces.Ttml + "span")
                        {
                            rightSibling.AddFirst(new XText(TTMLFormatting.WORD_SEPARATOR));
                            node.Remove();
                            Normalize(rightSibling);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One output line of the word-wrap layout: Line is its 1-based number, and First and Last
        /// are the 1-based, inclusive indexes of the first and last token on it.
        /// </summary>
        private record WordWrapSolution(int Line, int First, int Last);

        // Dynamic programming word wrap solution
        //
        private static int GetWordWrapSolution(int[] solution, int size, List<WordWrapSolution> results)
        {
            int line;
            if (solution[size] == 1)
            {
                line = 1;
            }
            else
            {
                line = GetWordWrapSolution(solution, solution[size] - 1, results) + 1;
            }
            results.Add(new WordWrapSolution(line, solution[size], size));
            return line;
        }

        /// <summary>
        /// Turns every break in the paragraph into a plain space, so the text reads as one line.
        /// The first br is looked up afresh after each replacement instead of enumerating
        /// Descendants while the tree changes. Descendants whose IsEmpty is true are then removed,
        /// and the paragraph is normalized, which merges spans the breaks used to separate.
        /// </summary>
        public static void ReplaceBreaksWithSpace(XElement paragraph)
        {
            XElement firstBreak = paragraph.Descendants(TTML_NAME_SPACE + "br").FirstOrDefault();
            while (firstBreak != null)
            {
                // Replace breaks with WORD_SEPARATOR, this is the common TTML element that wrapper wants to work with.
                //
                firstBreak.ReplaceWith(new XText(WORD_SEPARATOR));
                firstBreak = paragraph.Descendants(TTML_NAME_SPACE + "br").FirstOrDefault();
            }
            paragraph.Descendants().Where(a => a.IsEmpty).Remove();

            Normalize(paragraph);
        }

        /// <summary>
        /// Reflows the paragraph so that no line is longer than maxLineLength, choosing breaks that
        /// minimize the sum of squared unused space over all lines, the last one included. Existing
        /// breaks are discarded and the whole text is reflowed. The input comes back unchanged when
        /// maxLineLength is zero or less, when the lines already fit, when there is only one token,
        /// or when a token is longer than the limit.
        /// </summary>
        public static XElement WordWrap(XElement paragraph, int maxLineLength)
        {
            if(maxLineLength <= 0)
            {
                return paragraph;    // Bypass for desiredMaxLineLength = 0
            }
            XElement result = new XElement(paragraph);
            Normalize(result);

            // Measured on the normalized copy, but the original paragraph is what comes back when
            // it already fits.
            int actualLineLength = GetLongestLineLength(result);
            if (actualLineLength <= maxLineLength)
            {
                return paragraph;
            }

            // Strip the breaks or we can get in the situtation where the break is embedded in the middle of a span element
            // which works against us finding the indexes we'll need to insert the breaks later.
            // Insert(...) will find the proper break location and ignore the WORD_SEPARATOR in a span element.
            // Replace with the WORD_SEPARATOR: if we didn't then the algorithm would stack line breaks together.
            // Eg.
            // "t\n\n\n\n\n\n\n\n\n\n\n\nt\n\n\n\n\n\n\n\n\n\n\n\nt\n\n\nt"
            //
            ReplaceBreaksWithSpace(result);

            // Regex.Split includes captured group text in its result, so separators become tokens
            // of their own: 'ab cd ef' splits into 'ab', ' ', 'cd', ' ', 'ef', which is five
            // tokens. Because spaces are tokens, summed token lengths are plain-text offsets, and
            // line widths need no separator added.
            String plainTextToWordWrap = GetPlainText(result);
            // Split by the WORD_SEPARATOR 1 or more in the data.
            string[] words = Regex.Split(plainTextToWordWrap, "( )+");
            // Marks an impossible line or an unreachable prefix in the tables below; it is tested
            // before any addition, so it is never summed.
            const int MAXIMUM_LINE_CHARACTER_COUNT = Int32.MaxValue;
            int numberOfWords = words.Length;
            // A single token has nowhere to break.
            if (numberOfWords <= 1)
            {
                return paragraph;
            }

            // the amount of unused space between the last character in a line and the margin.
            var unusedSpaceFromWordStartToLineEnd = new int[numberOfWords + 1, numberOfWords + 1];

            // square of the unused space
            var quadraticSpaceFromWordStartToLineEnd = new int[numberOfWords + 1, numberOfWords + 1];
            // All tables are indexed 1-based by token. accurate[0] stands for the empty prefix;
            // accurate[j] will hold the least total cost of laying out tokens 1..j, and
            // solution[j] the first token of the last line in that best layout.
            var accurate = new int[numberOfWords + 1];
            var solution = new int[numberOfWords + 1];

            // unusedSpaceFromWordStartToLineEnd[i, j] is maxLineLength minus the combined length
            // of tokens i..j, filled by subtracting one more token per step. With limit 5 and
            // tokens 'ab', ' ', 'cd', the row for i = 1 reads 3, 2, 0.
            for (var i = 1; i <= numberOfWords; i++)
            {
                unusedSpaceFromWordStartToLineEnd[i, i] = maxLineLength - words[i - 1].Length;
                for (var j = i + 1; j <= numberOfWords; j++)
                {
                    unusedSpaceFromWordStartToLineEnd[i, j] = unusedSpaceFromWordStartToLineEnd[i, j - 1] - words[j - 1].Length;
                }
            }


            // A negative remainder means tokens i..j overflow the line, so they get the sentinel.
            // Any other line costs the square of its remainder, so an exact fit costs 0, and slack
            // of 4 and 0 (cost 16) is worse than 2 and 2 (cost 8).
            for (var i = 1; i <= numberOfWords; i++)
            {
                for (var j = i; j <= numberOfWords; j++)
                {
                    if (unusedSpaceFromWordStartToLineEnd[i, j] < 0)
                    {
                        // don't split words
                        quadraticSpaceFromWordStartToLineEnd[i, j] = MAXIMUM_LINE_CHARACTER_COUNT;
                    }
                    else
                    {
                        // get square
                        quadraticSpaceFromWordStartToLineEnd[i, j] = (unusedSpaceFromWordStartToLineEnd[i, j] * unusedSpaceFromWordStartToLineEnd[i, j]);
                    }
                }
            }

            // Each prefix 1..j takes the cheapest first token i for its last line, added to the
            // best cost of the tokens before i. The strict comparison keeps the smallest i on
            // ties, giving the last line as many tokens as possible. With limit 5 and 'ab cd ef'
            // this ends with accurate[5] = 4, solution[5] = 3 and solution[2] = 1, which are the
            // lines 'ab ' and 'cd ef'.
            accurate[0] = 0;
            for (var j = 1; j <= numberOfWords; j++)
            {
                accurate[j] = MAXIMUM_LINE_CHARACTER_COUNT;
                for (var i = 1; i <= j; i++)
                {
                    if (accurate[i - 1] != MAXIMUM_LINE_CHARACTER_COUNT && quadraticSpaceFromWordStartToLineEnd[i, j] != MAXIMUM_LINE_CHARACTER_COUNT &&
                        (accurate[i - 1] + quadraticSpaceFromWordStartToLineEnd[i, j] < accurate[j]))
                    {
                        accurate[j] = accurate[i - 1] + quadraticSpaceFromWordStartToLineEnd[i, j];
                        solution[j] = i;
                    }
                }
            }

            // There may be therectically millions of groups of breaks (\n\n\n\n\n\n\n\n\n\n\n\n) that get inserted...
            // Don't get into a situation where we cause the C# recursion depth limiter to cause a stack overflow...
            //
            List<WordWrapSolution> wordWrap = new List<WordWrapSolution>();
            // A token longer than the limit leaves no layout, so the reconstruction throws
            // IndexOutOfRangeException and the original paragraph is returned.
            try
            {
                GetWordWrapSolution(solution, numberOfWords, wordWrap);
            }
            catch (IndexOutOfRangeException)
            {
                return paragraph;   // String truncation may occur, default to what was passed.
            }

            // Running plain-text offset into result, in which each inserted br counts as one
            // character. For 'ab cd ef' the first line covers tokens 1..2, so its break goes at
            // offset 3, just after 'ab '.
            int offsetWithWhitespace = 0;
            foreach (WordWrapSolution wrap in wordWrap)
            {
                // Entries are in line order, so the last one is the final line, which needs no
                // break after it.
                if (wrap.Last == words.Length)    // last chunk
                {
                    break;
                }
                for (int i = wrap.First; i <= wrap.Last; ++i)
                {
                    offsetWithWhitespace += words[i - 1].Length;
                }
                // Insert trims whitespace on both sides of the split and reports how many
                // characters it removed; the offset then gains one for the br and loses the
                // trimmed characters. At offset 3 in 'ab cd ef', the space before the split is
                // trimmed, change is 1, and the offset stays 3, which is where 'cd' now starts
                // after 'ab' and the break.
                int change = Insert(result, offsetWithWhitespace, new XElement(TTML_NAME_SPACE + "br", String.Empty));
                offsetWithWhitespace += (1 - change); // change the offset by the number of characters inserted
            }
            // Insert can leave split text nodes and spaces at line starts, so the copy is
            // normalized and the first text of each new line is trimmed.
            Normalize(result);
            RemoveSpacesAtStartOfLines(result);

            return result;
        }

        // Gets the length of the longest break seperated segment
        //
        private static int GetLongestLineLength(XElement paragraph)
        {
            // Width of the widest line between breaks, after trimming. The line is picked by its
            // untrimmed length and then trimmed; an empty paragraph yields one empty line and so
            // 0.
            String[] plainTextToWordWrap = GetPlainTextLines(paragraph);
            // Normalize the line separations, replacing "WORD_SEPARATOR |\n|\r" with " "
            String[] normalizedLines = plainTextToWordWrap.Select(line => Regex.Replace(line, @"[^\S\r\n]+", TTMLFormatting.WORD_SEPARATOR)).ToArray();
            // grab the longest line
            String longestLine = normalizedLines.OrderByDescending(s => s.Length).First();
            return longestLine.Trim().Length;
        }

        /// <summary>
        /// Reports whether the paragraph breaks either limit: its widest trimmed line is longer
        /// than desiredLineLength, or it has more lines than maxLineCount. Only then does it run
        /// Compress; otherwise the original paragraph comes back with false.
        /// </summary>
        public static (bool, XElement) CompressIfNeeded(XElement paragraph, int desiredLineLength, int maxLineCount)
        {
            XElement copy = new XElement(paragraph);
            Normalize(copy);

            String[] plainTextToWordWrap = GetPlainTextLines(paragraph);
            // Normalize the line separations, replacing "WORD_SEPARATOR |\n|\r" with " "
            String[] normalizedLines = plainTextToWordWrap.Select(line => Regex.Replace(line, @"[^\S\r\n]+", TTMLFormatting.WORD_SEPARATOR)).ToArray();
            // grab the longest line
            String longestLine = normalizedLines.OrderByDescending(s => s.Length).First();

            bool required = longestLine.Trim().Length > desiredLineLength || plainTextToWordWrap.Length > maxLineCount;

            return (required, required ? Compress(paragraph, desiredLineLength, maxLineCount) : paragraph);
        }

        /// <summary>
        /// An over-wide paragraph goes straight to WordWrap at desiredMaxLineLength, with no
        /// line-count check. A paragraph already at or above desiredLineCount lines is returned
        /// unchanged. Otherwise the text is rewrapped one character narrower than its current
        /// widest line and kept only if the line count stays within desiredLineCount; lines of
        /// widths 30 and 20 with desiredLineCount 3 are rewrapped at 29.
        /// </summary>
        public static XElement Compress(XElement paragraph, int desiredMaxLineLength, int desiredLineCount)
        {
            XElement copy = new XElement(paragraph);
            Normalize(copy);

            int lengthWithInsertedBreaks = GetLongestLineLength(copy);
            if (lengthWithInsertedBreaks > desiredMaxLineLength)
            {
                return WordWrap(copy, desiredMaxLineLength);
            }

            int currentlines = GetPlainTextLines(copy).Length;
            if (currentlines >= desiredLineCount)
            {
                return paragraph;
            }

            XElement wrapped = WordWrap(copy, lengthWithInsertedBreaks - 1);
            currentlines = GetPlainTextLines(wrapped).Length;
            if (currentlines > desiredLineCount)
            {
                return paragraph;
            }
            else
            {
                return wrapped;
            }
        }

        /// <summary>
        /// Reflows the paragraph into at most one line fewer than it has now. Greedy packing is
        /// tried at widths that start from the shortest current line and grow by one, until the
        /// words fit in that many lines; those greedy lines then become the new break positions.
        /// The original comes back when it has a single line, or when a positive
        /// desiredMaxLineLength is exceeded afterwards.
        /// </summary>
        public static XElement Expand(XElement paragraph, int desiredMaxLineLength)
        {
            XElement copy = new XElement(paragraph);
            Normalize(copy);

            RemoveSpacesAtStartOfLines(copy);
            String[] plainTextToWordWrap = GetPlainTextLines(copy);
            // Normalize the line separations, replacing "WORD_SEPARATOR |\n|\r" with " "
            string[] normalizedLines = plainTextToWordWrap.Select(line => Regex.Replace(line, @"[^\S\r\n]+", TTMLFormatting.WORD_SEPARATOR)).ToArray();
            // Words from all lines are gathered with whitespace runs as delimiters, so the
            // repacking ignores where the old breaks were.
            string[] allWords = normalizedLines.SelectMany(line => line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).ToArray();

            if (normalizedLines.Length == 1)
            {
                // Bypass the word wrap for the pathological case of <tt:p>LINE WITHOUT BREAKS</tt:p>
                return paragraph;
            }

            int maxLines = normalizedLines.Length - 1;
            int maxLineLength = normalizedLines.OrderBy(s => s.Length).First().Length;

            // Runs at least once, since the line count starts one above the target. For 'aa bb'
            // and 'cc' the target is one line: widths 2 to 4 give three lines, 5 to 7 give two,
            // and width 8 gives 'aa bb cc'.
            while (normalizedLines.Length > maxLines)
            {
                normalizedLines = JoinWordsIntoLines(allWords, maxLineLength).ToArray();
                ++maxLineLength;
            }

            // Strip the breaks or we can get in the situtation where the break is embedded in the middle of a span element
            // which works against us finding the indexes we'll need to insert the breaks later.
            // Insert(...) will find the proper break location and ignore the WORD_SEPARATOR in a span element.
            // Replace with the WORD_SEPARATOR: if we didn't then the algorithm would stack line breaks together.
            // Eg.
            // "t\n\n\n\n\n\n\n\n\n\n\n\nt\n\n\n\n\n\n\n\n\n\n\n\nt\n\n\nt"
            //
            ReplaceBreaksWithSpace(copy);

            int indexWithBreaks = 0;
            for (var i = 0; i < normalizedLines.Length - 1; i++)
            {
                indexWithBreaks += normalizedLines[i].Trim().Length + i;
                Insert(copy, indexWithBreaks, new XElement(TTML_NAME_SPACE + "br"));
                ExcludeLineBreakFromSpanElement(copy);
                RemoveSpacesAtStartOfLines(copy);
            }

            // Verify solution meets requirements
            int maxLineLengthPostExpand = GetLongestLineLength(copy);
            if (desiredMaxLineLength > 0 && maxLineLengthPostExpand > desiredMaxLineLength)
            {
                return paragraph;    // Return original paragraph is we can't run the expand algo within the max safe area threshold.
            }

            Normalize(copy);

            return copy;
        }

        /// <summary>
        /// Keeps the current number of lines but rebalances them so that the longest and shortest
        /// are as close in length as possible. SquareUpImpl picks the target lines, and then the
        /// same remove-and-reinsert break pass as Expand applies them. A single-line paragraph is
        /// returned unchanged.
        /// </summary>
        public static XElement SquareUp(XElement paragraph)
        {
            XElement copy = new XElement(paragraph);
            Normalize(copy);

            RemoveSpacesAtStartOfLines(copy);
            string[] breakdown = GetPlainTextLines(copy);
            if (breakdown.Length <= 1)
            {
                return paragraph;
            }

            string[] squaredup = SquareUpImpl(breakdown);

            // Strip the breaks or we can get in the situtation where the break is embedded in the middle of a span element
            // which works against us finding the indexes we'll need to insert the breaks later.
            // Insert(...) will find the proper break location and ignore the WORD_SEPARATOR in a span element.
            // Replace with the WORD_SEPARATOR: if we didn't then the algorithm would stack line breaks together.
            // Eg.
            // "t\n\n\n\n\n\n\n\n\n\n\n\nt\n\n\n\n\n\n\n\n\n\n\n\nt\n\n\nt"
            //
            ReplaceBreaksWithSpace(copy);

            int indexWithBreaks = 0;
            for (var i = 0; i < squaredup.Length - 1; i++)
            {
                indexWithBreaks += squaredup[i].Trim().Length + i;
                Insert(copy, indexWithBreaks, new XElement(TTML_NAME_SPACE + "br"));
                ExcludeLineBreakFromSpanElement(copy);
                RemoveSpacesAtStartOfLines(copy);
            }

            Normalize(copy);

            return copy;
        }

        /// <summary>
        /// Trims leading whitespace from the first text of the paragraph and from the text right
        /// after each br, descending into elements through their first child; only one text node
        /// per line start is trimmed.
        /// </summary>
        public static void RemoveSpacesAtStartOfLines(XElement paragraphToUpdate)
        {
            TrimStart(paragraphToUpdate);
            var breaks = paragraphToUpdate.Descendants(TtmlNamespaces.Ttml + "br");
            foreach (var br in breaks)
            {
                TrimStart(br.NextNode);
            }
        }

        /// <summary>
        /// Moves every br that sits directly in a span to just after that span. Nodes after the br
        /// go into a copy of the span that keeps its attributes, placed after the new br, so
        /// &lt;span a&gt;x&lt;br/&gt;y&lt;/span&gt; becomes &lt;span
        /// a&gt;x&lt;/span&gt;&lt;br/&gt;&lt;span a&gt;y&lt;/span&gt;. The search runs again after
        /// each move, so a br nested in several spans climbs one level per pass. A span emptied by
        /// a leading br is left in place.
        /// </summary>
        private static void ExcludeLineBreakFromSpanElement(XElement paragraphToUpdate)
        {
            XElement currentElement = paragraphToUpdate.Descendants(TtmlNamespaces.Ttml + "br").FirstOrDefault(node => node.Parent?.Name == TtmlNamespaces.Ttml + "span");

            while(currentElement != null)
            {
                // Capture values from the current element
                XElement parent = currentElement.Parent;
                IEnumerable<XNode> restOfNodes = currentElement.NodesAfterSelf();

                // Create a new XML element to hold the break and position it.
                // Append it after the current element, break out of the existing span structure
                //
                XElement newElement = new XElement(TtmlNamespaces.Ttml + "br");
                parent.AddAfterSelf(newElement);

                // Nodes after the current element should be moved outside of the element so that the original span isn't poluted
                if (restOfNodes.Any())
                {
                    // Create a new element...
                    XElement followingElement = new XElement(parent);
                    // Copying the parent keeps its name and attributes, and RemoveNodes then
                    // leaves an empty shell for the moved nodes.
                    followingElement.RemoveNodes();
                    // Capture the nodes that need to be moved to the new element
                    List<XNode> nodesToTransfer = restOfNodes.ToList();
                    restOfNodes.Remove();   // remove the nodes that will be transfered from the current selection: if these weren't removed
                                            // then the results would wind up in the old parent element causing the line break issue
                                            // transfer them
                    followingElement.Add(nodesToTransfer);
                    // place it directly after the break element
                    newElement.AddAfterSelf(followingElement);
                }

                // setup for next transfer
                currentElement.Remove();
                currentElement = paragraphToUpdate.Descendants(TtmlNamespaces.Ttml + "br").
                    FirstOrDefault(node => node.Parent?.Name == TtmlNamespaces.Ttml + "span");
            }
        }

        /// <summary>
        /// Searches widths from the current widest line downward, greedily packing all words at
        /// each width. It keeps the packing with exactly the original line count whose longest and
        /// shortest lines differ least; ties keep the wider width. The search stops at the first
        /// width giving more lines. For 'aaa bb' and 'c', width 6 gives a spread of 5, width 5
        /// gives 'aaa' and 'bb c' with spread 1, and width 3 needs three lines and ends the search.
        /// </summary>
        public static string[] SquareUpImpl(string[] lines)
        {
            int maximumLineLength = lines.Max(s => s.Length);
            int lineCount = lines.Length;
            int result = int.MaxValue;

            string[] squaredupLines = lines.ToArray();//initalize with the same input as our final comparison...
            // Words are split on whitespace with empty entries dropped, so the old line boundaries
            // play no part.
            string[] lineWords = lines.SelectMany(line => line.Split()).
                Where(line => !string.IsNullOrEmpty(line)).ToArray();

            for (int lineLength = maximumLineLength; lineLength > 0; --lineLength)
            {
                lines = JoinWordsIntoLines(lineWords, lineLength).ToArray();

                if (lines.Length >= lineCount)
                {
                    if (lines.Length > lineCount)
                    {
                        break;
                    }
                    int currentResult = CalculateMaxLengthDifference(lines);
                    if (currentResult < result)
                    {
                        result = currentResult;
                        squaredupLines = lines.ToArray();
                    }
                }
            }
            return squaredupLines;
        }

        /// <summary>
        /// Searches the plain text, in which each break is one newline and whitespace runs are one
        /// space, so the returned index is a plain-text offset, and -1 means no match. Comparison
        /// is invariant-culture and ignores case unless caseSensitive is set.
        /// </summary>
        public static int Find(XElement ttmlParagraph, string query, bool caseSensitive, int offset = 0)
        {
            String paragraph = GetPlainText(ttmlParagraph);
            StringComparison comparison = caseSensitive ? StringComparison.InvariantCulture : StringComparison.InvariantCultureIgnoreCase;
            return paragraph.IndexOf(query, offset, comparison);
        }

        /// <summary>
        /// Adds a trailing space. It goes inside a span that ends an element, or else becomes a new
        /// text node on the element; on a text node it is appended to the value. Other node types
        /// are left alone.
        /// </summary>
        public static void AppendSpace(XNode node)
        {
            if (node.NodeType == XmlNodeType.Element)
            {
                var lastChild = ((XElement)node).LastNode;
                if (lastChild != null &&
                    lastChild.NodeType == XmlNodeType.Element &&
                    ((XElement)lastChild).Name == TtmlNamespaces.Ttml + "span")
                {
                    ((XElement)lastChild).Add(new XText(WORD_SEPARATOR));
                }
                else
                {
                    ((XElement)node).Add(new XText(WORD_SEPARATOR));
                }
            }
            else if (node.NodeType == XmlNodeType.Text)
            {
                ((XText)node).Value += WORD_SEPARATOR;
            }
        }

        /// <summary>
        /// Follows the chain of first children down to a text node and trims only that node's
        /// start. A null node is ignored. If the walk reaches a node that is neither text nor an
        /// element, or an element with no children, nothing is trimmed.
        /// </summary>
        public static void TrimStart(XNode node)
        {
            if (node == null)
            {
                return;
            }
            var text = node as XText;
            if (text != null)
            {
                text.Value = text.Value.TrimStart();
                return;
            }
            var element = node as XElement;
            if (element != null)
            {
                TrimStart(element.FirstNode);
            }
        }

        /// <summary>
        /// Mirror of TrimStart through last children; if the last leaf is not text, such as a
        /// comment or an empty br, nothing is trimmed.
        /// </summary>
        public static void TrimEnd(XNode node)
        {
            if (node == null)
            {
                return;
            }
            if (node.NodeType == XmlNodeType.Element)
            {
                TrimEnd(((XElement)node).LastNode);
            }
            else if (node.NodeType == XmlNodeType.Text)
            {
                ((XText)node).Value = ((XText)node).Value.TrimEnd();
            }
        }

        /// <summary>
        /// Returns the plain-text range of source as a new paragraph in which breaks become spaces.
        /// A top-level br after another node becomes a trailing space on that node, or inside its
        /// last span; a leading br becomes a space text node. Child elements go to the one-argument
        /// overload, which replaces all their breaks and normalizes them. Trailing whitespace is
        /// then trimmed, and the whole extract is normalized.
        /// </summary>
        public static XElement ReplaceBreaksWithSpace(XElement source, int start, int length)
        {
            XElement extract = GetSubstring(source, start, length);
            var nodesCopy = extract.Nodes().ToList(); // We don't want to make changes to the source while iterating it...

            foreach (XNode node in nodesCopy)
            {
                if (node.NodeType == XmlNodeType.Element)
                {
                    XElement element = (XElement)node;
                    if (element.Name == TtmlNamespaces.Ttml + "br")
                    {
                        XNode prevNode = node.PreviousNode;
                        if (prevNode != null)
                        {
                            AppendSpace(prevNode);
                            element.Remove();
                        }
                        else
                        {
                            element.ReplaceWith(new XText(WORD_SEPARATOR));
                        }

                    }
                    else
                    {
                        ReplaceBreaksWithSpace(element);
                    }
                }
            }

            TrimEnd(extract);
            Normalize(extract);

            return extract;
        }

        /// <summary>
        /// Joins copies of left and right's nodes. One space goes between them only when left has
        /// text and doesn't end with a br, neither side already has a space at the join, and right
        /// starts with a node other than br. So 'a' and 'b' give 'a b', but 'a' and '&lt;br/&gt;b'
        /// get no space. The result is normalized.
        /// </summary>
        public static XElement AppendWithSpace(XElement left, XElement right)
        {
            var result = new XElement(left);

            if (result.Value.Length > 0)
            {
                if (result.LastNode.NodeType != XmlNodeType.Element || ((XElement)result.LastNode).Name != TtmlNamespaces.Ttml + "br")
                {
                    if (!result.Value.EndsWith(WORD_SEPARATOR) && !right.Value.StartsWith(WORD_SEPARATOR))
                    {
                        if (right.FirstNode != null && (right.FirstNode.NodeType != XmlNodeType.Element || ((XElement)right.FirstNode).Name != TtmlNamespaces.Ttml + "br"))
                        {
                            AppendSpace(result);
                        }
                    }
                }
            }

            result.Add(right.Nodes());
            Normalize(result);
            return result;
        }

        //
        // Private helpers
        //

        private static string ExtractPlainText(XNode node)
        {
            // Collapses runs of whitespace other than CR and LF into one space after
            // concatenation, so the newlines produced for breaks survive: '<span>a  </span><br/>b'
            // reads 'a \nb'.
            string result = ConcatenateTextNodes(node);
            return Regex.Replace(result, @"[^\S\r\n]+", WORD_SEPARATOR);
        }

        /// <summary>
        /// Recursive text walk: a br contributes one LINE_SEPARATOR, an element the concatenation
        /// of its children, and a relevant text node its value with newline characters removed.
        /// Anything else, such as whitespace-only formatting text or a comment, contributes
        /// nothing.
        /// </summary>
        private static string ConcatenateTextNodes(XNode node)
        {
            var element = node as XElement;
            if (element != null)
            {
                if (IsLineBreak(element))
                {
                    return LINE_SEPARATOR;
                }

                return string.Concat(element.Nodes().Select(ConcatenateTextNodes));
            }
            else if (IsRelevantTextElement(node as XText))
            {
                return ((XText)node).Value.Replace(LINE_SEPARATOR, "");
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// True only for a br in TTML_NAME_SPACE; null is not a break.
        /// </summary>
        private static bool IsLineBreak(XElement element)
        {
            if (element == null)
            {
                return false;
            }

            return element.Name == TTML_NAME_SPACE + "br";
        }

        /// <summary>
        /// True when a text node's value, or an element's concatenated descendant text, ends in any
        /// whitespace character; other node types and empty text count as not ending in whitespace.
        /// </summary>
        private static bool EndsInWhitespace(XNode node)
        {
            string plainText;
            if (node is XText)
            {
                plainText = ((XText)node).Value;
            }
            else if (node is XElement)
            {
                plainText = ((XElement)node).Value;
            }
            else
            {
                plainText = "";
            }
            return plainText.Length > 0 && Char.IsWhiteSpace(plainText[plainText.Length - 1]);
        }

        /// <summary>
        /// A text node counts unless it is whitespace-only and sits at either end of its parent,
        /// right after a br, or after a sibling whose text already ends in whitespace. In
        /// &lt;p&gt;&lt;span&gt;a&lt;/span&gt; &lt;span&gt;b&lt;/span&gt;&lt;/p&gt; the middle
        /// space counts, and the text reads 'a b'. With &lt;span&gt;a &lt;/span&gt; before it, that
        /// space is skipped, so one space still separates the words.
        /// </summary>
        public static bool IsRelevantTextElement(XText element)
        {
            return element != null &&
                    !(String.IsNullOrWhiteSpace(element.Value) && (element.PreviousNode == null ||
                                                                    element.NextNode == null ||
                                                                    IsLineBreak(element.PreviousNode as XElement)
                                                                    || EndsInWhitespace(element.PreviousNode)));
        }

        /// <summary>
        /// Cuts node in place down to the plain-text range that starts at startIndex and runs for
        /// length characters, and returns the plain-text length left. A text node is
        /// whitespace-collapsed first and then cut. In an element, whole children before the range
        /// are removed while startIndex shrinks by their lengths. The child where the range starts
        /// is cut recursively, and later children continue from index 0 with the remaining length;
        /// once it runs out, the rest are removed.
        /// </summary>
        private static int Substring(XNode node, int startIndex, int length)
        {
            if (node.NodeType == XmlNodeType.Text)
            {
                var xText = (XText)node;
                string text = ExtractPlainText(xText);
                // Math.Max keeps a negative start at 0, and Math.Min stops the cut at the end of
                // the text: 'world' with start 3 and length 5 becomes 'ld'.
                xText.Value = text.Substring(Math.Max(startIndex, 0), Math.Min(length, text.Length - startIndex));
                return xText.Value.Length;
            }
            else
            {
                var xElement = (XElement)node;
                var nodesToRemove = new List<XNode>();
                int startPos = startIndex;
                int lengthLeft = length;
                foreach (var child in xElement.Nodes())
                {
                    // A span holding exactly one space counts as that one character.
                    // ExtractPlainText alone would give it an empty string, since its only text is
                    // whitespace at the edge of its parent.
                    string childPlainText = IsRelevantWhiteSpaceSpan(child as XElement) ? WORD_SEPARATOR : ExtractPlainText(child);
                    // Children wholly before the start are removed. Once the start is reached,
                    // startPos is 0, so from then on only children with empty plain text, such as
                    // comments, are removed by this branch.
                    if (startPos >= childPlainText.Length)
                    {
                        startPos -= childPlainText.Length;
                        nodesToRemove.Add(child);
                    }
                    else if (lengthLeft <= 0)
                    {
                        nodesToRemove.Add(child);
                    }
                    else
                    {
                        // XElement.Nodes() begins at the start of xElement: we perform span seperation...After the initial span (the first key point of this method)
                        // For each child in the original span which isn't text we need to "eat" the correct amount of text for the object
                        // at this point in the container span. If we don't then we'll chew text inserting spans that appear out of place.

                        int charactersEatenByChild = IsRelevantWhiteSpaceSpan(child as XElement) ? 1 : Substring(child, startPos, lengthLeft);
                        startPos = 0;
                        lengthLeft -= charactersEatenByChild;

                    }
                }

                // Removal is deferred until after the foreach over Nodes(), which walks the
                // sibling links that removing a child would change.
                foreach (var child in nodesToRemove)
                {
                    child.Remove();
                }
                return ExtractPlainText(xElement).Length;
            }
        }

        /// <summary>
        /// True only for a span whose entire text value is exactly one space.
        /// </summary>
        private static bool IsRelevantWhiteSpaceSpan(XElement child)
        {
            if (child != null
                && child.Name == TtmlNamespaces.Ttml + "span"
                && child.Value == WORD_SEPARATOR)
            {
               return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces a text node with a copy of its text, then toAppend, then a new text node
        /// holding lineText. For an element it recurses into the last child, and Last() throws on
        /// an element with no children.
        /// </summary>
        private static XNode AppendLine(this XNode node, XElement toAppend, string lineText)
        {
            if (node.NodeType == XmlNodeType.Text)
            {
                // The text must be split here in resulting substrings:
                // 1. part up to the tokenTo element,
                // 2. tokenTo element
                // 3. part following the tokenTo element to a line end.
                var xText = (XText)node;
                var newNodes = new XNode[] { new XText(xText.Value), toAppend,
                                            new XText(lineText) };
                xText.ReplaceWith(newNodes);
            }
            else
            {
                // It's not text, so we need to recourse into the text-bearing leaf node
                var xElement = (XElement)node;
                node = AppendLine(xElement.Nodes().Last(), toAppend, lineText);
            }
            return node;
        }

        /// <summary>
        /// Mirror of AppendContents at the front, but the space is added whenever the destination
        /// has any plain text, even if one is already there. Each AddFirst puts its content before
        /// what is there, so the space goes in first and source's nodes then go in front of it:
        /// source 'a' and destination 'b' give 'a b'.
        /// </summary>
        public static XElement PrependContents(XElement destination, XElement source)
        {
            var result = new XElement(destination);
            if (GetPlainText(destination).Length > 0)
            {
                result.AddFirst(new XText(WORD_SEPARATOR));
            }
            result.AddFirst(source.Nodes());
            return result;
        }

        // Inserts the element at the plain text offset, trimming the whitespace around the split point.
        // be carefull this may leave the XML in an "unnormalized" state...
        //
        private static int Insert(XNode node, int offset, XElement toInsert)
        {
            // For a text node: split its value at offset, trim whitespace on both sides of the
            // split, and put toInsert between the parts; a side left empty becomes null, which
            // ReplaceWith ignores. The return value is the number of whitespace characters
            // removed, so 'ab cd' at offset 3 becomes 'ab', toInsert, 'cd' and returns 1. An
            // offset past the value's length makes Substring throw.
            XText text = node as XText;
            if (text != null)
            {
                String textValue = text.Value;
                String s1 = textValue.Substring(0, offset);
                String s2 = textValue.Substring(offset);

                XNode[] newNodes = new XNode[] { s1.TrimEnd().Length > 0 ? new XText(s1.TrimEnd()) : null, toInsert,
                    s2.TrimStart().Length > 0 ? new XText(s2.TrimStart()) : null};
                int change = (s1.Length - s1.TrimEnd().Length) + (s2.Length - s2.TrimStart().Length);

                text.ReplaceWith(newNodes);
                return change;
            }
            else
            {
                // For an element: walk the children by plain-text length and descend into the
                // first child whose length reaches the remaining offset, so an offset on a
                // boundary lands at the end of the earlier child. Nothing is inserted, and 0 is
                // returned, when the offset lies past the text or the chosen child has no text
                // node to split, such as a br.
                XElement elem = node as XElement;
                if (elem != null)
                {
                    int left = offset;
                    foreach (XNode child in elem.Nodes())
                    {
                        String childPlainText = ExtractPlainText(child);
                        if (childPlainText.Length >= left)
                        {
                            return Insert(child, left, toInsert);
                        }
                        left -= childPlainText.Length;
                        if (left < 0)
                        {
                            break;
                        }
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Applies the expression to each text node separately, depth first, so a match can't cover
        /// text split across two nodes or a span boundary, and markup is left alone.
        /// </summary>
        public static void RegexReplaceNodes(XNode node, Regex exp, string replacement)
        {
            var elem = node as XElement;
            if (elem != null)
            {
                foreach (var child in elem.Nodes())
                {
                    RegexReplaceNodes(child, exp, replacement);
                }
            }
            else
            {
                var text = node as XText;
                if (text != null)
                {
                    text.Value = exp.Replace(text.Value, replacement);
                }
            }
        }

        /// <summary>
        /// Raw text value: a text node's Value, or an element's concatenated descendant text, in
        /// which a br adds nothing; any other node gives an empty string.
        /// </summary>
        public static string GetNodeTextValue(XNode node)
        {
            var result = node is XText ? ((XText)node).Value :
                         node is XElement ? ((XElement)node).Value : "";
            return result;
        }

        /// <summary>
        /// Like GetNodeTextValue, but a br counts as one WORD_SEPARATOR, and elements are walked
        /// child by child through this same method, so breaks at any depth become spaces:
        /// 'a&lt;br/&gt;b' gives 'a b'.
        /// </summary>
        public static string GetNodeTextValueWithWhitespaceWhenLineBreak(XNode node)
        {
            var text = node as XText;
            if (text != null)
            {
                return text.Value;
            }

            var element = node as XElement;
            if (element != null)
            {
                if(element.Name == TTML_NAME_SPACE + "br")
                {
                    return WORD_SEPARATOR;
                }
                // XElement is not a XText, becomes somewhat awkward, you might argue that this method should be recursive, but the current callings of the method
                // exist at most once in the outer tree, if they appear multiple times it's accredited to Value being defined having both the alias operation (CarriageReturn | Newline => Newline)
                // and removing unrecognized characters by XML standards.,
                StringBuilder newString = new StringBuilder();
                foreach (XNode node2 in element.Nodes())
                {
                    newString.Append(GetNodeTextValueWithWhitespaceWhenLineBreak(node2));
                }
                return newString.ToString();
            }

            return "";
        }

        /// <summary>
        /// Greedy line filling: each word joins the current line when the line, one separator and
        /// the word fit within maxLineLength, and otherwise starts a new line. A word longer than
        /// the limit gets a line of its own and is never split. With 'a', 'bb', 'ccc' and width 4
        /// the lines are 'a bb' and 'ccc'. The first word is taken unconditionally, so an empty
        /// sequence throws from Queue.Dequeue.
        /// </summary>
        private static List<string> JoinWordsIntoLines(IEnumerable<string> words, int maxLineLength)
        {
            var queue = new Queue<string>(words);
            var lines = new List<string> { queue.Dequeue() };
            while (queue.Count > 0)
            {
                var word = queue.Dequeue();
                var line = lines.Last();
                if (line.Length + WORD_SEPARATOR.Length + word.Length <= maxLineLength)
                {
                    lines[lines.Count - 1] = line + WORD_SEPARATOR + word;
                }
                else
                {
                    lines.Add(word);
                }
            }
            return lines;
        }



        /// <summary>
        /// Spread between the shortest and longest line, the score that SquareUpImpl minimizes;
        /// lines of 3 and 4 characters give 1.
        /// </summary>
        private static int CalculateMaxLengthDifference(string[] lines)
        {
            int[] results = lines.Select(l => l.Length).OrderBy(l => l).ToArray();
            return Math.Abs(results.First() - results.Last());
        }


        /// <summary>
        /// Moves one word across the boundary at the cursor's line. Up pulls the first word of the
        /// next line onto the end of this line. Down pushes this line's last word to the start of
        /// the next, first adding an empty last line when there is room under maxLineCount. The
        /// move is refused, returning the original paragraph, when up has no next line, when down
        /// needs a new line but the count is already maxLineCount, or when the receiving line would
        /// exceed maxLineLength.
        /// </summary>
        public static XElement MoveLineBreak(XElement paragraph, int cursor, bool up, int maxLineLength, int maxLineCount)
        {
            var lines = GetPlainTextLines(paragraph);
            int i = 0;
            var ccoffset = cursor - 1;
            for (; i < lines.Length && ccoffset > lines[i].Length; ccoffset -= lines[i].Length, ccoffset--, ++i)
            {
            }

            if (up)
            {
                if (i + 1 >= lines.Length)
                {
                    return paragraph;
                }
                // The first word of the next line, found by splitting on whitespace; the refusal
                // below returns before the edited lines are used.
                var nextline = lines[i + 1].Split()[0].Trim();
                lines[i] = lines[i].TrimEnd() + " " + nextline;
                if (lines[i].Length > maxLineLength)
                {
                    return paragraph;
                }
                lines[i + 1] = lines[i + 1].Substring(nextline.Length).TrimStart();
            }
            else
            {
                if (i + 1 == lines.Length)
                {
                    if (lines.Length == maxLineCount)
                    {
                        return paragraph;
                    }
                    // Growing the array by an empty line lets the last word move down into a new
                    // final line.
                    var tmp = new string[lines.Length + 1];
                    Array.Copy(lines, tmp, lines.Length);
                    tmp[lines.Length] = "";
                    lines = tmp;
                }
                var prevline = lines[i].Split().Last().Trim();
                lines[i] = lines[i].Substring(0, lines[i].Length - prevline.Length).TrimEnd();
                lines[i + 1] = prevline + " " + lines[i + 1].TrimStart();
                if (lines[i + 1].Length > maxLineLength)
                {
                    return paragraph;
                }
            }

            // Rebuilds on a copy in which every break is replaced by a space, then inserts one br
            // per line boundary, the same way Expand does.
            var result = new XElement(paragraph);
            ReplaceBreaksWithSpace(result);
            var index = 0;

            for (var ix = 0; ix < lines.Length - 1; ix++)
            {
                index += lines[ix].Trim().Length + ix;
                Insert(result, index, new XElement(TTML_NAME_SPACE + "br"));
                ExcludeLineBreakFromSpanElement(result);
                RemoveSpacesAtStartOfLines(result);
            }
            Normalize(result);

            return result;
        }

        /// <summary>
        /// Changes letter case on a copy and reports whether the plain text changed; when it
        /// didn't, the original paragraph comes back with false.
        /// </summary>
        public static (bool, XElement) ChangeCase(XElement paragraph, TtmlWrapper.ChangeCaseMode mode)
        {
            XElement copy = new XElement(paragraph);
            ChangeNodeCase(copy, mode);
            if (TTMLFormatting.GetPlainText(copy) == TTMLFormatting.GetPlainText(paragraph))
            {
                return (false, paragraph);
            }
            // Don't normalize, these symbols could be intentionally added by the user
            // breaking a word up in half
            //
            return (true, copy);
        }

        /// <summary>
        /// Only text node values are rewritten, so element structure and attributes stay as they
        /// are. ToUpper and ToLower use the current culture, and a mode other than Upper or Lower
        /// throws NotSupportedException once a text node is reached.
        /// </summary>
        public static void ChangeNodeCase(XNode node, TtmlWrapper.ChangeCaseMode mode)
        {
            var element = node as XElement;
            if (element != null)
            {
                foreach (var child in element.Nodes())
                {
                    ChangeNodeCase(child, mode);
                }
            }
            else
            {
                var text = node as XText;
                if (text != null)
                {
                    text.Value = mode switch
                    {
                        TtmlWrapper.ChangeCaseMode.Upper => text.Value.ToUpper(),
                        TtmlWrapper.ChangeCaseMode.Lower => text.Value.ToLower(),
                        _ => throw new NotSupportedException(),
                    };
                }
            }
        }

        /// <summary>
        /// Strips styling from a copy. The listed tts styling attributes, and any attribute whose
        /// local name is style, are removed from the paragraph and from every descendant, and
        /// changed reports whether anything was removed. Attributes not listed, such as
        /// tts:textAlign, stay.
        /// </summary>
        public static (bool, XElement) ClearTextStyle(XElement paragraph)
        {
            var copy = new XElement(paragraph);
            bool changed = false;
            foreach (var element in copy.DescendantsAndSelf())
            {
                // Remove() runs the filter over every attribute, so changed is set inside the
                // predicate as matches are found.
                element.Attributes().Where(a =>
                {
                    if (a.Name == TtmlNamespaces.Tts + "color" ||
                        a.Name == TtmlNamespaces.Tts + "backgroundColor" ||
                        a.Name == TtmlNamespaces.Tts + "fontFamily" ||
                        a.Name == TtmlNamespaces.Tts + "fontShear" ||
                        a.Name == TtmlNamespaces.Tts + "fontStyle" ||
                        a.Name == TtmlNamespaces.Tts + "lineHeight" ||
                        a.Name == TtmlNamespaces.Tts + "lineShear" ||
                        a.Name == TtmlNamespaces.Tts + "shear" ||
                        a.Name == TtmlNamespaces.Tts + "fontSize" ||
                        a.Name == TtmlNamespaces.Tts + "fontWeight" ||
                        a.Name == TtmlNamespaces.Tts + "textDecoration" ||
                        a.Name == TtmlNamespaces.Tts + "textEmphasis" ||
                        a.Name == TtmlNamespaces.Tts + "textOutline" ||
                        a.Name == TtmlNamespaces.Tts + "textShadow" ||
                        a.Name == TtmlNamespaces.Tts + "visibility" ||
                        a.Name == "style" ||
                        a.Name.LocalName == "style"
                        )
                    {
                        // note that we do not remove "animate" attribute
                        changed = true;
                        return true;
                    }
                    return false;
                }).Remove();
            }

            return (changed, copy);
        }

        /// <summary>
        /// Applies each (matching, with) rule in order to every text node, so later rules see the
        /// output of earlier ones; in CEA_608 mode it then replaces each character that
        /// CharacterSet.IsSupported rejects. Outside CEA_608 it returns false at once when no
        /// rule's search text appears in the paragraph's text. A text node is rewritten only when
        /// its value changes, and the return value says whether any node was.
        /// </summary>
        public static bool SubstituteCharacters(XElement paragraph, CaptionsConfiguration configuration, string replacement, IEnumerable<(string, string)> rules)
        {
            if (configuration.Mode != CaptioningMode.CEA_608 && !rules.Any(rule => paragraph.Value.Contains(rule.Item1)))
            {
                return false;
            }
            bool modified = false;
            foreach (XNode node in paragraph.DescendantNodesAndSelf())
            {
                if (node is XText text)
                {
                    string newValue = text.Value;

                    foreach ((string matching, string with) in rules)
                    {
                        newValue = newValue.Replace(matching, with);
                    }

                    if (configuration.Mode == CaptioningMode.CEA_608)
                    {
                        StringBuilder builder = new StringBuilder();
                        // Checked one char at a time, so replacement may be any length and is
                        // written once for each rejected char.
                        for (int i = 0; i < newValue.Length; i++)
                        {
                            if (CharacterSet.IsSupported(newValue[i]))
                            {
                                builder.Append(newValue[i]);
                            }
                            else
                            {
                                builder.Append(replacement);
                            }
                        }
                        newValue = builder.ToString();
                    }

                    if (newValue != text.Value)
                    {
                        text.Value = newValue;
                        modified = true;
                    }
                }
            }

            return modified;
        }
    }
}
