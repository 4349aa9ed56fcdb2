using System.Net;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Obratia.Stanza.ManagerModel;
using Obratia.Stanza.Persistence;
using Xunit;

namespace Obratia.Stanza.Tests;

[Collection("service")]
public class ServiceStartTests(ServiceHost service)
{
    [Fact]
    public async Task StartOnFreshDataFolder_MigratesStartsWorkerAndAnswers()
    {
        using (var scope = service.Host.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<StanzaDbContext>();
            Assert.True(File.Exists(Path.Combine(service.Data, "stanza.db")));
            Assert.Equal("Administrator", (await db.Users.Include(u => u.UserRole).SingleAsync()).UserRole.Name);
        }

        var client = service.Client;
        Assert.Contains("\"version\"", await client.GetStringAsync("/version"), StringComparison.OrdinalIgnoreCase);
        var statuses = await client.GetStringAsync("/api/project-statuses");
        Assert.Contains("New", statuses);
        Assert.Contains("Archived", statuses);
        var login = await client.GetAsync("/user/login");
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        Assert.Contains("Obratia Stanza", await login.Content.ReadAsStringAsync());

        var processes = service.Service<IProcessIsolationManager>();
        for (var i = 0; i < 60 && !processes.GetActiveLocalNodes().Any(); i++)
        {
            await Task.Delay(500);
        }
        Assert.NotEmpty(processes.GetActiveLocalNodes());
    }
}
