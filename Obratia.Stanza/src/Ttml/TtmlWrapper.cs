/*
 * A live XML view of one program's TTML caption document. Built on a TtmlDocument, every edit is
 * written back into that document once the edit is done (a batch edit writes once at its end), so
 * callers read program.Ttml right after an edit. Built on a string, it stands alone. Paragraphs
 * are the <p> elements under body in document order and are found by their id attribute; the text
 * work on one paragraph is TTMLFormatting's, and regions are compared with
 * TtmlWrapperHelper.RegionEquals. Methods that change several rows return the ids they changed.
 */
using System.Text;
using System.Xml.Linq;
using Obratia.Stanza.Helpers;
using Obratia.Stanza.Persistence;
using Obratia.Stanza.PlainTextImport;

namespace Obratia.Stanza.Ttml;

public class TtmlWrapper
{
    public enum ChangeCaseMode
    {
        Upper,
        Lower
    }

    /// <summary>
    /// How a caption appears, kept as tele:ccmode on its region: po, ru2, ru3, ru4 and pa.
    /// </summary>
    public enum DisplayMode
    {
        PopOn,
        RollUp2,
        RollUp3,
        RollUp4,
        PaintOn
    }

    private static readonly XNamespace Ns = TtmlNamespaces.Ttml;
    private static readonly XName XmlId = TtmlNamespaces.Xml + "id";
    private static readonly XName CcMode = TtmlNamespaces.Obratia + "ccmode";

    /// <summary>
    /// The Top, Center and Bottom regions of the template, which alignment and rows start from.
    /// </summary>
    private static readonly XElement[] TemplateRegions = XDocument.Parse(Defaults.Ttml).Descendants(Ns + "region").ToArray();

    private readonly XDocument _document;
    private readonly TtmlDocument? _storage;
    private int _editDepth;

    public TtmlWrapper(string ttml)
    {
        _document = XDocument.Parse(ttml, LoadOptions.PreserveWhitespace);
    }

    public TtmlWrapper(TtmlDocument document)
        : this(document, document.ToTtml())
    {
    }

    public TtmlWrapper(TtmlDocument document, string ttml)
        : this(ttml)
    {
        _storage = document;
    }

    public static TtmlWrapper Create() => Create(Defaults.Ttml);

    /// <summary>
    /// Reads TTML from a client, a template or a converter: adds missing head, styling, layout,
    /// body and div, and gives every paragraph a unique id, keeping a valid one and turning a GUID
    /// into one.
    /// </summary>
    public static TtmlWrapper Create(string ttml)
    {
        var wrapper = new TtmlWrapper(ttml);
        _ = wrapper.Styling;
        _ = wrapper.Layout;
        _ = wrapper.Div;
        var seen = new HashSet<ParagraphId>();
        foreach (var p in wrapper.Paragraphs())
        {
            var value = p.Attribute("id")?.Value;
            if (!ParagraphId.TryParse(value, out var id))
                id = Guid.TryParse(value, out var guid) ? guid : ParagraphId.New();
            while (!seen.Add(id))
                id = ParagraphId.New();
            p.SetAttributeValue("id", id.ToString());
        }
        return wrapper;
    }

    /// <summary>
    /// The document without an XML declaration, so that it can follow the clipboard comment.
    /// </summary>
    public override string ToString() =>
        _document.ToString(SaveOptions.DisableFormatting | SaveOptions.OmitDuplicateNamespaces);

    public XElement Tt => _document.Root!;

    public string? Language
    {
        get => Tt.Attribute(TtmlNamespaces.Xml + "lang")?.Value;
        set => Edit(() => Tt.SetAttributeValue(TtmlNamespaces.Xml + "lang", value));
    }

    public IEnumerable<XElement> Regions =>
        Tt.Element(Ns + "head")?.Element(Ns + "layout")?.Elements(Ns + "region") ?? Enumerable.Empty<XElement>();

    public IEnumerable<PElementWrapper> ParagraphWrappers => Paragraphs().Select(p => new PElementWrapper(p));

