/*
 * Runs a fixed list of caption rules over one paragraph at a time, adds timing and overlap checks,
 * and collects the messages for each paragraph. Each ValidateSingle call extracts the paragraph's
 * text lines and duration into a context that every rule reads, so no rule parses the element
 * itself. The overlap lookups scan the document's paragraph list in order and stop early, so they
 * depend on that list being ordered by begin time. The id and batch overloads all end in
 * ValidateSingle, and the ValidateSimilar family also revalidates every row whose time span
 * overlaps the given one.
 */
using System.Xml.Linq;
using Obratia.Stanza.Persistence;
using Obratia.Stanza.Ttml;
using Obratia.Stanza.Validation.Rules;

namespace Obratia.Stanza.Validation;

public static class TtmlValidation
{
    /// <summary>
    /// Rules run in this order and each adds at most one error, so a paragraph's errors always
    /// appear in this order.
    /// </summary>
    private static readonly List<Validate> Rules =
    [
        LineCount.Validate,
        LineLength.Validate,
        Duration.Validate,
        ReadingSpeed.Validate,
        CharacterSet.Validate,
    ];

    public static ValidationErrors ValidateSingle(ParagraphId id, TtmlWrapper ttml, CaptionsConfiguration configuration)
    {
        // First throws InvalidOperationException when no paragraph has the id; this overload
        // always uses the defaults, so missing times are not checked and overlaps are reported.
        var paragraph = ttml.ParagraphWrappers.First(p => p.Id == id);
        return ValidateSingle(paragraph, ttml, configuration);
    }

    public static ValidationErrors ValidateSingle(PElementWrapper ttmlParagraph, TtmlWrapper ttml, CaptionsConfiguration configuration, bool finalCheck = false, bool allowOverlaps = false)
    {
        var result = new ValidationErrors(ttmlParagraph.Id);
        var lines = TTMLFormatting.GetPlainTextLines(ttmlParagraph.XElement);
        var duration = TtmlHelper.GetDuration(ttmlParagraph.XElement);
        var context = new ValidationContext(lines, duration, ttml);

        foreach (var validate in Rules)
        {
            var error = validate(context, ttmlParagraph.XElement, configuration);
            if (error is not null)
                result.Errors.Add(error);
        }

        // Missing times are checked only on a final check, so rows still being timed during
        // editing don't get flagged; exactly one message names whichever times are missing.
        if (finalCheck)
        {
            if (!ttmlParagraph.Begin.HasValue && !ttmlParagraph.End.HasValue)
                result.Errors.Add(new ValidationError(ValidationErrorLevel.Error, "Begin and end time not set."));
            else if (!ttmlParagraph.Begin.HasValue)
                result.Errors.Add(new ValidationError(ValidationErrorLevel.Error, "Begin time not set."));
            else if (!ttmlParagraph.End.HasValue)
                result.Errors.Add(new ValidationError(ValidationErrorLevel.Error, "End time not set."));
        }

        if (!allowOverlaps)
        {
            var overlaps = CheckOverlappingButNotEqual(ttmlParagraph, ttml.ParagraphWrappers);
            if (overlaps)
                result.Errors.Add(new ValidationError(ValidationErrorLevel.Error, "Caption time overlaps another row."));
        }

        return result;
    }

    /// <summary>
    /// Returns true when p shares time with a row whose span is not identical to its own, and rows
    /// with identical spans, p itself included, are skipped. Example: p at 2–5 against a row at 4–6
    /// gives true, while against 5–7 it gives false, because touching ends don't count.
    /// </summary>
    public static bool CheckOverlappingButNotEqual(PElementWrapper p, IEnumerable<PElementWrapper> allParagraphs)
    {
        if (!p.Begin.HasValue || !p.End.HasValue)
            return false;

        foreach (var paragraph in allParagraphs)
        {
            // The scan ends, reporting no overlap, at the first row that lacks either time.
            if (!paragraph.Begin.HasValue) break;
            if (!paragraph.End.HasValue) break;

            // A row that starts at or after p's end means no later row can overlap, provided the
            // rows are ordered by begin time.
            if (p.End <= paragraph.Begin) return false;
            if (paragraph.End <= p.Begin) continue;
            if (p.Begin == paragraph.Begin && p.End == paragraph.End) continue;
            return true;
        }

        return false;
    }

