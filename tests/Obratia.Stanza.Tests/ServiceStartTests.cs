/*
 * Checks that the shared service host comes up fully on an empty data folder. The database file is
 * created with one seeded administrator, and the version, project-status, login page and API
 * description endpoints answer. A local worker node and its hub connection then appear. Both are
 * polled up to 60 times at 500 ms, about 30 s, because they can show up only some time after the
 * host has started.
 */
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
            // SingleAsync fails unless exactly one user exists, so this also checks that seeding
            // adds just the one account, with the Administrator role.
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
        // The API description, with uploads described as one binary File field.
        var api = Newtonsoft.Json.Linq.JObject.Parse(await client.GetStringAsync("/swagger/v1/swagger.json"));
        // The JSON path picks the multipart form schema of the backup upload. The next assertion
        // allows exactly one property, File.
        var upload = api.SelectToken("paths['/api/backup/upload'].post.requestBody.content['multipart/form-data'].schema.properties")!;
        Assert.Equal(new[] { "File" }, upload.Children<Newtonsoft.Json.Linq.JProperty>().Select(p => p.Name));

        var processes = service.Service<IProcessIsolationManager>();
        for (var i = 0; i < 60 && !processes.GetActiveLocalNodes().Any(); i++)
        {
            await Task.Delay(500);
        }
        Assert.NotEmpty(processes.GetActiveLocalNodes());
        // The export hub handshake tells the main node which connection reaches the worker.
        var nodes = service.Service<ILoadBalanceNodes>();
        // The node connection id only exists once the worker has done the export hub handshake, so
        // it can lag behind the active node found above.
        for (var i = 0; i < 60 && nodes.GetNodesConnectionIds().Count == 0; i++)
        {
            await Task.Delay(500);
        }
        Assert.NotEmpty(nodes.GetNodesConnectionIds());
    }
}
