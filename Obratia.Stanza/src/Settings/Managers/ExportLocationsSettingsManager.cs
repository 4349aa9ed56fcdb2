/*
 * Validates export locations, creates their local folders and stores them through the settings
 * writer. After every successful write it broadcasts the new timestamp and the encrypted location
 * list. The location named "Default" is kept apart: Add and Remove refuse it, and only
 * AddOrUpdateDefaultExportLocation creates it, while Edit applies no name check. Writer results
 * are judged by whether the returned collection has any items.
 */
using Microsoft.Extensions.Logging;
using Obratia.Stanza.AppSettings;
using Obratia.Stanza.AppSettings.ExportLocationsBroadcasting;

namespace Obratia.Stanza.Settings.Managers;

public class ExportLocationsSettingsManager : IExportLocationsSettingsManager
{
    private readonly IExportLocationsBroadcaster _exportLocationsBroadcaster;
    private readonly IStanzaSettingsWriter _stanzaSettingsWriter;
    private readonly ILogger<IExportLocationsSettingsManager> _logger;

    public ExportLocationsSettingsManager(IExportLocationsBroadcaster exportLocationsBroadcaster,
        ILogger<IExportLocationsSettingsManager> logger, IStanzaSettingsWriter stanzaSettingsWriter)
    {
        _exportLocationsBroadcaster = exportLocationsBroadcaster;
        _logger = logger;
        _stanzaSettingsWriter = stanzaSettingsWriter;
    }

    public IEnumerable<ExportLocation> GetExportLocations() =>
        _stanzaSettingsWriter.GetExportLocations();

    public Result AddExportLocation(ExportLocation exportLocation)
    {
        // The name "Default" is reserved for the location managed by
        // AddOrUpdateDefaultExportLocation.
        if (exportLocation.Name == "Default")
        {
            return new Failure("Cannot create new default export location");
        }

        // The path prefix must agree with the UNC flag. For example, IsUncPath true with
        // "D:\exports" is refused, as is IsUncPath false with "\\server\share".
        if (!exportLocation.IsUncPath && exportLocation.Path.StartsWith(@"\\"))
        {
            return new Failure(@"Cannot create local export location with path starting with \\");
        }

        if (exportLocation.IsUncPath && !exportLocation.Path.StartsWith(@"\\"))
        {
            return new Failure(@"Cannot create UNC export location with path not starting with \\");
        }

        try
        {
            // After the checks above, this test reduces to !IsUncPath, so only local paths get a
            // folder created and UNC shares are never touched.
            if (!exportLocation.IsUncPath && !exportLocation.Path.StartsWith(@"\\"))
            {
                // Creating a folder that already exists succeeds. Only DirectoryNotFoundException
                // is turned into a Failure; other exceptions reach the caller.
                Directory.CreateDirectory(exportLocation.Path);
            }
        }
        catch (DirectoryNotFoundException e)
        {
            _logger.LogWarning("Cannot create export location for {path}. Exception: {exceptionMessage}",
                exportLocation.Path, e.Message);
            return new Failure("Cannot create export location with " + exportLocation.Path + " path");
        }

        var result = _stanzaSettingsWriter.AddExportLocation(exportLocation);
        Result response;

        // The writer's returned collection must contain at least one item for the add to count as
        // done.
        if (result.Any())
        {
            response = new Success();
        }
        else
        {
            response = new Failure("Could not add given export location");
        }

        if (response is Success)
        {
            // The timestamp and the encrypted list are read after the write, so the broadcast
            // carries the state just stored.
            _exportLocationsBroadcaster.BroadcastUpdatedExportLocations(_stanzaSettingsWriter.GetExportLocationsTimestamp(),
                _stanzaSettingsWriter.GetEncryptedExportLocations());
        }

        return response;
    }

