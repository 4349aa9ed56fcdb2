/*
 * Returns fonts as an enumerable of strings.
 */
namespace Obratia.Stanza.Settings.Managers;

public interface IFontSettingsManager
{
    IEnumerable<string> GetFonts();
}