    private IEnumerable<XElement> Paragraphs() =>
        Tt.Element(Ns + "body")?.Descendants(Ns + "p") ?? Enumerable.Empty<XElement>();

    private XElement Head => GetOrAdd(Tt, "head", first: true);

    private XElement Styling
    {
        get
        {
            var styling = Head.Element(Ns + "styling");
            if (styling == null)
            {
                styling = new XElement(Ns + "styling");
                if (Head.Element(Ns + "layout") is { } layout)
                    layout.AddBeforeSelf(styling);
                else
                    Head.Add(styling);
            }
            return styling;
        }
    }

    private XElement Layout => GetOrAdd(Head, "layout");

    private XElement Div => GetOrAdd(GetOrAdd(Tt, "body"), "div");

    private static XElement GetOrAdd(XElement parent, string name, bool first = false)
    {
        var element = parent.Element(Ns + name);
        if (element == null)
        {
            element = new XElement(Ns + name);
            if (first)
                parent.AddFirst(element);
            else
                parent.Add(element);
        }
        return element;
    }

    // Edits nest; the outermost one writes the document back to its TtmlDocument.
    private T Edit<T>(Func<T> edit)
    {
        T result;
        _editDepth++;
        try
        {
            result = edit();
        }
        finally
        {
            _editDepth--;
        }
        if (_storage != null && _editDepth == 0)
            _storage.FromTtml(ToString());
        return result;
    }

    private void Edit(Action edit) => Edit(() =>
    {
        edit();
        return true;
    });

    private static ParagraphId? IdOf(XElement p) =>
        ParagraphId.TryParse(p.Attribute("id")?.Value, out var id) ? id : null;

    private static string? IdOfDefinition(XElement e) => e.Attribute(XmlId)?.Value;

    private XElement? Find(ParagraphId id) => Paragraphs().FirstOrDefault(p => IdOf(p) == id);

    private XElement Get(ParagraphId id) =>
        Find(id) ?? throw new InvalidOperationException($"Paragraph {id} not found.");

    /// <summary>
    /// The rows with the given ids in document order, taken before anything changes.
    /// </summary>
    private List<PElementWrapper> Targets(IEnumerable<ParagraphId> ids)
    {
        var set = ids.ToHashSet();
        return Paragraphs().Where(p => IdOf(p) is { } id && set.Contains(id)).Select(p => new PElementWrapper(p)).ToList();
    }

    private ParagraphId NewId()
    {
        var ids = Paragraphs().Select(IdOf).ToHashSet();
        ParagraphId id;
        do
            id = ParagraphId.New();
        while (ids.Contains(id));
        return id;
    }

    private XElement? NextParagraph(XElement p) => Paragraphs().SkipWhile(e => e != p).Skip(1).FirstOrDefault();

    private static void SetContent(XElement target, XElement source)
    {
        if (!ReferenceEquals(target, source))
            target.ReplaceNodes(source.Nodes().ToList());
    }

    // AppendWithSpace fails on an empty right-hand row, which adds nothing anyway.
    private static XElement Append(XElement left, XElement right) =>
        right.Nodes().Any() ? TTMLFormatting.AppendWithSpace(left, right) : new XElement(left);

    public XElement? GetParagraph(ParagraphId id) => Find(id);

    public PElementWrapper? GetParagraphWrapper(ParagraphId? id) =>
        id.HasValue && Find(id.Value) is { } p ? new PElementWrapper(p) : null;

    /// <summary>
    /// The first row that begins after p, before which p goes to keep time order; null to append.
    /// </summary>
    public PElementWrapper? GetParagraphBefore(PElementWrapper p)
    {
        var begin = p.Begin;
        return ParagraphWrappers.FirstOrDefault(pw => pw.Begin > begin);
    }

    public void AddParagraph(ParagraphId id, string pTtml) => Edit(() =>
    {
        var p = XElement.Parse(pTtml, LoadOptions.PreserveWhitespace);
        p.SetAttributeValue("id", id.ToString());
        Div.Add(p);
    });

