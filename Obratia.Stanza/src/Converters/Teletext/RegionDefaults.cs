/*
 * The TTML initial values of the region styling attributes, which stand in for an absent attribute
 * when two regions are compared. backgroundColor must be a colour name TtmlWrapperHelper knows.
 */
namespace Obratia.Stanza.Converters.Teletext;

public static class RegionDefaults
{
    public static string origin = "auto";
    public static string extent = "auto";
    public static string displayAlign = "before";
    public static string display = "auto";
    public static string visibility = "visible";
    public static string writingMode = "lrtb";
    public static string zIndex = "auto";
    public static string opacity = "1.0";
    public static string padding = "0px";
    public static string backgroundColor = "transparent";
}
