/*
 * Drives the settings, manager, projects and sessions hubs of the shared service host, and one
 * worker-role host. Each change must be saved to the data folder's JSON files and pushed to
 * connected clients. Hub handlers put pushes into unbounded channels, and Next reads them one at a
 * time. Tests that watch a pushed list first take the copy sent on connect, so each later read
 * matches one of the test's own changes. Hub results are JSON objects whose resultType is Success
 * or Failure, with the data, where there is any, under entity.
 */
using System.Net.Http.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Obratia.Stanza.Tests;

[Collection("service")]
public class SettingsJobsTests(ServiceHost service)
{
    /// <summary>
    /// The file is read again on every access, so each assertion sees what was last written.
    /// </summary>
    private string GeneralSettings => File.ReadAllText(Path.Combine(service.Data, "StanzaSettings.json"));

    /// <summary>
    /// ReadAsync waits for the next item. The 10 s bound turns a push that never comes into a
    /// TimeoutException instead of a hung test.
    /// </summary>
    private static async Task<T> Next<T>(Channel<T> channel) => await channel.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));

    private static string ResultType(JObject result) => result["resultType"]!.Value<string>()!;

    /// <summary>
    /// Location aliases go through add, a refused duplicate, rename, connection tests and removal.
    /// Each step is checked against the pushed list and LocationsSettings.json.
    /// </summary>
    [Fact]
    public async Task LocationAliases_AddEditTestRemove_PersistAndArePushed()
    {
        var pushed = Channel.CreateUnbounded<JArray>();
        // Hub calls the handler setup before StartAsync, so the push sent on connect is caught
        // rather than missed.
        await using var manager = await service.Hub("/hubs/manager", c => c.On<DateTime, JArray>("UpdateLocationAliases", (_, aliases) => pushed.Writer.TryWrite(aliases)));
        await Next(pushed); // the state sent on connect
        await using var settings = await service.Hub("/hubs/settings");
        var media = Directory.CreateDirectory(Path.Combine(service.Data, "media")).FullName;
        var locationsFile = Path.Combine(service.Data, "LocationsSettings.json");

        // An empty name comes back as a Failure result, not as an exception.
        Assert.Equal("Failure", ResultType(await settings.InvokeAsync<JObject>("AddAlias", new { type = "Physical", name = "", path = media })));
        Assert.Equal("Success", ResultType(await settings.InvokeAsync<JObject>("AddAlias", new { type = "Physical", name = "media", path = media })));
        Assert.Contains("media", (await Next(pushed)).Select(a => a["name"]!.Value<string>()));
        Assert.Contains(media, File.ReadAllText(locationsFile));
        // The alias as the server lists it, id included, is reused below for the rename, the DTO
        // connection test and removal.
        var alias = (await settings.InvokeAsync<JArray>("GetAliases")).Single(a => a["name"]!.Value<string>() == "media");
        // Adding the same alias a second time throws a HubException, unlike the empty-name case
        // above, which returns Failure.
        await Assert.ThrowsAsync<HubException>(() => settings.InvokeAsync<JObject>("AddAlias", new { type = "Physical", name = "media", path = media }));

        // Only the name changes on the listed object before it is sent back as a partial edit.
        alias["name"] = "clips";
        Assert.Equal("Success", ResultType(await settings.InvokeAsync<JObject>("EditAliasPartially", alias)));
        Assert.Contains("clips", (await Next(pushed)).Select(a => a["name"]!.Value<string>()));
        Assert.Contains("clips", File.ReadAllText(locationsFile));

        // TestAliasConnection checks an alias that is not saved. The same folder with '-missing'
        // appended does not exist and fails.
        Assert.Equal("Success", ResultType(await settings.InvokeAsync<JObject>("TestAliasConnection", new { type = "Physical", name = "t", path = media }, 5)));
        Assert.Equal("Failure", ResultType(await settings.InvokeAsync<JObject>("TestAliasConnection", new { type = "Physical", name = "t", path = media + "-missing" }, 5)));
        alias["path"] = media + "-missing";
        // The saved alias shape, with its path now pointing at the missing folder, also fails.
        Assert.Equal("Failure", ResultType(await settings.InvokeAsync<JObject>("TestAliasDtoConnection", alias, 5)));

        Assert.Equal("Success", ResultType(await settings.InvokeAsync<JObject>("RemoveLocationAlias", Guid.Parse(alias["id"]!.Value<string>()!))));
        // The push after removal must be an empty list, so no other test may leave an alias behind
        // on the shared host.
        Assert.Empty(await Next(pushed));
        Assert.Empty(await settings.InvokeAsync<JArray>("GetAliases"));
    }

    /// <summary>
    /// Export locations: an add named Default without an id is refused, and a new location gets its
    /// folder created. Its password stays out of StanzaSettings.json and the REST listing, but the
    /// settings hub returns it.
    /// </summary>
    [Fact]
    public async Task ExportLocations_AddEditRemove_PersistArePushedAndListedWithoutCredentials()
    {
        var pushed = Channel.CreateUnbounded<JArray>();
        await using var manager = await service.Hub("/hubs/manager", c => c.On<DateTime, JArray>("UpdateExportLocations", (_, locations) => pushed.Writer.TryWrite(locations)));
        await Next(pushed);
        await using var settings = await service.Hub("/hubs/settings");
        var path = Path.Combine(service.Data, "out");
        // The fixed id lets this same object be edited and removed later. The password value is
        // searched for below in the settings file and in the listing.
        var location = new JObject { ["id"] = Guid.NewGuid(), ["name"] = "Out", ["path"] = path, ["username"] = "user", ["password"] = "pass-word" };

        Assert.Equal("Failure", ResultType(await settings.InvokeAsync<JObject>("AddExportLocation", new { name = "Default", path })));
        Assert.Equal("Success", ResultType(await settings.InvokeAsync<JObject>("AddExportLocation", location)));
        Assert.True(Directory.Exists(path));
        Assert.Contains("Out", (await Next(pushed)).Select(l => l["name"]!.Value<string>()));
        Assert.Contains(path, GeneralSettings);
        Assert.DoesNotContain("pass-word", GeneralSettings);
        // The settings hub returns the password even though the general settings file does not
        // contain it.
        Assert.Equal("pass-word", (await settings.InvokeAsync<JArray>("GetExportLocations")).Single(l => l["name"]!.Value<string>() == "Out")["password"]!.Value<string>());

        var listed = await service.Client.GetStringAsync("/api/locations/export-locations");
        // The REST listing has the Default location as well as the new one, and no password field
        // or value.
        Assert.Contains("\"Default\"", listed);
        Assert.Contains("\"Out\"", listed);
        Assert.DoesNotContain("password", listed, StringComparison.OrdinalIgnoreCase);

        location["path"] = path + "2";
        Assert.Equal("Success", ResultType(await settings.InvokeAsync<JObject>("EditExportLocation", location)));
        await Next(pushed);
        Assert.Contains(path + "2", GeneralSettings);
        Assert.DoesNotContain("pass-word", GeneralSettings);

        var defaultId = (await settings.InvokeAsync<JArray>("GetExportLocations")).Single(l => l["name"]!.Value<string>() == "Default")["id"]!.Value<string>();
        // The Default location cannot be removed. The test's own location can, and it then
        // disappears from the REST listing.
        Assert.Equal("Failure", ResultType(await settings.InvokeAsync<JObject>("RemoveExportLocation", Guid.Parse(defaultId!))));
        Assert.Equal("Success", ResultType(await settings.InvokeAsync<JObject>("RemoveExportLocation", location["id"]!.ToObject<Guid>())));
        Assert.DoesNotContain("\"Out\"", await service.Client.GetStringAsync("/api/locations/export-locations"));
    }

    /// <summary>
    /// Each change to authentication or load balancing reports through IsRestartNeeded. Moving away
    /// from the starting values reports true, and going back to them reports false.
    /// </summary>
    [Fact]
    public async Task AuthenticationAndLoadBalancing_PersistAndTellObserversARestartIsNeeded()
    {
        var restart = Channel.CreateUnbounded<bool>();
        await using var settings = await service.Hub("/hubs/settings", c => c.On<bool>("IsRestartNeeded", v => restart.Writer.TryWrite(v)));
        var current = (await settings.InvokeAsync<JObject>("GetSettings"))["entity"]!;
        // The shared host is expected to start with authentication None and no restart pending.
        Assert.Equal("None", current["authentication"]!.Value<string>());
        Assert.False(current["restartNeeded"]!.Value<bool>());

        Assert.Equal("Success", ResultType(await settings.InvokeAsync<JObject>("SetAuthentication", "BuiltIn")));
        Assert.True(await Next(restart));
        Assert.Equal("BuiltIn", await settings.InvokeAsync<string>("GetAuthentication"));
        Assert.Contains("BuiltIn", GeneralSettings);
        Assert.Equal("Success", ResultType(await settings.InvokeAsync<JObject>("SetAuthentication", "None")));
        Assert.False(await Next(restart));

        // The whole load-balance settings come back under entity, so the new node, with its id, is
        // read from workersNodes.
        var added = await settings.InvokeAsync<JObject>("AddLoadBalanceWorkerNode", "worker1", 7100, "http://worker1:7100");
        var node = Assert.Single(added["entity"]!["workersNodes"]!);
        Assert.True(await Next(restart));
        Assert.Contains("http://worker1:7100", GeneralSettings);
        // The port is changed on the returned node object, which is sent back to update that node.
        node["port"] = 7200;
        Assert.Equal(7200, (await settings.InvokeAsync<JObject>("UpdateLoadBalanceWorkerNode", node))["entity"]!["workersNodes"]!.Single()["port"]!.Value<int>());
        Assert.Equal("http://main:7000", (await settings.InvokeAsync<JObject>("UpdateLoadBalanceRedirectUri", "http://main:7000"))["entity"]!["redirectUri"]!.Value<string>());
        Assert.Equal(7200, (await settings.InvokeAsync<JObject>("GetLoadBalanceSettings"))["workersNodes"]!.Single()["port"]!.Value<int>());
        // Removing the only worker leaves the list empty and turns the restart flag back to false.
        Assert.Empty((await settings.InvokeAsync<JObject>("RemoveLoadBalanceWorkerNode", node["id"]!.ToObject<Guid>()))["entity"]!["workersNodes"]!);
        Assert.False(await Next(restart));
        // After the redirect URI is cleared with null, the REST role endpoint must still say Main.
        await settings.InvokeAsync<JObject>("UpdateLoadBalanceRedirectUri", (string?)null);
        Assert.Contains("Main", (await service.Client.GetStringAsync("/api/settings/role")));
    }

    [Fact]
    public async Task UserPreferences_UpdatePersistsAndIsReadBack()
    {
        await using var settings = await service.Hub("/hubs/settings");
        // Arguments are two floats, a flag and a time format. The second float, 0.5, is read back
        // below as ttsConfidenceErrorThreshold, and the first update may take up to 20 s.
        var updated = await settings.InvokeAsync<JObject>("UpdatePreferences", 0.8f, 0.5f, false, "24hr").WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal("24hr", updated["timeFormat"]!.Value<string>());
        Assert.Equal(0.5f, (await settings.InvokeAsync<JObject>("GetPreferences"))["ttsConfidenceErrorThreshold"]!.Value<float>());
        Assert.Contains("24hr", GeneralSettings);

        await settings.InvokeAsync<JObject>("UpdatePreferences", 0.9f, 0.7f, true, "12h");
        // '12h' is not taken: the stored time format stays 24hr. The last update, with ampm, is
        // not checked beyond finishing within 20 s.
        Assert.Equal("24hr", (await settings.InvokeAsync<JObject>("GetPreferences"))["timeFormat"]!.Value<string>());
        await settings.InvokeAsync<JObject>("UpdatePreferences", 0.9f, 0.7f, true, "ampm").WaitAsync(TimeSpan.FromSeconds(20));
    }

    [Fact]
    public async Task Sessions_SubscribingOpensOne_LimitApplies_AdministratorClosesItAndTheClientIsTold()
    {
        var stats = Channel.CreateUnbounded<JObject>();
        await using var watcher = await service.Hub("/hubs/sessions", c => c.On<JObject>("ActiveSessionStatsChanged", s => stats.Writer.TryWrite(s)));
        // Unlicensed (demo mode): the statistics show no limit and no sessions.
        var first = await Next(stats);
        Assert.Equal(0, first["sessionLimit"]!.Value<int>());
        Assert.Empty(first["activeSessions"]!);

        var told = Channel.CreateUnbounded<Guid>();
        await using var editor = await service.Hub("/hubs/projects", c => c.On<Guid>("DisconnectedByAdmin", id => told.Writer.TryWrite(id)));
        var projects = new List<Guid>();
        var opened = new List<bool>();
        // Six projects are created over REST, and one projects-hub connection subscribes to each;
        // each subscribe result is kept in order.
        for (var i = 0; i < 6; i++)
        {
            var response = await service.Client.PostAsJsonAsync("/api/projects/add-project", new { projectName = $"Session {i}", language = "en-US", configuration = new { mode = "CEA_608", maxLineCount = 4, maxLineLength = 32, minDuration = 0.6, maxDuration = 10, maxCPS = 25 } });
            projects.Add(Guid.Parse(JObject.Parse(await response.Content.ReadAsStringAsync())["id"]!.Value<string>()!));
            opened.Add(await editor.InvokeAsync<bool>("SubscribeToProjectUpdates", projects[i]));
        }
        Assert.True(opened[0]);
        Assert.False(opened[5]); // the default limit of 5 sessions without a licence quantity
        Assert.True(await editor.InvokeAsync<bool>("SubscribeToProjectUpdates", projects[0])); // the same project again

        // CloseSession takes the editor's connection id and a project. The editor is told with
        // that project's id, a second close of the same session fails, and the freed slot lets the
        // sixth project open.
        Assert.Equal("Success", ResultType(await watcher.InvokeAsync<JObject>("CloseSession", editor.ConnectionId, projects[0])));
        Assert.Equal(projects[0], await Next(told));
        Assert.Equal("Failure", ResultType(await watcher.InvokeAsync<JObject>("CloseSession", editor.ConnectionId, projects[0])));
        Assert.True(await editor.InvokeAsync<bool>("SubscribeToProjectUpdates", projects[5]));
    }
}

