using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Obratia.Stanza.Authentication;
using Obratia.Stanza.Persistence;
using Obratia.Stanza.SignalR;

namespace Obratia.Stanza.Settings;

/// <summary>
/// Tells whether the Administrator still has the password "admin" that the users migration seeds.
/// The database is asked once; a password change of the Administrator clears the flag and tells
/// the settings observers.
/// </summary>
public class AdminPasswordState : IAdminPasswordState
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IHubContext<SettingsHub, ISettingsClient> _settingsHub;
    private bool? _changeNeeded;

    public AdminPasswordState(IServiceScopeFactory scopeFactory, IHubContext<SettingsHub, ISettingsClient> settingsHub)
    {
        _scopeFactory = scopeFactory;
        _settingsHub = settingsHub;
    }

    public bool AdminPasswordChangeNeeded => _changeNeeded ??= AdministratorHasSeedPassword();

    public void AdminPasswordUpdated()
    {
        _changeNeeded = AdministratorHasSeedPassword();
        _ = _settingsHub.Clients.Group(SettingsHub.SettingsObservers).IsAdminPasswordChangeNeeded(_changeNeeded.Value);
    }

    private bool AdministratorHasSeedPassword()
    {
        using var scope = _scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<StanzaDbContext>();
        var admin = dbContext.Users.AsNoTracking().FirstOrDefault(user => user.Id == UserManager.AdministratorId);
        return admin != null && Hasher.PasswordMatchesHash("admin", admin.PasswordHash, admin.Salt, admin.IterationCount);
    }
}
