/*
 * Splits a TTML document into stored parts and rebuilds it, keeping its p elements as Paragraph
 * rows ordered by a float Seq. FromTtml keeps only the attributes of tt, body and the first div,
 * keeps the head's metadata, styling and layout whole, and hands every p under body to
 * SyncParagraphs. SyncParagraphs aligns the stored paragraphs, in Seq order, with the incoming
 * ones by edit distance (Align). It updates changed rows in place, removes dropped ones, and gives
 * inserted ones a Seq halfway between their neighbours, calling Resequence when that gap gets too
 * small. ToTtml reassembles tt, head, body, one div and the paragraphs sorted by Seq.
 */
using System.ComponentModel.DataAnnotations;
using System.Xml.Linq;

#pragma warning disable CS8604
#pragma warning disable CS8601

namespace Obratia.Stanza.Persistence;

public class TtmlDocument
{
    /// <summary>
    /// Stored in two bits per cell by Edits, so every value must stay within 0..3.
    /// </summary>
    private enum EditType : byte
    {
        Match = 0,
        Substitution = 1,
        Deletion = 2,
        Insertion = 3
    }

    /// <summary>
    /// Edit table for Align, packed four cells per byte: with width 5, the cell at row 1, column 2
    /// is position 7, so byte 1, bits 6 and 7. Storage rounds up, so 3 × 5 = 15 cells take 4 bytes.
    /// </summary>
    private class Edits
    {
        private byte[] storage;
        private int width;

        public Edits(int rows, int columns)
        {
            width = columns;
            storage = new byte[(rows * columns + 3) >> 2];
        }

        public EditType this[int row, int column]
        {
            get
            {
                var position = row * width + column;
                var index = position >> 2;
                var shift = (position & 3) << 1;
                return (EditType)(byte)((storage[index] >> shift) & 3);
            }
            set
            {
                var position = row * width + column;
                var index = position >> 2;
                var shift = (position & 3) << 1;
                // Clears the cell's two bits before OR-ing in the new value, leaving the other
                // three cells of the byte untouched.
                var mask = ~(3 << shift);
                storage[index] = (byte)((storage[index] & mask) | ((byte)value << shift));
            }
        }
    }

    public static readonly XNamespace TtmlNamespace = XNamespace.Get("http://www.w3.org/ns/ttml");
    public static readonly XNamespace TtsNamespace = XNamespace.Get("http://www.w3.org/ns/ttml#styling");
    /// <summary>
    /// Gap between the Seq values of fresh paragraphs (0, 1024, 2048, …); MinIncrement is the
    /// smallest gap an insertion may create before Resequence runs.
    /// </summary>
    public static readonly float Increment = 1024f;
    public static readonly float MinIncrement = 1f / Increment;

    public TtmlDocument()
    {
    }

    public TtmlDocument(string ttml)
    {
        FromTtml(ttml);
    }

    public string Tt { get; set; }
    public string Metadata { get; set; }
    public string Layout { get; set; }
    public string Styling { get; set; }
    public string Body { get; set; }
    public string Div { get; set; }

    [Required]
    public List<Paragraph> Paragraphs { get; set; } = new();

