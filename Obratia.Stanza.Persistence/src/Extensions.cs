/*
 * Serializes an XElement to a compact string, with no indentation and with duplicate namespace
 * declarations omitted.
 */
using System.Xml.Linq;
using System.Xml.XPath;

namespace Obratia.Stanza.Persistence;

public static class Extensions
{
    public static string ToXString(this XElement x) =>
        x.ToString(SaveOptions.DisableFormatting | SaveOptions.OmitDuplicateNamespaces);
}
