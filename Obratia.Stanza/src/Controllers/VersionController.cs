/*
 * Serves GET version, which returns the entry assembly's informational version together with the
 * runtime identifier of the platform the process runs on.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Mvc;

namespace Obratia.Stanza.Controllers;

public class VersionDto
{
    public string? Version { get; set; }

    public string? Platform { get; set; }
}

[Route("version")]
public class VersionController : Controller
{
    [HttpGet]
    public VersionDto GetVersion()
    {
        var entryAssembly = Assembly.GetEntryAssembly();

        // The null-forgiving operators mean a missing entry assembly or missing version attribute
        // throws NullReferenceException rather than returning a null Version.
        var version = entryAssembly!
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()!
            .InformationalVersion;
        var versionDto = new VersionDto
        {
            Version = version,
            Platform = RuntimeInformation.RuntimeIdentifier
        };
        return versionDto;
    }
}