    public void FromTtml(string ttml)
    {
        // PreserveWhitespace keeps the spacing inside paragraphs in the stored strings.
        var document = XDocument.Parse(ttml, LoadOptions.PreserveWhitespace);

        // Only the attributes are kept; ToTtml rebuilds the children of tt, body and div from the
        // other parts.
        var ttAttributes = document.Element(TtmlNamespace + "tt")?.Attributes() ?? Enumerable.Empty<XAttribute>();
        var tt = new XElement(TtmlNamespace + "tt");
        tt.Add(ttAttributes);
        Tt = tt.ToXString();

        var metadata = document.Root?.Element(TtmlNamespace + "head")?.Element(TtmlNamespace + "metadata");
        Metadata = metadata?.ToXString();

        var styling = document.Root?.Element(TtmlNamespace + "head")?.Element(TtmlNamespace + "styling");
        Styling = styling?.ToXString();

        var layout = document.Root?.Element(TtmlNamespace + "head")?.Element(TtmlNamespace + "layout");
        Layout = layout?.ToXString();

        var bodyAttributes = document.Root?.Element(TtmlNamespace + "body")?.Attributes() ?? Enumerable.Empty<XAttribute>();
        var body = new XElement(TtmlNamespace + "body");
        body.Add(bodyAttributes);
        Body = body.ToXString();

        var divAttributes = document.Root?.Element(TtmlNamespace + "body")?.Element(TtmlNamespace + "div")?.Attributes() ?? Enumerable.Empty<XAttribute>();
        var div = new XElement(TtmlNamespace + "div");
        div.Add(divAttributes);
        Div = div.ToXString();

        // Descendants finds p at any depth under body, so p elements from several divs end up in
        // one list, and ToTtml writes them back into a single div.
        var paragraphs = document.Root?.Element(TtmlNamespace + "body")?.Descendants(TtmlNamespace + "p") ?? Enumerable.Empty<XElement>();
        SyncParagraphs(paragraphs);
    }

    public void SyncParagraphs(IEnumerable<XElement> paragraphs)
    {
        // With no stored paragraphs, each incoming one gets Seq i × 1024.
        if (Paragraphs.Count == 0)
        {
            Paragraphs.AddRange(paragraphs.Select((p, i) => new Paragraph(i * Increment, p)));
            return;
        }

        if (paragraphs.Count() == 0)
        {
            Paragraphs.Clear();
            return;
        }

        // This is a lazy query over Paragraphs; the insertion branch enumerates it again so that
        // it sees Seq values Resequence has changed.
        var ordered = Paragraphs.OrderBy(p => p.Seq);
        // The constraint requires Paragraph to implement IEquatable<XElement>; its Equals decides
        // Match versus Substitution. Popping the stack yields edits from the first element onward.
        var edits = Align(ordered.ToArray(), paragraphs.ToArray());

        // Both enumerators start on their first item. Match and Substitution consume one item of
        // each, Deletion one stored item, and Insertion one incoming item.
        var existing = ordered.GetEnumerator();
        existing.MoveNext();
        var incoming = paragraphs.GetEnumerator();
        incoming.MoveNext();

        // Starts one Increment before the first stored Seq, so an insertion at the front also gets
        // a midpoint: a first Seq of 0 gives -512.
        var previousSeq = (existing.Current?.Seq ?? 0f) - Increment;
        var added = new List<Paragraph>();
        var removed = new List<Paragraph>();

        while (edits.Count > 0)
        {
            var edit = edits.Pop();
            if (edit == EditType.Match)
            {
                previousSeq = existing.Current.Seq;
                // Once the stored paragraphs run out, the walk stops, and the loop below appends
                // later incoming elements.
                if (!existing.MoveNext())
                    break;
                incoming.MoveNext();
            }
            else if (edit == EditType.Substitution)
            {
                // Keeps the stored row and its Seq and only copies the incoming element's values
                // into it.
                existing.Current.SetValues(incoming.Current);
                previousSeq = existing.Current.Seq;
                if (!existing.MoveNext())
                    break;
                incoming.MoveNext();
            }
            else if (edit == EditType.Insertion)
            {
                // Midpoint of the gap before the current stored paragraph: between 0 and 1024 it
                // is 512, and further insertions in the same gap give 768, then 896.
                var seq = (existing.Current.Seq + previousSeq) / 2f;
                // Starting from a gap of 1024, halving puts the new Seq closer than 1/1024 to a
                // neighbour on the 21st insertion into that gap. Then the stored and added
                // paragraphs are sorted together and spread out around the current one, and the
                // midpoint is taken again from the new neighbours.
                if (Math.Abs(seq - existing.Current.Seq) < MinIncrement || Math.Abs(seq - previousSeq) < MinIncrement)
                {
                    var list = ordered.Concat(added).OrderBy(p => p.Seq).ToList();
                    var index = list.IndexOf(existing.Current);
                    Resequence(list, index);
                    // At index 0 there is no earlier paragraph, so the old previousSeq is kept.
                    if (index > 0)
                        previousSeq = list[index - 1].Seq;
                    seq = (existing.Current.Seq + previousSeq) / 2f;
                }
                added.Add(new Paragraph(seq, incoming.Current));
                previousSeq = seq;
                incoming.MoveNext();
            }
            else if (edit == EditType.Deletion)
            {
                removed.Add(existing.Current);
                previousSeq = existing.Current.Seq;
                if (!existing.MoveNext())
                    break;
            }
        }

        // Each further incoming element goes 1024 after the previous Seq.
        while (incoming.MoveNext())
        {
            previousSeq += Increment;
            added.Add(new Paragraph(previousSeq, incoming.Current));
        }

        // Removals and additions are applied only after the walk, which reads Paragraphs
        // throughout.
        Paragraphs.RemoveAll(removed.Contains);
        Paragraphs.AddRange(added);
    }