    public void AddParagraph(PElementWrapper p) => Edit(() =>
    {
        if (IdOf(p.XElement) == null)
            p.XElement.SetAttributeValue("id", NewId().ToString());
        Div.Add(p.XElement);
    });

    /// <summary>
    /// Appends copies of the rows and returns their ids; an id already here is replaced.
    /// </summary>
    public IEnumerable<ParagraphId> AddParagraphRange(IEnumerable<PElementWrapper> ps) => Edit(() =>
    {
        var ids = Paragraphs().Select(IdOf).OfType<ParagraphId>().ToHashSet();
        return ps.Select(pw => AppendCopy(pw, ids, null, null)).ToList();
    });

    private ParagraphId AppendCopy(PElementWrapper source, HashSet<ParagraphId> ids,
        Dictionary<string, string>? regions, Dictionary<string, string>? styles)
    {
        // Times are rewritten in this document's form, since frames count at each document's rate.
        var copy = new PElementWrapper(new XElement(source.XElement)) { Begin = source.Begin, End = source.End };
        foreach (var element in copy.XElement.DescendantsAndSelf())
        {
            if (regions != null && element.Attribute("region") is { } region && regions.TryGetValue(region.Value, out var newRegion))
                region.Value = newRegion;
            if (styles != null && element.Attribute("style") is { } style)
                style.Value = string.Join(' ', style.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => styles.GetValueOrDefault(s, s)));
        }
        if (IdOf(copy.XElement) is not { } id || !ids.Add(id))
        {
            do
                id = ParagraphId.New();
            while (!ids.Add(id));
        }
        copy.XElement.SetAttributeValue("id", id.ToString());
        Div.Add(copy.XElement);
        return id;
    }

    public void InsertParagraphBefore(PElementWrapper before, PElementWrapper newP) =>
        Edit(() => before.XElement.AddBeforeSelf(newP.XElement));

    /// <summary>
    /// Replaces the row's attributes and content in place, keeping its id, so wrappers of the row
    /// stay valid.
    /// </summary>
    public void UpdateParagraph(ParagraphId id, string pTtml) => Edit(() =>
    {
        var p = Get(id);
        var idValue = p.Attribute("id")!.Value;
        var updated = XElement.Parse(pTtml, LoadOptions.PreserveWhitespace);
        p.ReplaceAttributes(updated.Attributes().Where(a => !a.IsNamespaceDeclaration).ToList());
        p.SetAttributeValue("id", idValue);
        p.ReplaceNodes(updated.Nodes().ToList());
    });

    public void BatchUpdateParagraph(IReadOnlyCollection<ParagraphUpdate> updates) => Edit(() =>
    {
        foreach (var update in updates)
            UpdateParagraph(update.ParagraphId, update.ParagraphTtml);
    });

    public void BatchUpdate(IEnumerable<ParagraphId> ids, Action<PElementWrapper> edit) =>
        Edit(() => Targets(ids).ForEach(edit));

    public Task RemoveParagraph(ParagraphId id)
    {
        Edit(() => Find(id)?.Remove());
        return Task.CompletedTask;
    }

    public Task BatchRemoveParagraph(IEnumerable<ParagraphId> ids)
    {
        Edit(() => Targets(ids).ForEach(pw => pw.XElement.Remove()));
        return Task.CompletedTask;
    }

    /// <summary>
    /// The rows go from the document's owned paragraph list when it is written back.
    /// </summary>
    public Task BatchRemoveParagraph(IReadOnlyCollection<ParagraphId> ids, StanzaDbContext db, Guid programId) =>
        BatchRemoveParagraph(ids);

    /// <summary>
    /// Merges another document in (import, extraction, paste): its regions and styles are reused
    /// where an equal one is here, else added under a free id; its rows are appended, and a row
    /// whose id is taken gets a new one. Returns the ids of the rows added.
    /// </summary>
    public IEnumerable<ParagraphId> UpdateElements(TtmlWrapper other) => Edit(() =>
    {
        var otherStyles = other.Tt.Element(Ns + "head")?.Element(Ns + "styling")?.Elements(Ns + "style") ?? Enumerable.Empty<XElement>();
        var styles = MergeDefinitions(otherStyles, Styling, StyleEquals, null);
        var regions = MergeDefinitions(other.Regions, Layout, TtmlWrapperHelper.RegionEquals, region =>
        {
            if (region.Attribute("style") is { } style)
                style.Value = string.Join(' ', style.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => styles.GetValueOrDefault(s, s)));
        });
        var ids = Paragraphs().Select(IdOf).OfType<ParagraphId>().ToHashSet();
        return other.ParagraphWrappers.ToList().Select(pw => AppendCopy(pw, ids, regions, styles)).ToList();
    });

    private Dictionary<string, string> MergeDefinitions(IEnumerable<XElement> incoming, XElement container,
        Func<XElement, XElement, bool> equals, Action<XElement>? adapt)
    {
        var map = new Dictionary<string, string>();
        foreach (var definition in incoming.ToList())
        {
            if (IdOfDefinition(definition) is not { } id)
                continue;
            var same = container.Elements(definition.Name).Where(e => equals(e, definition))
                .OrderBy(e => IdOfDefinition(e) != id).FirstOrDefault();
            if (same != null)
            {
                map[id] = IdOfDefinition(same)!;
                continue;
            }
            var copy = new XElement(definition);
            adapt?.Invoke(copy);
            map[id] = FreeDefinitionId(id);
            copy.SetAttributeValue(XmlId, map[id]);
            container.Add(copy);
        }
        return map;
    }

    private static bool StyleEquals(XElement a, XElement b)
    {
        static HashSet<(XName, string)> Values(XElement e) => e.Attributes()
            .Where(x => x.Name != XmlId && !x.IsNamespaceDeclaration).Select(x => (x.Name, x.Value)).ToHashSet();
        return Values(a).SetEquals(Values(b));
    }

    private string FreeDefinitionId(string id)
    {
        var taken = _document.Descendants().Select(IdOfDefinition).OfType<string>().ToHashSet();
        var candidate = id;
        for (var n = 1; taken.Contains(candidate); n++)
            candidate = $"{id}_{n}";
        return candidate;
    }

    /// <summary>
    /// Puts the timed rows among the given ones into begin-time order among the other timed rows
    /// (a pasted block lands where its times belong); equal times keep their order, and rows
    /// without a begin time stay where they are.
    /// </summary>
    public Task SortSelectedParagraphs(IEnumerable<ParagraphId> ids)
    {
        Edit(() =>
        {
            var rows = Targets(ids).Where(pw => pw.Begin.HasValue).Select(pw => (Element: pw.XElement, Begin: pw.Begin!.Value)).ToArray();
            rows.AsSpan().StableSort((a, b) => a.Begin.CompareTo(b.Begin));
            foreach (var row in rows)
                row.Element.Remove();

            var rest = ParagraphWrappers.Where(pw => pw.Begin.HasValue).Select(pw => (Element: pw.XElement, Begin: pw.Begin!.Value)).ToList();
            var next = 0;
            XElement? previous = null;
            foreach (var row in rows)
            {
                while (next < rest.Count && rest[next].Begin <= row.Begin)
                    previous = rest[next++].Element;
                if (next < rest.Count)
                    rest[next].Element.AddBeforeSelf(row.Element);
                else
                {
                    if (previous != null)
                        previous.AddAfterSelf(row.Element);
                    else
                        Div.Add(row.Element);
                    previous = row.Element;
                }
            }
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Drops the regions no row refers to and the styles that neither a row, a kept region nor a
    /// kept style refers to.
    /// </summary>
    public void RemoveUnusedRegionsAndStyles() => Edit(() =>
    {
        static IEnumerable<string> StyleRefs(XElement e) =>
            e.Attribute("style")?.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? [];

        var body = Tt.Element(Ns + "body")?.DescendantsAndSelf().ToList() ?? [];
        var usedRegions = body.Select(e => e.Attribute("region")?.Value).OfType<string>().ToHashSet();
        foreach (var region in Regions.Where(r => !usedRegions.Contains(IdOfDefinition(r) ?? "")).ToList())
            region.Remove();

        var styles = Styling.Elements(Ns + "style").ToList();
        var usedStyles = new HashSet<string>();
        var pending = new Queue<XElement>(body.Concat(Regions));
        while (pending.Count > 0)
            foreach (var name in StyleRefs(pending.Dequeue()))
                if (usedStyles.Add(name))
                    foreach (var style in styles.Where(s => IdOfDefinition(s) == name))
                        pending.Enqueue(style);
        foreach (var style in styles.Where(s => !usedStyles.Contains(IdOfDefinition(s) ?? "")))
            style.Remove();
    });

    /// <summary>
    /// Puts the given regions in place of those with the same id; with reset, every other region
    /// goes.
    /// </summary>
    public void AddOrReplaceRegionsRange(IEnumerable<XElement> regions, bool reset) => Edit(() =>
    {
        var incoming = regions.Select(r => new XElement(r)).ToList();
        var ids = incoming.Select(IdOfDefinition).ToHashSet();
        foreach (var region in Regions.Where(r => reset || ids.Contains(IdOfDefinition(r))).ToList())
            region.Remove();
        Layout.Add(incoming);
    });

    /// <summary>
    /// Takes the root attributes (language, frame rate, extent...) of tt, keeping the namespace
    /// prefixes declared here.
    /// </summary>
    public void UpdateTtAttributes(XElement tt) => Edit(() =>
    {
        var declared = Tt.Attributes().Where(a => a.IsNamespaceDeclaration).ToList();
        var taken = tt.Attributes().Where(a => !a.IsNamespaceDeclaration || declared.All(d => d.Name != a.Name)).ToList();
        Tt.ReplaceAttributes(declared.Concat(taken).ToList());
    });

    /// <summary>
    /// Splits a row at a plain-text offset; the second part becomes a new row right after it, and
    /// the time span is shared out by characters. Null when the offset leaves a part empty.
    /// </summary>
    public ParagraphId? SplitParagraph(ParagraphId id, int splitAt) => Edit<ParagraphId?>(() =>
    {
        if (Find(id) is not { } p)
            return null;
        var length = TTMLFormatting.GetPlainText(p).Length;
        if (splitAt <= 0 || splitAt >= length)
            return null;

        var first = TTMLFormatting.GetSubstring(p, 0, splitAt);
        var second = TTMLFormatting.GetSubstring(p, splitAt, length - splitAt);
        TTMLFormatting.Normalize(first);
        TTMLFormatting.Normalize(second, true);
        var newId = NewId();
        second.SetAttributeValue("id", newId.ToString());

        var row = new PElementWrapper(p);
        var (begin, end) = (row.Begin, row.End);
        SetContent(p, first);
        p.AddAfterSelf(second);
        if (begin.HasValue && end.HasValue)
        {
            var at = begin + (end - begin) * splitAt / length;
            row.End = at;
            _ = new PElementWrapper(second) { Begin = at, End = end };
        }
        return newId;
    });

    /// <summary>
    /// Joins the rows in document order into dest, which spans their times; the others go. Unless
    /// keepLayout, the text is wrapped to maxLineLength.
    /// </summary>
    public Task MergeParagraph(ParagraphId dest, ParagraphId[] src, int maxLineLength, bool keepLayout)
    {
        Edit(() =>
        {
            var target = new PElementWrapper(Get(dest));
            var rows = Targets(src.Append(dest));
            var merged = rows.Skip(1).Aggregate(new XElement(rows[0].XElement), (left, row) => Append(left, row.XElement));
            if (!keepLayout)
                merged = TTMLFormatting.WordWrap(merged, maxLineLength);
            var begins = rows.Select(r => r.Begin).Where(b => b.HasValue).ToList();
            var ends = rows.Select(r => r.End).Where(e => e.HasValue).ToList();

            SetContent(target.XElement, merged);
            if (begins.Count > 0)
                target.Begin = begins.Min();
            if (ends.Count > 0)
                target.End = ends.Max();
            foreach (var row in rows.Where(r => !r.Equals(target)))
                row.XElement.Remove();
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Moves the first word of the next row to the end of this one; returns the next row's id, or
    /// null when there is none or it is empty.
    /// </summary>
    public ParagraphId? PullFirstWord(ParagraphId id, int maxLineLength) => Edit<ParagraphId?>(() =>
    {
        var p = Get(id);
        if (NextParagraph(p) is not { } next)
            return null;
        var text = TTMLFormatting.GetPlainText(next);
        var start = text.Length - text.TrimStart().Length;
        if (start == text.Length)
            return null;
        var end = text.IndexOfAny([' ', '\n'], start);
        if (end < 0)
            end = text.Length;

        var word = TTMLFormatting.GetSubstring(next, 0, end);
        var rest = TTMLFormatting.GetSubstring(next, end, text.Length - end);
        TTMLFormatting.Normalize(rest, true);
        TTMLFormatting.TrimStart(rest);
        SetContent(p, TTMLFormatting.WordWrap(Append(p, word), maxLineLength));
        SetContent(next, rest);
        return IdOf(next);
    });

    /// <summary>
    /// Moves the last word of this row to the start of the next one; returns the next row's id, or
    /// null when there is none or this row is empty.
    /// </summary>
    public ParagraphId? PushLastWord(ParagraphId id, int maxLineLength) => Edit<ParagraphId?>(() =>
    {
        var p = Get(id);
        if (NextParagraph(p) is not { } next)
            return null;
        var text = TTMLFormatting.GetPlainText(p);
        var trimmed = text.TrimEnd();
        if (trimmed.Length == 0)
            return null;
        var start = trimmed.LastIndexOfAny([' ', '\n']) + 1;

        var word = TTMLFormatting.GetSubstring(p, start, text.Length - start);
        var rest = TTMLFormatting.GetSubstring(p, 0, start);
        TTMLFormatting.Normalize(rest);
        TTMLFormatting.TrimEnd(rest);
        SetContent(next, TTMLFormatting.WordWrap(Append(word, next), maxLineLength));
        SetContent(p, rest);
        return IdOf(next);
    });

    /// <summary>
    /// Bridges a short gap: when the next timed row begins less than maxGap after this row ends
    /// (or before it ends), this row's end moves to minGap before that begin. Returns the id when
    /// the end changed.
    /// </summary>
    public ParagraphId? SetGapTime(ParagraphId id, float minGap, float maxGap) => Edit<ParagraphId?>(() =>
    {
        var row = new PElementWrapper(Get(id));
        var next = ParagraphWrappers.SkipWhile(pw => !pw.Equals(row)).Skip(1).FirstOrDefault(pw => pw.Begin.HasValue);
        if (row.End is not { } end || next?.Begin is not { } nextBegin)
            return null;
        var gap = nextBegin - end;
        if (gap >= maxGap || gap == minGap)
            return null;
        row.End = nextBegin - minGap;
        return id;
    });

    /// <summary>
    /// A limit of zero or less is off, as elsewhere in TTMLFormatting.
    /// </summary>
    public void MoveLineBreak(ParagraphId id, int cursor, bool up, int maxLineLength, int maxLineCount) => Edit(() =>
    {
        var p = Get(id);
        SetContent(p, TTMLFormatting.MoveLineBreak(p, cursor, up, maxLineLength > 0 ? maxLineLength : int.MaxValue, maxLineCount));
    });

    // Runs a per-row operation on each target and returns the ids whose XML changed.
    private IEnumerable<ParagraphId> EditEach(IEnumerable<ParagraphId> ids, Func<XElement, XElement> edit) => Edit(() =>
    {
        var changed = new List<ParagraphId>();
        foreach (var pw in Targets(ids))
        {
            var before = pw.XElement.ToString(SaveOptions.DisableFormatting);
            var result = edit(pw.XElement);
            if (!ReferenceEquals(result, pw.XElement))
            {
                pw.XElement.ReplaceAttributes(result.Attributes().ToList());
                pw.XElement.ReplaceNodes(result.Nodes().ToList());
            }
            if (pw.XElement.ToString(SaveOptions.DisableFormatting) != before)
                changed.Add(pw.Id);
        }
        return changed;
    });

    public IEnumerable<ParagraphId> ChangeCase(IEnumerable<ParagraphId> ids, ChangeCaseMode mode) =>
        EditEach(ids, p => TTMLFormatting.ChangeCase(p, mode).Item2);

    public IEnumerable<ParagraphId> ClearTextStyle(IEnumerable<ParagraphId> ids) =>
        EditEach(ids, p => TTMLFormatting.ClearTextStyle(p).Item2);

    public IEnumerable<ParagraphId> CompressIfNeeded(IEnumerable<ParagraphId> ids, int maxLineLength, int maxLineCount) =>
        EditEach(ids, p => TTMLFormatting.CompressIfNeeded(p, maxLineLength, maxLineCount).Item2);

    public IEnumerable<ParagraphId> SubstituteCharacters(IEnumerable<ParagraphId> ids,
        IEnumerable<(string Search, string Replace)> rules, CaptionsConfiguration configuration, string replacement = " ") =>
        EditEach(ids, p =>
        {
            TTMLFormatting.SubstituteCharacters(p, configuration, replacement, rules);
            return p;
        });

    /// <summary>
    /// vertical is a template region (Top, Center, Bottom), horizontal a tts:textAlign value.
    /// </summary>
    public IEnumerable<ParagraphId> SetAlignment(IEnumerable<ParagraphId> ids, string? vertical, string? horizontal) =>
        EditEach(ids, p =>
        {
            var row = new PElementWrapper(p);
            if (vertical != null)
                UseRegion(row, vertical, region => TakeGeometry(region, vertical));
            if (horizontal != null)
                row.TextAlign = horizontal;
            return p;
        });

    /// <summary>
    /// row is Top, Bottom or a CEA-608 row 1 to 15; a numbered row's text ends on that row of the
    /// 15 rows that share the template's safe area.
    /// </summary>
    public IEnumerable<ParagraphId> SetVerticalRow(IEnumerable<ParagraphId> ids, string row) =>
        EditEach(ids, p =>
        {
            var pw = new PElementWrapper(p);
            if (int.TryParse(row, out var number))
                UseRegion(pw, $"row{number}", region =>
                {
                    TakeGeometry(region, "Bottom");
                    var height = (number * 80.0 / 15).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                    region.SetAttributeValue(TtmlNamespaces.Tts + "extent", $"80% {height}%");
                });
            else
            {
                var name = row.Equals("Top", StringComparison.OrdinalIgnoreCase) ? "Top" : "Bottom";
                UseRegion(pw, name, region => TakeGeometry(region, name));
            }
            return p;
        });

    public IEnumerable<ParagraphId> SetDisplayMode(IEnumerable<ParagraphId> ids, DisplayMode mode) =>
        EditEach(ids, p =>
        {
            var row = new PElementWrapper(p);
            var code = mode switch
            {
                DisplayMode.RollUp2 => "ru2",
                DisplayMode.RollUp3 => "ru3",
                DisplayMode.RollUp4 => "ru4",
                DisplayMode.PaintOn => "pa",
                _ => "po",
            };
            UseRegion(row, $"{row.Region ?? "region"}-{code}", region => region.SetAttributeValue(CcMode, code));
            return p;
        });

    /// <summary>
    /// Joins runs of selected roll-up rows (one line each) into pop-on captions of the given
    /// number of lines; returns the ids of the joined captions.
    /// </summary>
    public Task<IEnumerable<ParagraphId>> ConvertRollupToPopon(ParagraphId[] ids, int lines)
    {
        var joined = Edit(() =>
        {
            var result = new List<ParagraphId>();
            var run = new List<PElementWrapper>();
            void Join()
            {
                foreach (var chunk in run.Chunk(lines))
                {
                    var caption = chunk[0];
                    foreach (var row in chunk.Skip(1))
                    {
                        caption.XElement.Add(new XElement(Ns + "br"), row.XElement.Nodes());
                        if (row.End.HasValue)
                            caption.End = row.End;
                        row.XElement.Remove();
                    }
                    UseRegion(caption, $"{caption.Region ?? "region"}-po", region => region.Attribute(CcMode)?.Remove());
                    result.Add(caption.Id);
                }
                run.Clear();
            }

            foreach (var row in Targets(ids))
            {
                var mode = Regions.FirstOrDefault(r => IdOfDefinition(r) == row.Region)?.Attribute(CcMode)?.Value;
                if (mode != null && mode.StartsWith("ru"))
                    run.Add(row);
                else
                    Join();
            }
            Join();
            return result;
        });
        return Task.FromResult<IEnumerable<ParagraphId>>(joined);
    }

    /// <summary>
    /// Lays each row's text out again as plain-text import would (characters per line, lines per
    /// caption, squaring up). Text that needs more captions gives new rows after the row, and the
    /// row's time span is shared out by characters. Returns the ids of the rows written.
    /// </summary>
    public Task<IEnumerable<ParagraphId>> ReformatParagraphs(IEnumerable<ParagraphId> ids, PlainTextImportConfig config)
    {
        var written = Edit(() =>
        {
            var result = new List<ParagraphId>();
            var encoding = config.Encoding != null ? Encoding.GetEncoding((int)config.Encoding) : Encoding.Default;
            foreach (var pw in Targets(ids))
            {
                var text = TTMLFormatting.GetPlainText(pw.XElement);
                var captions = PlainTextParser.ParsePlainTextToParagraphs(new MemoryStream(encoding.GetBytes(text)), config).ToList();
                if (captions.Count == 0)
                    continue;

                var (begin, end) = (pw.Begin, pw.End);
                var total = captions.Sum(c => c.Length);
                var done = 0;
                var previous = pw.XElement;
                for (var i = 0; i < captions.Count; i++)
                {
                    var row = i == 0 ? pw : new PElementWrapper(new XElement(pw.XElement), NewId());
                    row.XElement.ReplaceNodes(captions[i].Split('\n').Intersperse<object>(new XElement(Ns + "br")));
                    if (i > 0)
                    {
                        previous.AddAfterSelf(row.XElement);
                        previous = row.XElement;
                    }
                    if (captions.Count > 1 && begin.HasValue && end.HasValue)
                    {
                        row.Begin = begin + (end - begin) * done / total;
                        done += captions[i].Length;
                        row.End = begin + (end - begin) * done / total;
                    }
                    result.Add(row.Id);
                }
            }
            return result;
        });
        return Task.FromResult<IEnumerable<ParagraphId>>(written);
    }

    // Copies the tts styling of the template region with that name onto region.
    private static void TakeGeometry(XElement region, string templateName)
    {
        var template = TemplateRegions.First(r => IdOfDefinition(r) == templateName);
        foreach (var attribute in template.Attributes().Where(a => a.Name.Namespace == TtmlNamespaces.Tts))
            region.SetAttributeValue(attribute.Name, attribute.Value);
    }

    /// <summary>
    /// Gives the row a region like its current one changed by change: an equal region (preferably
    /// the one named name) is reused, else the changed copy is added under a free id.
    /// </summary>
    private void UseRegion(PElementWrapper row, string name, Action<XElement> change)
    {
        var current = Regions.FirstOrDefault(r => IdOfDefinition(r) == row.Region);
        var region = current != null ? new XElement(current) : new XElement(Ns + "region");
        change(region);
        var same = Regions.Where(r => TtmlWrapperHelper.RegionEquals(r, region))
            .OrderBy(r => IdOfDefinition(r) != name).FirstOrDefault();
        if (same == null)
        {
            region.SetAttributeValue(XmlId, FreeDefinitionId(name));
            Layout.Add(region);
            same = region;
        }
        row.Region = IdOfDefinition(same);
    }
}
