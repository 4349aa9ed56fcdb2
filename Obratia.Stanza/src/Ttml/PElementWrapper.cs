/*
 * A live view of one <p> element: every property reads and writes the element's attributes, so a
 * change shows in the document that holds it. Two wrappers are equal when they view the same
 * element.
 */
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace Obratia.Stanza.Ttml;

public class PElementWrapper : IEquatable<PElementWrapper>
{
    public PElementWrapper(XElement element, ParagraphId? id = null)
    {
        XElement = element;
        if (id.HasValue)
            element.SetAttributeValue("id", id.Value.ToString());
    }

    public PElementWrapper(XElement element, double? confidence, string? region)
        : this(element)
    {
        if (confidence.HasValue)
            Confidence = confidence;
        if (region != null)
            Region = region;
    }

    public XElement XElement { get; }

    public ParagraphId Id => ParagraphId.Parse(XElement.Attribute("id")?.Value);

    public float? Begin
    {
        get => TtmlHelper.GetTime(XElement, "begin");
        set => TtmlHelper.SetTime(XElement, "begin", value);
    }

    public float? End
    {
        get => TtmlHelper.GetTime(XElement, "end");
        set => TtmlHelper.SetTime(XElement, "end", value);
    }

    public string? Region
    {
        get => XElement.Attribute("region")?.Value;
        set => XElement.SetAttributeValue("region", value);
    }

    public string? TextAlign
    {
        get => XElement.Attribute(TtmlNamespaces.Tts + "textAlign")?.Value;
        set => XElement.SetAttributeValue(TtmlNamespaces.Tts + "textAlign", value);
    }

    /// <summary>
    /// How sure speech-to-text or alignment was of the row (0 to 1), kept as tele:confidence.
    /// </summary>
    public double? Confidence
    {
        get => double.TryParse(XElement.Attribute(TtmlNamespaces.Obratia + "confidence")?.Value,
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var c) ? c : null;
        set => XElement.SetAttributeValue(TtmlNamespaces.Obratia + "confidence",
            value?.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public bool Equals(PElementWrapper? other) => other is not null && ReferenceEquals(XElement, other.XElement);

    public override bool Equals(object? obj) => Equals(obj as PElementWrapper);

    public override int GetHashCode() => RuntimeHelpers.GetHashCode(XElement);
}