    public string ToTtml()
    {
        var document = new XDocument();
        XElement tt;
        // A missing or malformed Tt falls back to a bare tt element. The head is always written,
        // even when it is empty.
        try
        {
            tt = XElement.Parse(Tt, LoadOptions.PreserveWhitespace);
        }
        catch (Exception)
        {
            tt = new XElement(TtmlNamespace + "tt");
        }
        document.Add(tt);

        var head = new XElement(TtmlNamespace + "head");
        tt.Add(head);

        // Unlike Tt, a malformed Metadata, Styling or Layout string throws here. The head keeps
        // the order metadata, styling, layout.
        if (!string.IsNullOrEmpty(Metadata))
            head.Add(XElement.Parse(Metadata, LoadOptions.PreserveWhitespace));

        if (!string.IsNullOrEmpty(Styling))
            head.Add(XElement.Parse(Styling, LoadOptions.PreserveWhitespace));

        if (!string.IsNullOrEmpty(Layout))
            head.Add(XElement.Parse(Layout, LoadOptions.PreserveWhitespace));

        XElement body;
        if (!string.IsNullOrEmpty(Body))
            body = XElement.Parse(Body, LoadOptions.PreserveWhitespace);
        else
            body = new XElement(TtmlNamespace + "body");
        tt.Add(body);

        XElement div;
        if (!string.IsNullOrEmpty(Div))
            div = XElement.Parse(Div, LoadOptions.PreserveWhitespace);
        else
            div = new XElement(TtmlNamespace + "div");
        body.Add(div);

        // A paragraph whose Element string does not parse is left out without an error.
        foreach (var paragraph in Paragraphs.OrderBy(p => p.Seq))
        {
            try
            {
                div.Add(XElement.Parse(paragraph.Element, LoadOptions.PreserveWhitespace));
            }
            catch (Exception)
            {
            }
        }

        // No formatting is added, so the whitespace preserved at parse time is all that separates
        // elements.
        return document.ToString(SaveOptions.DisableFormatting | SaveOptions.OmitDuplicateNamespaces);
    }

