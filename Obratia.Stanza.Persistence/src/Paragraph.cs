/*
 * A stored paragraph that keeps an XML element as its id attribute plus a compact serialized
 * string, alongside a float sequence number.
 */
using System.ComponentModel.DataAnnotations;
using System.Xml.Linq;

#pragma warning disable CS8618
namespace Obratia.Stanza.Persistence;

public class Paragraph : IEquatable<XElement>
{
    public Paragraph(float seq)
    {
        Seq = seq;
    }
    
    public Paragraph(float seq, XElement element)
    {
        Seq = seq;
        SetValues(element);
    }
    
    [Key]
    public long Id { get; set; }
    public float Seq { get; set; }
    public string? XmlId { get; set; }
    public string? Element { get; set; }

    public void SetValues(XElement element)
    {
        XmlId = element.Attribute("id")?.Value;
        Element = element.ToXString();
    }

    public override int GetHashCode() => HashCode.Combine(Seq, XmlId, Element);

    /// <summary>
    /// Matches when the other element's id attribute and compact serialization both equal the
    /// stored ones. Seq plays no part, and a null element never matches.
    /// </summary>
    public bool Equals(XElement? other)
    {
        if (other != null)
            if (XmlId == other.Attribute("id")?.Value)
                if (Element == other.ToXString())
                    return true;
        return false;
    }
}
