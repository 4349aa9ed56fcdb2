/*
 * Lists, adds, edits and removes export locations, with each change returning Result; the default
 * location is added or updated from a path, an interval and a file name.
 */
namespace Obratia.Stanza.Settings.Managers;

public interface IExportLocationsSettingsManager
{
    IEnumerable<ExportLocation> GetExportLocations();

    Result AddExportLocation(ExportLocation exportLocation);

    Result RemoveExportLocation(Guid exportLocationId);

    Result EditExportLocation(ExportLocation exportLocation);

    Result AddOrUpdateDefaultExportLocation(string path, int updateInterval, string defaultFilename);
}
