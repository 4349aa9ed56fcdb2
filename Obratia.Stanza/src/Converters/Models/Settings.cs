/*
 * Plain settings holders with no behavior: caption embedding channel, service and language;
 * teletext page, character set and national option; and XDS rating and program fields.
 */
namespace Obratia.Stanza.Converters.Models
{
    public class EmbedSettings
    {
        public string C608Channel { get; set; }
        public string C708Service { get; set; }
        public string Language { get; set; }
    }

    public class TeletextSettings
    {
        public int Page { get; set; }
        public string CharacterSet { get; set; }
        public int NationalOption { get; set; }
    }

    public class XdsSettings
    {
        public string XdsRating { get; set; }
        public string XdsProgramName { get; set; }
        public string XdsProgramType { get; set; }
    }
}
