/*
 * Builds an immutable snapshot of licence state for reporting. FromLicense returns one of three
 * shapes: no licence, an invalid licence with empty entitlements, or a valid licence. For a valid
 * licence it holds the pro and lightspeed entitlement states, plus optional expiry and quantity
 * read from the pro entitlement. DebugLicenseInfo gives a fixed valid snapshot.
 */
using Obratia.Licensing;

namespace Obratia.Stanza.Licensing;

public record LicenseInfo
{
    public const string ProEntitlement = "stanza.pro";
    public const string LightspeedEntitlement = "stanza.lightspeed";

    public string? Entity { get; }
    public LicenseState? LicenseState { get; }
    public IReadOnlyDictionary<string, EntitlementState> EntitlementStates { get; }
    public string? Description { get; }
    public bool? HasExpiration { get; }
    public DateTime? ExpiryDate { get; }
    public DateTime? ServerTime { get; }
    public int? Quantity { get; }

    /// <summary>
    /// Private, so instances come only from FromLicense or DebugLicenseInfo.
    /// </summary>
    private LicenseInfo(
        string? entity, 
        LicenseState? licenseState, 
        IReadOnlyDictionary<string, EntitlementState> entitlementStates, 
        string? description,
        bool? hasExpiration = null, 
        DateTime? expiryDate = null,
        DateTime? serverTime = null,
        int? quantity = null)
    {
        Entity = entity;
        LicenseState = licenseState;
        EntitlementStates = entitlementStates;
        Description = description;
        HasExpiration = hasExpiration;
        ExpiryDate = expiryDate;
        ServerTime = serverTime;
        Quantity = quantity;
    }

    public static LicenseInfo FromLicense(License? license)
    {
        if (license is null)
        {
            // LicenseState is null only in this case, which tells an absent licence apart from an
            // invalid one.
            return new LicenseInfo(
                entity: null,
                licenseState: null,
                entitlementStates: new Dictionary<string, EntitlementState>(),
                description: "This system is not licensed.");
        }
        
        var licenseState = license.State();

        if (licenseState != Obratia.Licensing.LicenseState.Valid)
        {
            // The state is kept, but no entitlements are queried, so EntitlementStates is empty.
            return new LicenseInfo(
                entity: null,
                licenseState: licenseState,
                entitlementStates: new Dictionary<string, EntitlementState>(),
                description: "The license is not valid.");
        }

        var entitlementsIdentifiers = new[] {ProEntitlement, LightspeedEntitlement};
        // Keys are the two constants themselves, because ToString on a string returns it
        // unchanged.
        var entitlementsStates = entitlementsIdentifiers.ToDictionary(e => e.ToString(), e => license.EntitlementStateForIdentifier("stanza", e, "1.0000"));
        
        // Only the pro entitlement decides expiry and quantity; the lightspeed entitlement
        // contributes just its state.
        var hasFlexibleQuantity = license.EntitlementHasExpiration("stanza", ProEntitlement, "1.0000", out var expiryDate, out var serverTime); 
        var hasQuantity = license.EntitlementQuantityCount("stanza", ProEntitlement, "1.0000", out var quantity);
        
        // Out values are kept only when their call returned true. For example, a pro entitlement
        // without expiration gives HasExpiration false with null ExpiryDate and ServerTime.
        // Description comes from the pro entitlement's state.
        return new LicenseInfo(
            entity: license.Entity(),
            licenseState: licenseState,
            entitlementStates: entitlementsStates,
            description: LicenseProvider.EntitlementStateToDescription(entitlementsStates[ProEntitlement]),
            hasExpiration: hasFlexibleQuantity,
            expiryDate: hasFlexibleQuantity ? expiryDate : null,
            serverTime: hasFlexibleQuantity ? serverTime : null,
            quantity: hasQuantity ? quantity: null); 
    }

    /// <summary>
    /// Computed on each access, so ExpiryDate is one year after the current local time. Description
    /// and Quantity are left null.
    /// </summary>
    public static LicenseInfo DebugLicenseInfo => new (
        entity: "SZ00-1111-2222-3333-4444",
        licenseState: Obratia.Licensing.LicenseState.Valid,
        entitlementStates: new Dictionary<string,EntitlementState>()
        {
            [ProEntitlement] = EntitlementState.Valid,
            [LightspeedEntitlement] = EntitlementState.Valid
        },
        description: null,
        hasExpiration: true,
        expiryDate: DateTime.Now.AddYears(1),
        serverTime: DateTime.Now);
}
