/*
 * Reads and writes the times of a caption paragraph. TTML times are clock times
 * (hh:mm:ss, hh:mm:ss.fff, hh:mm:ss:ff with frames) or offsets (12.5s, 500ms, 2m, 1h, 30f, 100t);
 * frames count at the document's ttp:frameRate (times ttp:frameRateMultiplier), 30 when it has
 * none. An absent end is begin plus dur. Times are written as clock times with milliseconds.
 */
using System.Globalization;
using System.Xml.Linq;

namespace Obratia.Stanza.Ttml;

/// <summary>
/// Converts a caption paragraph's time attributes between TTML text and seconds as floats. GetTime
/// parses one attribute and, when end is missing, falls back to begin plus dur. GetDuration
/// subtracts those results. SetTime writes a clock time and, for end, drops dur. Frame and tick
/// offsets are resolved against the root element found by walking up from the paragraph.
/// </summary>
public static class TtmlHelper
{
    /// <summary>
    /// End minus begin in seconds, or null when either is missing.
    /// </summary>
    public static double? GetDuration(XElement paragraph)
    {
        var begin = GetTime(paragraph, "begin");
        var end = GetTime(paragraph, "end");
        // Goes through GetTime, so end may be begin plus dur. Either time missing gives null, not
        // zero.
        return begin.HasValue && end.HasValue ? end.Value - begin.Value : null;
    }

    internal static float? GetTime(XElement paragraph, string name)
    {
        // A present end wins over dur. A value that is not a number throws FormatException from
        // double.Parse instead of returning null.
        var value = ParseTime(paragraph.Attribute(name)?.Value, paragraph);
        if (value is null && name == "end")
        {
            var begin = ParseTime(paragraph.Attribute("begin")?.Value, paragraph);
            var dur = ParseTime(paragraph.Attribute("dur")?.Value, paragraph);
            if (begin.HasValue && dur.HasValue)
                return begin + dur;
        }
        return value;
    }

    internal static void SetTime(XElement paragraph, string name, float? seconds)
    {
        // Removing dur means that setting end to null leaves the paragraph without an end, rather
        // than GetTime falling back to begin plus dur.
        if (name == "end")
            paragraph.Attribute("dur")?.Remove();
        paragraph.SetAttributeValue(name, seconds.HasValue ? FormatTime(seconds.Value) : null);
    }

    private static string FormatTime(float seconds)
    {
        // Rounds to whole milliseconds before splitting, e.g. 3725.5 s gives 3725500 ms, written
        // 01:02:05.500. Hours do not wrap, so 100 hours prints as 100:00:00.000.
        var ms = (long)Math.Round(seconds * 1000.0);
        var sign = ms < 0 ? "-" : "";
        ms = Math.Abs(ms);
        return $"{sign}{ms / 3600000:00}:{ms / 60000 % 60:00}:{ms / 1000 % 60:00}.{ms % 1000:000}";
    }

    private static float? ParseTime(string? value, XElement paragraph)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        value = value.Trim();
        var sign = 1.0;
        // The leading minus is stripped here and applied to the whole value, clock or offset.
        if (value.StartsWith('-'))
        {
            sign = -1.0;
            value = value[1..];
        }

        var parts = value.Split(':');
        // The third part may be fractional seconds. A fourth part counts frames, e.g. 00:00:01:15
        // at 30 frames per second gives 1.5 s.
        if (parts.Length >= 3)
        {
            var seconds = double.Parse(parts[0], CultureInfo.InvariantCulture) * 3600 +
                          double.Parse(parts[1], CultureInfo.InvariantCulture) * 60 +
                          double.Parse(parts[2], CultureInfo.InvariantCulture);
            if (parts.Length > 3)
                seconds += double.Parse(parts[3], CultureInfo.InvariantCulture) / FrameRate(paragraph);
            return (float)(sign * seconds);
        }

        // Scans back over trailing letters to split the number from the unit, so "500ms" becomes
        // 500 and "ms", and a bare number counts as seconds.
        var unitStart = value.Length;
        while (unitStart > 0 && char.IsLetter(value[unitStart - 1]))
            unitStart--;
        var number = double.Parse(value[..unitStart], CultureInfo.InvariantCulture);
        var factor = value[unitStart..] switch
        {
            "h" => 3600.0,
            "m" => 60.0,
            "s" or "" => 1.0,
            "ms" => 0.001,
            "f" => 1.0 / FrameRate(paragraph),
            "t" => 1.0 / TickRate(paragraph),
            var unit => throw new FormatException($"Unknown time unit '{unit}'."),
        };
        return (float)(sign * number * factor);
    }

    private static double FrameRate(XElement paragraph)
    {
        // The last ancestor-or-self is the root. For a paragraph outside any document, this is the
        // paragraph itself.
        var tt = paragraph.AncestorsAndSelf().Last();
        var rate = double.TryParse(tt.Attribute(TtmlNamespaces.Ttp + "frameRate")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var r) ? r : 30.0;
        var multiplier = tt.Attribute(TtmlNamespaces.Ttp + "frameRateMultiplier")?.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The multiplier is a "numerator denominator" pair, e.g. 30 with "1000 1001" gives about
        // 29.97. Any other count of parts is ignored.
        if (multiplier?.Length == 2)
            rate = rate * double.Parse(multiplier[0], CultureInfo.InvariantCulture) / double.Parse(multiplier[1], CultureInfo.InvariantCulture);
        return rate;
    }

    private static double TickRate(XElement paragraph)
    {
        var tt = paragraph.AncestorsAndSelf().Last();
        // Without ttp:tickRate one tick is one second, so "100t" reads as 100 s.
        return double.TryParse(tt.Attribute(TtmlNamespaces.Ttp + "tickRate")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var r) ? r : 1.0;
    }
}