/// <summary>
/// A host built from StanzaProcessHost with settings JSON that enables load balancing in the Worker
/// role and gives a main node host, port and redirect URI.
/// </summary>
public sealed class WorkerNodeHost() : StanzaProcessHost(
    """{ "LoadBalance": { "Enabled": true, "Role": "Worker", "MainNode": { "Host": "127.0.0.1", "Port": 1, "RedirectUri": "http://127.0.0.1:1" } } }""");

/// <summary>
/// Uses its own WorkerNodeHost fixture instead of the shared "service" collection.
/// </summary>
public class WorkerSettingsJobsTests : IClassFixture<WorkerNodeHost>
{
    private readonly WorkerNodeHost _worker;

    public WorkerSettingsJobsTests(WorkerNodeHost worker) => _worker = worker;

    [Fact]
    public async Task WorkerNode_LoadBalancingSettingsChangePersistAndAskForRestart()
    {
        var restart = Channel.CreateUnbounded<bool>();
        await using var settings = await _worker.Hub("/hubs/settings", handlers: c => c.On<bool>("IsRestartNeeded", v => restart.Writer.TryWrite(v)));
        var current = (await settings.InvokeAsync<JObject>("GetSettings"))["entity"]!;
        Assert.Equal("Worker", current["loadBalanceSettings"]!["role"]!.Value<string>());

        // Switching to Main returns the new role, asks for a restart and writes "Main" to the
        // worker's settings file. Switching back to Worker later reports that no restart is
        // needed.
        Assert.Equal("Main", (await settings.InvokeAsync<JObject>("ChangeNodeRole", "Main"))["entity"]!["role"]!.Value<string>());
        Assert.True(await restart.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Contains("\"Main\"", File.ReadAllText(_worker.SettingsFile));
        // The main node address goes as one object with host, port and redirect URI.
        await settings.InvokeAsync<JObject>("UpdateLoadBalanceMainNode", new { host = "main", port = 7000, redirectUri = "http://main:7000" });
        Assert.Contains("http://main:7000", File.ReadAllText(_worker.SettingsFile));
        await settings.InvokeAsync<JObject>("ChangeNodeRole", "Worker");
        Assert.False(await restart.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
