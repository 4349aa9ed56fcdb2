// Stand-in for Obratia.Glimpse.Locations' IServiceCollection extension ConfigureLocations.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Obratia.Glimpse.Core;
using Obratia.Glimpse.Locations.Aliases;

namespace Obratia.Glimpse.Locations;

public static class LocationsServiceExtensions
{
    /// <summary>
    /// Binds the "LocationAliases" settings to IOptionsMonitor&lt;List&lt;AliasWrapper&gt;&gt; and registers the
    /// path resolver, which reads the host's Func&lt;List&lt;Alias&gt;&gt;.
    /// </summary>
    public static IServiceCollection ConfigureLocations(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<List<AliasWrapper>>(configuration.GetSection("LocationAliases"));
        services.AddSingleton<IPhysicalPathResolver, PhysicalPathResolver>();
        return services;
    }
}