    /// <summary>
    /// Widens a window around the gap before ordered[index] until its end Seq values differ by at
    /// least 1 per step, then spreads the paragraphs inside it evenly. With Seq 0, 1024, 1024.0005,
    /// 1024.001, 2048 and index 3, the window grows from 2–3 to 1–4 (a span of 1024 ≥ 3), and
    /// positions 2 and 3 become about 1365.3 and 1706.7. If the window reaches both ends, the first
    /// and last are reset to 0 and (count − 1) × 1024 before spreading.
    /// </summary>
    public void Resequence(List<Paragraph> ordered, int index)
    {
        var count = ordered.Count;
        var start = index - 1;
        if (start < 0)
            start = 0;
        var end = index;
        if (end > count - 1)
            end = count - 1;

        while (start > 0 || end < count - 1)
        {
            if (Math.Abs(ordered[end].Seq - ordered[start].Seq) >= (end - start) * 1f)
                break;
            if (start > 0)
                start--;
            if (end < count - 1)
                end++;
        }

        if (start < 0)
            start = 0;
        if (end > count - 1)
            end = count - 1;
        // Nothing lies strictly between the window ends, so nothing moves.
        if (end - start <= 1)
            return;

        var first = ordered[start];
        var last = ordered[end];
        if (start == 0 && end == count - 1)
        {
            first.Seq = 0f;
            last.Seq = (count - 1) * Increment;
        }

        var step = (last.Seq - first.Seq) / (end - start);
        var seq = first.Seq + step;
        for (var i = start + 1; i < end; i++)
        {
            ordered[i].Seq = seq;
            seq += step;
        }
    }

    /// <summary>
    /// Levenshtein alignment of reference against hyp. It keeps only two cost rows, swapped after
    /// each row, but keeps the full edit table for the backtrace. Ties prefer the diagonal (Match
    /// or Substitution), then Insertion, then Deletion. The backtrace from the bottom-right corner
    /// pushes edits last to first, so popping yields them in order: [A, B] against [A, C, B] gives
    /// Match, Insertion, Match.
    /// </summary>
    private Stack<EditType> Align<T1, T2>(T1[] reference, T2[] hyp) where T1 : IEquatable<T2>
    {
        var costs = new int[2, hyp.Length + 1];
        var edits = new Edits(reference.Length + 1, hyp.Length + 1);
        costs[0, 0] = 0;
        edits[0, 0] = EditType.Match;

        // Row 0: reaching h hyp items from an empty reference takes h insertions; column 0 below
        // takes r deletions.
        for (var h = 1; h <= hyp.Length; h++)
        {
            costs[0, h] = h;
            edits[0, h] = EditType.Insertion;
        }

        var current = 1;
        var previous = 0;
        for (var r = 1; r <= reference.Length; r++)
        {
            costs[current, 0] = r;
            edits[r, 0] = EditType.Deletion;
            for (var h = 1; h <= hyp.Length; h++)
            {
                int cost;
                EditType edit;
                if (reference[r - 1].Equals(hyp[h - 1]))
                {
                    cost = costs[previous, h - 1];
                    edit = EditType.Match;
                }
                else
                {
                    cost = costs[previous, h - 1] + 1;
                    edit = EditType.Substitution;
                }

                // Insertion extends the same row by one hyp item; Deletion comes from the previous
                // row at the same column.
                var candidate = costs[current, h - 1] + 1;
                if (candidate < cost)
                {
                    cost = candidate;
                    edit = EditType.Insertion;
                }

                candidate = costs[previous, h] + 1;
                if (candidate < cost)
                {
                    cost = candidate;
                    edit = EditType.Deletion;
                }

                costs[current, h] = cost;
                edits[r, h] = edit;
            }

            var swap = previous;
            previous = current;
            current = swap;
        }

        var result = new Stack<EditType>();
        var row = reference.Length;
        var column = hyp.Length;
        // Row 0 cells hold Insertion and column 0 cells hold Deletion, so the backtrace reaches
        // the origin without stepping below zero.
        while (row > 0 || column > 0)
        {
            var edit = edits[row, column];
            result.Push(edit);
            switch (edit)
            {
                case EditType.Match:
                case EditType.Substitution:
                    column--;
                    row--;
                    break;
                case EditType.Insertion:
                    column--;
                    break;
                case EditType.Deletion:
                    row--;
                    break;
            }
        }
        return result;
    }

    /// <summary>
    /// Writes each paragraph's Seq and element string, separated by a tab, to standard output in
    /// Seq order.
    /// </summary>
    public void DebugParagraphs()
    {
        foreach (var paragraph in Paragraphs.OrderBy(p => p.Seq))
            Console.WriteLine($"{paragraph.Seq}\t{paragraph.Element}");
    }
}