    public Result RemoveExportLocation(Guid exportLocationId)
    {
        // The lookup uses the current stored list, so an unknown id fails before the writer is
        // called.
        var foundExportLocation = GetExportLocations().FirstOrDefault(location => location.Id == exportLocationId);
        if (foundExportLocation == null)
        {
            return new Failure("Cannot find specific export location");
        }

        if (foundExportLocation.Name == "Default")
        {
            return new Failure("Cannot remove default export location");
        }

        var result = _stanzaSettingsWriter.RemoveExportLocation(exportLocationId);
        Result response;

        if (result.Any())
        {
            response = new Success();
        }
        else
        {
            response = new Failure("Could not remove given export location");
        }

        if (response is Success)
        {
            _exportLocationsBroadcaster.BroadcastUpdatedExportLocations(_stanzaSettingsWriter.GetExportLocationsTimestamp(),
                _stanzaSettingsWriter.GetEncryptedExportLocations());
        }

        return response;
    }

    /// <summary>
    /// Uses the same prefix and folder rules as AddExportLocation, but with no check on the name.
    /// </summary>
    public Result EditExportLocation(ExportLocation exportLocation)
    {
        if (!exportLocation.IsUncPath && exportLocation.Path.StartsWith(@"\\"))
        {
            return new Failure(@"Cannot edit local export location with path starting with \\");
        }

        if (exportLocation.IsUncPath && !exportLocation.Path.StartsWith(@"\\"))
        {
            return new Failure(@"Cannot edit UNC export location with path not starting with \\");
        }

        try
        {
            if (!exportLocation.IsUncPath && !exportLocation.Path.StartsWith(@"\\"))
            {
                Directory.CreateDirectory(exportLocation.Path);
            }
        }
        catch (DirectoryNotFoundException e)
        {
            _logger.LogWarning("Cannot create export location for {path}. Exception: {exceptionMessage}",
                exportLocation.Path, e.Message);
            return new Failure("Cannot create export location with " + exportLocation.Path + " path");
        }

        var result = _stanzaSettingsWriter.EditExportLocation(exportLocation);
        Result response;

        if (result.Any())
        {
            response = new Success();
        }
        else
        {
            response = new Failure("Could not edit given export location");
        }

        if (response is Success)
        {
            _exportLocationsBroadcaster.BroadcastUpdatedExportLocations(_stanzaSettingsWriter.GetExportLocationsTimestamp(),
                _stanzaSettingsWriter.GetEncryptedExportLocations());
        }

        return response;
    }

    /// <summary>
    /// Creates the folder at the given path with no UNC check, then updates the stored "Default"
    /// location in place if one exists, or adds a new one. Unlike the other methods, a null writer
    /// result is handled here and reported as Failure.
    /// </summary>
    public Result AddOrUpdateDefaultExportLocation(string path, int updateInterval, string defaultFilename)
    {
        ExportLocation[]? result;

        try
        {
            Directory.CreateDirectory(path);
        }
        catch (DirectoryNotFoundException e)
        {
            _logger.LogWarning("Cannot create export location for {path}. Exception: {exceptionMessage}", path, e.Message);
            return new Failure("Cannot create export location with " + path + " path");
        }

        var default_export_location = GetExportLocations().FirstOrDefault(location => location.Name == "Default");

        if (default_export_location != null)
        {
            // The object from the stored list is changed directly and then passed to
            // EditExportLocation.
            default_export_location.Path = path;
            default_export_location.UpdateInterval = updateInterval;
            default_export_location.UpdateInterval = updateInterval;
            default_export_location.DefaultFilename = defaultFilename;

            result = _stanzaSettingsWriter.EditExportLocation(default_export_location);
            if (result != null && result.Any())
                _logger.LogInformation("Updated Default export location. New path: {path}", default_export_location.Path);
        }
        else
        {
            result = _stanzaSettingsWriter.AddExportLocation(new ExportLocation("Default", path, updateInterval, defaultFilename));
            if (result != null && result.Any())
                _logger.LogInformation("Created Default export location. New path: {path}", path);
        }

        Result response;

        if (result != null && result.Any())
        {
            response = new Success();
        }
        else
        {
            response = new Failure("Could not edit given export location");
        }

        if (response is Success)
        {
            _exportLocationsBroadcaster.BroadcastUpdatedExportLocations(_stanzaSettingsWriter.GetExportLocationsTimestamp(),
                _stanzaSettingsWriter.GetEncryptedExportLocations());
        }

        return response;
    }
}
