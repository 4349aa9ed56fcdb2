/*
 * Returns the configured export locations, each converted to an ExportLocationDto.
 */
using Obratia.Stanza.Settings;
using Obratia.Stanza.Settings.Managers;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Linq;

namespace Obratia.Stanza.Controllers;

[Route("api/locations")]
public class LocationsController : Controller
{
    private IExportLocationsSettingsManager _exportLocationsSettingsManager;

    public LocationsController(IExportLocationsSettingsManager exportLocationsSettingsManager)
    {
        _exportLocationsSettingsManager = exportLocationsSettingsManager;
    }

    [HttpGet("export-locations")]
    public IEnumerable<ExportLocationDto> GetExportLocations()
    {
        var exportLocations = _exportLocationsSettingsManager.GetExportLocations();

        // Select is lazy, so the mapping runs while the response is serialized; the list is
        // fetched from the settings manager on every request.
        return exportLocations.Select(ExportLocationDto.FromExportLocation);
    }
}
