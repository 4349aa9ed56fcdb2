// Stand-in for Obratia.Glimpse.Auth, .Caching and .Common (engine start-up and logging) as the service uses them.
using Microsoft.Extensions.Logging;

namespace Obratia.Glimpse.Auth
{
    public interface IUserAuthorizer
    {
        bool HasAccess(System.Security.Claims.ClaimsPrincipal user, string location);

        bool HasAccessToLocalFilePath(System.Security.Claims.ClaimsPrincipal user, bool isUncPath);

        bool IsAdministrator(System.Security.Claims.ClaimsPrincipal user);
    }
}

namespace Obratia.Glimpse.Caching
{
    /// <summary>"Cache" section; the stand-in keeps no disk cache, so it has no settings.</summary>
    public class CacheSettings
    {
    }

    /// <summary>Background indexer of browsed folders; the stand-in indexes nothing ahead.</summary>
    public interface IDirectoryIndexerService
    {
    }

    public class DirectoryIndexerService : IDirectoryIndexerService
    {
    }
}

namespace Obratia.Glimpse.Common
{
    /// <summary>Logging category of the media engine.</summary>
    public class DibLogger
    {
        /// <summary>
        /// Engine messages go to the logger given to <see cref="Logger.Initialize"/>; the stand-in
        /// engine writes none of its own, so this only records the set-up.
        /// </summary>
        public static void SetupDibLogging()
        {
            Logger.Current?.LogInformation("Media engine logging set up");
        }
    }

    public static class Logger
    {
        internal static ILogger? Current { get; private set; }

        public static void Initialize(ILogger logger)
        {
            Current = logger;
        }
    }

    public static class StartupExtensions
    {
        /// <summary>Prepares the media engine in a worker process, as the runners do before using it.</summary>
        public static void InitDib()
        {
            DibModel.FuzzyLumpkins();
            DibModel.RestrictAccess();
            DibModel.FixDelayLoad();
            Obratia.Dib.Module.PopulateInventories();
        }
    }
}
