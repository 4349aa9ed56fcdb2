/*
 * Holds the application's current license and answers entitlement, session-limit and
 * expiry-reminder questions from it. The constructor loads the license through the licensing
 * library with an activation handler, and an hourly timer repeats that load. SetLicense and
 * SetLicenseFromStorage replace the stored info, release anyone blocked in WaitForLicenseLoad,
 * push the change to SignalR clients and refresh the demo overlay. Reads and writes of the license
 * info go through one lock object, which LicenseReminder also holds while it checks and records
 * per-accessor reminder times.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;
using Obratia.Glimpse.Core.Settings;
using Obratia.Licensing;
using Obratia.Stanza.SignalR;


namespace Obratia.Stanza.Licensing;

/// <summary>
/// Owns the reload timer, the load-signal event and the activation handler, and releases all three
/// in Dispose.
/// </summary>
public class LicenseProvider : ILicenseProvider, IDisposable
{
    public const int DefaultSessionLimit = 5;

    /// <summary>
    /// Replaced as a whole by SetLicense or SetLicenseFromStorage under _lockObject; readers take
    /// the same lock.
    /// </summary>
    private LicenseInfo _licenseInfo;
    private readonly ILogger<LicenseProvider> _logger;
    private readonly IHubContext<LicenseHub, ILicenseClient> _hubContext;
    /// <summary>
    /// Set by either license setter and never reset here, so once a license has been set, later
    /// waits return at once.
    /// </summary>
    private readonly ManualResetEventSlim _licenseLoaded;
    private readonly LicenseActivationHandler _licenseHandler;
    private readonly Timer _licenceReloadTimer;

    private static readonly TimeSpan LicenseReloadInterval = TimeSpan.FromHours(1);

    private const string AppIdentifier = "stanza";

    public LicenseInfo LicenseInfo
    {
        get
        {
            lock (_lockObject)
            {
                // Returns a copy of the record made with an empty with expression, so a caller
                // cannot swap fields on the stored instance; members that are references are still
                // shared.
                return _licenseInfo with { };
            }
        }
    }

    /// <summary>
    /// Maps an accessor identifier to when it was last reminded; WasRemindedToday reads it to limit
    /// reminders to one per day.
    /// </summary>
    private readonly Dictionary<string, DateTime> _accessorLastReminderTime = new();
    private readonly object _lockObject = new();
    private readonly IOptionsMonitor<OverlaySettings> _overlaySettings;

    public LicenseProvider(ILogger<LicenseProvider> logger, IHubContext<LicenseHub, ILicenseClient> hubContext, IOptionsMonitor<OverlaySettings> overlaySettings)
    {
        // Gives the field a value built from no license before loading starts, so getters have
        // something to read.
        _licenseInfo = LicenseInfo.FromLicense(null);
        _overlaySettings = overlaySettings;

        _logger = logger;
        _hubContext = hubContext;

        _licenseLoaded = new ManualResetEventSlim();
        _licenseHandler = new LicenseActivationHandler(this);
        // Passes the activation handler to the licensing library's SetLogger before the first
        // load.
        Obratia.Licensing.Licensing.SetLogger(_licenseHandler);
        // Runs synchronously, so construction can block for up to one second in the Success case
        // of LoadLicense.
        LoadLicense(_licenseHandler);

        // The first reload fires one hour after construction and then every hour; this instance is
        // passed as the timer state for the static callback.
        _licenceReloadTimer = new Timer(ReloadLicense, this, LicenseReloadInterval, LicenseReloadInterval);
    }

    public bool HasValidLicense => GetEntitlementState("stanza.pro") == EntitlementState.Valid;
    public bool HasLightSpeed => GetEntitlementState("stanza.lightspeed") == EntitlementState.Valid;
    
    /// <summary>
    /// Falls back to 5 sessions when the license info has no quantity.
    /// </summary>
    public int SessionLimit => GetEntitlementQuantity() ?? DefaultSessionLimit;
    
    public int GlobalSessionLimit { get; set; }

    private int? GetEntitlementQuantity()
    {
        int? entitlementQuantity;
        lock (_lockObject)
        {
            // The quantity is read under the lock so it cannot change halfway through a license
            // swap.
            entitlementQuantity = _licenseInfo?.Quantity;
        }
        return entitlementQuantity;
    }

    /// <summary>
    /// Gets the state of the requested entitlement
    /// </summary>
    /// <param name="entitlement">Entitlement to query</param>
    /// <returns>Entitlement state</returns>
    private EntitlementState GetEntitlementState(string entitlement)
    {
        lock (_lockObject)
        {
            // A missing license or an entitlement absent from the dictionary both count as
            // NoValidLicense rather than throwing.
            if (_licenseInfo == null) return EntitlementState.NoValidLicense;
            if (!_licenseInfo.EntitlementStates.ContainsKey(entitlement)) return EntitlementState.NoValidLicense;
            var state = _licenseInfo.EntitlementStates[entitlement];
            if (state != EntitlementState.Valid)
            {
                _logger.LogTrace("License entitlement: \'{Entitlement}\' has state: \'{EntitlementState}\'",
                    entitlement, state);
            }

            return state;
        }
    }

    /// <summary>
    /// DEMO Overlay. This is only placed if the license is not valid. Missing width or height defaults to 1920x1080.
    /// </summary>
    /// <param name="width"></param>
    /// <param name="height"></param>
    public void UpdateDemoOverlay(string width = "", string height = "")
    {
        if (HasValidLicense) return;
        // If either size is empty, both are reset, so width "1280" with an empty height still
        // gives a 1920x1080 overlay.
        if (string.IsNullOrEmpty(width) || string.IsNullOrEmpty(height))
        {
            width = "1920";
            height = "1080";
        }
        
        // Builds an SVG with a tiled, rotated "DEMO" text pattern covering a rectangle of the
        // requested size; the two values are inserted into the markup as given.
        byte[] byteArray = System.Text.Encoding.UTF8.GetBytes($@"
                <svg xmlns='http://www.w3.org/2000/svg' version='1.1' width='{width}px' height='{height}px'>
                    <defs>
                      <pattern id='pattern1' width='200' height='200' patternUnits='userSpaceOnUse' >
                            <text transform='translate(20, 150) rotate(-45)' fill='red' font-size='64'>DEMO</text>
                      </pattern>
                    </defs>
                    <rect width='{width}px' height='{height}px' style = 'fill: url(#pattern1);' />
                </svg>");

        // Writes the Base64 of the SVG bytes straight into the current overlay settings instance,
        // so readers of CurrentValue see the new overlay.
        _overlaySettings.CurrentValue.FileContent = Convert.ToBase64String(byteArray);
    }

    public void SetLicenseFromStorage()
    {
        // The lock is held across the broadcast and the overlay update; UpdateDemoOverlay calls
        // HasValidLicense, which takes the same lock again, and that works because C# locks are
        // reentrant on the same thread.
        lock (_lockObject)
        {
            var license = Obratia.Licensing.Licensing.LoadLicenseFromStorage(AppIdentifier);
            LogLicenseState(nameof(SetLicenseFromStorage), license);
            _licenseInfo = LicenseInfo.FromLicense(license);

            // Setting the event here releases the one-second wait inside LoadLicense.
            _licenseLoaded.Set();
            _hubContext.Clients.All.LicenseUpdated(_licenseInfo);
            UpdateDemoOverlay("", "");
        }
    }

    public void SetLicense(License license)
    {
        lock (_lockObject)
        {
            LogLicenseState(nameof(SetLicense), license);
            _licenseInfo = LicenseInfo.FromLicense(license);
            _licenseLoaded.Set();
            _hubContext.Clients.All.LicenseUpdated(_licenseInfo);
            // Unlike the storage path, this setter also tells clients whether the new license is
            // valid for load balancing.
            _hubContext.Clients.All.LoadBalanceLicense(HasValidLicense);
            UpdateDemoOverlay("", "");
        }
    }

    private static void ReloadLicense(object? state)
    {
        // The timer state is always this instance, as passed in the constructor.
        var self = (LicenseProvider)state;
        self.LoadLicense(self._licenseHandler);
    }

    private void LoadLicense(LicenseActivationHandler handler)
    {
        var result = Obratia.Licensing.Licensing.LoadLicense(AppIdentifier, null, handler);
        // A license for a different machine or a missing license is logged and leaves the current
        // license info unchanged.
        if (result == LoadLicenseReturns.UnableToLoadFromStorageDifferentMachine)
        {
            _logger.LogError("Attempted to load license. License for a different machine");
            return;
        }

        if (result == LoadLicenseReturns.UnableToLoadFromStorageNotFound)
        {
            _logger.LogError("Attempted to load license. License not found");
            return;
        }

        if (result == LoadLicenseReturns.Success)
        {
            // We wait for one second here to allow LoadLicenseFromStorage to call Licensing.LoadLicenseFromStorage
            // during startup.
            _logger.LogInformation("Successfully loaded license");
            WaitForLicenseLoad(TimeSpan.FromSeconds(1));
            return;
        }

        _logger.LogError("Attempted to load license. Unknown error occurred ({Returns})",
            result);
    }

    /// <summary>
    /// Waits for <see cref="SetLicenseFromStorage"/> or <see cref="SetLicense"/> to be called.
    /// </summary>
    /// <param name="timeout">Time to wait.</param>
    /// <returns><b>True</b> if the license has been set by <see cref="SetLicenseFromStorage"/> or <see cref="SetLicense"/>, <b>False</b> if a timeout occurred.</returns>
    public bool WaitForLicenseLoad(TimeSpan timeout)
    {
        // Returns false on timeout instead of throwing; callers must check the result.
        var wasSignaled = _licenseLoaded.Wait(timeout);
        if (!wasSignaled)
        {
            _logger.LogTrace("WaitForLicenseLoad({Timeout}) timed out", timeout);
        }

        return wasSignaled;
    }

    #region Helpers

    public ValidateEntityResult ValidateKey(string key)
    {
        return Obratia.Licensing.Licensing.ValidateEntity(key, EntityType.UserInstalled);
    }

    public ActivationResult Activate(string key)
    {
        // Activation uses the same app identifier and user-installed entity type as the other
        // helpers, and passes the activation handler.
        return Obratia.Licensing.Licensing.Activate(AppIdentifier, key, EntityType.UserInstalled, 0, _licenseHandler);
    }

    public string GetInstallationID(string key)
    {
        return Obratia.Licensing.Licensing.GetInstallationID(key, EntityType.UserInstalled);
    }

    public ActivationResult ActivateWithOfflineLicense(string key, string offlineServerResult)
    {
        // The offline server result is passed through unchanged to the licensing library together
        // with the key.
        return Obratia.Licensing.Licensing.ActivateWithOfflineLicense(AppIdentifier, key, EntityType.UserInstalled, offlineServerResult,
            _licenseHandler);
    }

    public ActivationResult Deactivate()
    {
        return Obratia.Licensing.Licensing.Deactivate(AppIdentifier, EntityType.UserInstalled, _licenseHandler);
    }

    public void Log(string message)
    {
        _logger.LogTrace(message);
    }

    public static string ActivationResultToDescription(ActivationResult result)
    {
        // Unlisted results fall through to a generic message that includes the enum value.
        return result switch
        {
            ActivationResult.Success => "License operation successful.",
            ActivationResult.Invalid => "The specified license is in an invalid state.",
            ActivationResult.Cancelled => "Authorization for the specified license was cancelled",
            ActivationResult.AuthorizationFail => "Unable to authorize the specified license.",
            ActivationResult.OfflineFail => "Unable to activate the specified license offline.",
            ActivationResult.ConnectionError => "Unable to reach the licensing server to activate the specified license.",
            _ => $"Unable to activate the specified license ({result})."
        };
    }

    public static string ServerResultToDescription(ServerResult state)
    {
        return state switch
        {
            ServerResult.Success => "The provided license was activated successfully.",
            ServerResult.MachineMismatch => "The provided license has a machine mismatch.",
            ServerResult.ConnectionError => "A connection error prevented the license from being activated.",
            ServerResult.ConnectionTimeout => "A connection timeout prevented the license from being activated.",
            ServerResult.SeatBlacklisted => "The provided license has a blacklisted entity.",
            ServerResult.ActivationCountExceeded =>
                "The provided license has exceeded the activation limit.",
            ServerResult.SeatDeactivated => "The provided license has a deactivated entity.",
            ServerResult.InvalidKey => "The provided license key is not valid.",
            ServerResult.UnknownResponse =>
                "An unknown server response prevented the license from being loaded.",
            _ =>
                $"An unknown server response prevented the license from being loaded ({state})."
        };
    }

    public static string EntitlementStateToDescription(EntitlementState state)
    {
        // NotLicensed and NoValidLicense share one message, so users see the same text for both.
        return state switch
        {
            EntitlementState.NotLicensed => "This system is not licensed.",
            EntitlementState.Expired => "The license for this product has expired.",
            EntitlementState.NoValidLicense => "This system is not licensed.",
            EntitlementState.NeedsRenewal => "The license for this product requires a refresh.",
            EntitlementState.Valid => "The license is enabled.",
            _ => $"Unable to check the license of this product ({state})."
        };
    }

    #endregion

    public void Dispose()
    {
        // The timer is disposed first so no new reload starts after the handler and the event are
        // disposed.
        _licenceReloadTimer.Dispose();
        _licenseHandler.Dispose();
        _licenseLoaded.Dispose();
    }

    private void LogLicenseState(string methodName, License? license)
    {
        // Only null or non-Valid licenses are traced; a valid license logs nothing.
        if (license == null)
        {
            _logger.LogTrace("[{MethodName}] License is null", methodName);
            return;
        }

        var licenseState = license.State();
        if (licenseState != LicenseState.Valid)
        {
            _logger.LogTrace("[{MethodName}] Invalid license state: \'{State}\'",
                methodName, licenseState);
        }
    }

    /// <summary>
    /// Method to determine if the reminder should be sent to the users connected to the signalR hub.
    /// </summary>
    public void LicenseReminder(string accessorIdentifier)
    {
        lock (_lockObject)
        {
            // Licenses without an expiry date never trigger a reminder.
            if (_licenseInfo?.ExpiryDate == null) return;
        
            //if the license is valid, check if expiry date is 60, 30 or 7 days away, or less than 7 days away
            var licenceHasNotExpired = (_licenseInfo.ExpiryDate.Value - DateTime.Now).TotalMinutes % (24 * 60) >= (24 * 60) - DateTime.Now.TimeOfDay.TotalMinutes;
            // In that example days becomes 2 + 1 = 3; at 10:00 with the same span, 180 < 840, so
            // days stays 2.
            var days = licenceHasNotExpired
                ? (_licenseInfo.ExpiryDate.Value - DateTime.Now).Days +1 //the expiry time of day falls on a later calendar day
                : (_licenseInfo.ExpiryDate.Value - DateTime.Now).Days;
            if (_licenseInfo.ExpiryDate.Value > DateTime.Now)
            {
                // Within the last week a notification goes to all clients whenever this accessor
                // has no reminder recorded today; this branch does not record one itself.
                if (days < 7 && days >= 0)
                {
                    if (!WasRemindedToday(accessorIdentifier))
                    {
                        _hubContext.Clients.All.NotifyLicenseExpiration(days);
                    }
                }
                else if ((days is 7 or 30 or 60) && !WasRemindedToday(accessorIdentifier))
                {
                    AddOrUpdateAccessorLastReminder(accessorIdentifier);
                    _hubContext.Clients.All.NotifyLicenseExpiration(days);
                }
            }
        }
    }

    /// <summary>
    /// Check that the hub has not already reminded the client today.
    /// </summary>
    /// <param name="accessorIdentifier"></param>
    /// <returns></returns>
    private bool WasRemindedToday(string accessorIdentifier)
    {
        if (!_accessorLastReminderTime.ContainsKey(accessorIdentifier)) return false;
        // Only the day of the year is compared; the time of day and the year are ignored.
        return _accessorLastReminderTime[accessorIdentifier].DayOfYear == DateTime.Now.DayOfYear;
    }

    public void AddOrUpdateAccessorLastReminder(string accessorIdentifier)
    {
        // Overwrites any earlier entry, so each accessor keeps only its latest reminder time.
        _accessorLastReminderTime[accessorIdentifier] = DateTime.Now;
    }

    public void TryToRemoveAccessorLastReminder(string accessorIdentifier)
    {
        // Removing an identifier that is not present does nothing.
        _accessorLastReminderTime.Remove(accessorIdentifier);
    }
}
