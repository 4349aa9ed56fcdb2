/*
 * The XML namespaces of the caption documents: TTML, its styling attributes, xml:* and the
 * product's own attributes (the "tele" prefix of the template, e.g. tele:ccmode on regions).
 */
using System.Xml.Linq;

namespace Obratia.Stanza.Ttml;

public static class TtmlNamespaces
{
    public static readonly XNamespace Ttml = "http://www.w3.org/ns/ttml";
    public static readonly XNamespace Tts = "http://www.w3.org/ns/ttml#styling";
    public static readonly XNamespace Ttp = "http://www.w3.org/ns/ttml#parameter";
    public static readonly XNamespace Xml = XNamespace.Xml;
    public static readonly XNamespace Obratia = "http://www.obratia.net";
}