    public static IEnumerable<PElementWrapper> GetOverlappingButNotEqual(PElementWrapper p, IEnumerable<PElementWrapper> allParagraphs)
    {
        if (!p.Begin.HasValue || !p.End.HasValue)
            return [];

        // The list is created only once the first overlap is found.
        List<PElementWrapper>? overlaps = null;

        foreach (var paragraph in allParagraphs)
        {
            if (!paragraph.Begin.HasValue) break;
            if (!paragraph.End.HasValue) break;

            if (p.End <= paragraph.Begin) break;
            if (paragraph.End <= p.Begin) continue;
            if (p.Begin == paragraph.Begin && p.End == paragraph.End) continue;

            overlaps ??= [];
            overlaps.Add(paragraph);
        }

        return overlaps ?? Enumerable.Empty<PElementWrapper>();
    }

    public static IEnumerable<PElementWrapper> GetOverlaps(IEnumerable<ParagraphId> ids, TtmlWrapper ttml)
    {
        var overlaps = new List<PElementWrapper>();
        // Results are joined without removing duplicates, so a row that overlaps two of the ids
        // appears twice.
        foreach (var id in ids)
        {
            overlaps.AddRange(GetOverlaps(id, ttml));
        }
        return overlaps;
    }

    public static IEnumerable<PElementWrapper> GetOverlaps(ParagraphId id, TtmlWrapper ttml)
    {
        var paragraph = ttml.ParagraphWrappers.First(pw => pw.Id == id);
        return GetOverlappingButNotEqual(paragraph, ttml.ParagraphWrappers);
    }

    public static IEnumerable<ValidationErrors> Validate(IEnumerable<PElementWrapper> wrappers, TtmlWrapper ttml, CaptionsConfiguration configuration)
    {
        // Select is lazy: the rules run again each time the result is enumerated, and every item
        // uses ValidateSingle's defaults.
        return wrappers.Select(p => ValidateSingle(p, ttml, configuration));
    }

    public static IEnumerable<ValidationErrors> Validate(IEnumerable<ParagraphId> ids, TtmlWrapper ttml, CaptionsConfiguration configuration)
    {
        return ids.Select(id => ValidateSingle(id, ttml, configuration));
    }

    public static IEnumerable<ValidationErrors> ValidateAll(this TtmlWrapper ttml, CaptionsConfiguration configuration, bool finalCheck = false, bool allowOverlaps = false)
    {
        // Also lazy; this is the only batch entry point that passes finalCheck and allowOverlaps
        // through.
        return ttml.ParagraphWrappers.Select(pw => ValidateSingle(pw, ttml, configuration, finalCheck, allowOverlaps));
    }

    /// <summary>
    /// Validates the wrapper and all wrappers that overlap with it.
    /// </summary>
    /// <returns>List of validation errors.</returns>
    public static IEnumerable<ValidationErrors> ValidateSimilar(PElementWrapper wrapper, TtmlWrapper ttml, CaptionsConfiguration configuration)
    {
        var overlaps = GetOverlappingButNotEqual(wrapper, ttml.ParagraphWrappers);
        // The overlapping rows come first and the wrapper's own result comes last.
        return Validate(overlaps, ttml, configuration).Append(ValidateSingle(wrapper, ttml, configuration));
    }

    public static IEnumerable<ValidationErrors> ValidateSimilar(ParagraphId id, TtmlWrapper ttml, CaptionsConfiguration configuration)
    {
        var wrapper = ttml.ParagraphWrappers.First(pw => pw.Id == id);
        return ValidateSimilar(wrapper, ttml, configuration);
    }

    public static IEnumerable<ValidationErrors> ValidateSimilar(IEnumerable<PElementWrapper> wrappers, TtmlWrapper ttml, CaptionsConfiguration configuration)
    {
        var result = new List<ValidationErrors>();
        // Built eagerly; a row that overlaps several of the inputs is validated and listed once
        // for each of them.
        foreach (var wrapper in wrappers)
        {
            result.AddRange(ValidateSimilar(wrapper, ttml, configuration));
        }
        return result;
    }

    public static IEnumerable<ValidationErrors> ValidateSimilar(IEnumerable<ParagraphId> ids, TtmlWrapper ttml, CaptionsConfiguration configuration)
    {
        // An unknown id throws InvalidOperationException from First while the list is being built.
        return ValidateSimilar(ids.Select(id => ttml.ParagraphWrappers.First(pw => pw.Id == id)), ttml, configuration);
    }
}
