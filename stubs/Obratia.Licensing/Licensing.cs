// Stand-in for the maker's Obratia.Licensing client: the licence server is not there, so it always refuses.
using System.Security.Cryptography;
using System.Text;

namespace Obratia.Licensing;

public enum LicenseState
{
    Valid,
    LicenseValid = Valid,
    Invalid,
}

public enum EntitlementState
{
    NotLicensed,
    Expired,
    NoValidLicense,
    NeedsRenewal,
    Valid,
}

public enum ActivationResult
{
    Success,
    Invalid,
    Cancelled,
    AuthorizationFail,
    OfflineFail,
    ConnectionError,
    EntitlementJWSVerificationFailed,
}

public enum ServerResult
{
    Success,
    MachineMismatch,
    ConnectionError,
    ConnectionTimeout,
    SeatBlacklisted,
    ActivationCountExceeded,
    SeatDeactivated,
    InvalidKey,
    UnknownResponse,
}

public enum ValidateEntityResult
{
    Valid,
    TooLongString,
    TooShortString,
    NotSupportedSymbolInString,
}

public enum LoadLicenseReturns
{
    Success,
    UnableToLoadFromStorageDifferentMachine,
    UnableToLoadFromStorageNotFound,
}

public enum EntityType
{
    UserInstalled,
}

public class ServerResponse
{
    private readonly ServerResult _result;

    public ServerResponse(ServerResult result)
    {
        _result = result;
    }

    public ServerResult Result() => _result;
}

/// <summary>A loaded licence. The stand-in never loads one, so none is ever valid.</summary>
public class License
{
    private readonly string _entity;
    private readonly LicenseState _state;

    internal License(string entity, LicenseState state)
    {
        _entity = entity;
        _state = state;
    }

    public LicenseState State() => _state;

    public string Entity() => _entity;

    public EntitlementState EntitlementStateForIdentifier(string product, string entitlement, string version) =>
        EntitlementState.NotLicensed;

    public bool EntitlementHasExpiration(string product, string entitlement, string version, out DateTime expiry, out DateTime serverTime)
    {
        expiry = default;
        serverTime = DateTime.Now;
        return false;
    }

    public bool EntitlementQuantityCount(string product, string entitlement, string version, out int quantity)
    {
        quantity = 0;
        return false;
    }
}

/// <summary>Callbacks of the licensing client.</summary>
public abstract class LicensingHandler : IDisposable
{
    public abstract void ActivateLicenseLoaded(ServerResponse response, License license);

    public abstract void DeactivateLicenseLoaded(ServerResponse response, License license);

    public abstract void ActivateOfflineLicenseLoaded(ServerResponse response, License license);

    public abstract void LoadLicense(ServerResponse response, License license);

    public abstract void Logger(string message);

    public virtual void Dispose()
    {
    }
}

/// <summary>
/// Licensing client without its server: no licence loads from storage or activates, online or
/// offline, and deactivation fails. Only the key's form is checked.
/// </summary>
public static class Licensing
{
    private const int KeyLength = 24; // e.g. SZ00-1111-2222-3333-4444
    private static LicensingHandler? _logger;

    public static void SetLogger(LicensingHandler handler)
    {
        _logger = handler;
    }

    public static License? LoadLicenseFromStorage(string appId)
    {
        Log($"No stored licence for '{appId}'");
        return null;
    }

    public static LoadLicenseReturns LoadLicense(string appId, string? storagePath, LicensingHandler handler)
    {
        Log($"No stored licence for '{appId}'");
        return LoadLicenseReturns.UnableToLoadFromStorageNotFound;
    }

    public static ValidateEntityResult ValidateEntity(string key, EntityType entityType)
    {
        key ??= "";
        if (key.Any(c => !(char.IsAsciiLetterOrDigit(c) || c == '-')))
        {
            return ValidateEntityResult.NotSupportedSymbolInString;
        }
        if (key.Length < KeyLength)
        {
            return ValidateEntityResult.TooShortString;
        }
        return key.Length > KeyLength ? ValidateEntityResult.TooLongString : ValidateEntityResult.Valid;
    }

    public static ActivationResult Activate(string appId, string key, EntityType entityType, int flags, LicensingHandler handler)
    {
        Log($"Activation of '{appId}' refused: no licence server");
        return ActivationResult.AuthorizationFail;
    }

    /// <summary>Identifies this installation of the key on this machine, for offline activation.</summary>
    public static string GetInstallationID(string key, EntityType entityType)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{key}|{entityType}|{Environment.MachineName}"));
        return string.Join('-', Convert.ToHexString(hash, 0, 16).Chunk(4).Select(c => new string(c)));
    }

    public static ActivationResult ActivateWithOfflineLicense(string appId, string key, EntityType entityType, string offlineServerResult, LicensingHandler handler)
    {
        Log($"Offline activation of '{appId}' refused: the server result can't be verified");
        return ActivationResult.OfflineFail;
    }

    public static ActivationResult Deactivate(string appId, EntityType entityType, LicensingHandler handler)
    {
        Log($"Deactivation of '{appId}' refused: no licence is active");
        return ActivationResult.Invalid;
    }

    private static void Log(string message) => _logger?.Logger(message);
}
