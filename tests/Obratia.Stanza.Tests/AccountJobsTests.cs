/*
 * Runs the service's own executable in a separate process on a temporary data folder and drives
 * its account features over HTTP and SignalR: cookie sign-in and sign-out, JWT login and renewal,
 * the Administrator password change pushed to settings observers, user and role management, and
 * what a Reviewer is refused. StanzaProcessHost writes the settings file, starts the process with
 * STANZA_DATA pointing at that folder, and polls /version until it answers. BuiltInAuthHost adds
 * token login and bearer clients. The collection fixture shares one host across these tests, so
 * the users, roles and Administrator password one test leaves behind are what the next one sees,
 * which is why the Administrator password and name are put back after being changed.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Obratia.Stanza.Authentication;
using Xunit;

namespace Obratia.Stanza.Tests;

/// <summary>
/// The service's own executable (as Main starts it) on a fresh data folder whose StanzaSettings.json is written before
/// start. It runs in its own process because the database and settings-file paths are fixed once per process.
/// </summary>
public abstract class StanzaProcessHost(string settingsJson) : IAsyncLifetime
{
    /// <summary>
    /// Assigned by InitializeAsync and killed by DisposeAsync; the null-forgiving initializer
    /// relies on xUnit calling InitializeAsync before any test or DisposeAsync runs.
    /// </summary>
    private Process _process = null!;

    /// <summary>
    /// A new GUID-named folder per host, so each host starts with no data left by an earlier run.
    /// </summary>
    public string Data { get; } = Path.Combine(Path.GetTempPath(), "stanza-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The port is chosen once, when the host is constructed, and is handed to the service as
    /// --urls; everything binds to loopback only.
    /// </summary>
    public Uri BaseUri { get; } = new($"http://127.0.0.1:{ServiceHost.FreePort()}");
    public string SettingsFile => Path.Combine(Data, "StanzaSettings.json");

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Data);
        // Written before Process.Start so the service finds these settings when it starts.
        await File.WriteAllTextAsync(SettingsFile, settingsJson);
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "StanzaService.exe" : "StanzaService"),
            ["--urls", BaseUri.ToString().TrimEnd('/')])
        {
            // STANZA_DATA is how the service is pointed at the fresh folder; the working directory
            // is the test output folder, where the executable is looked for.
            WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, RedirectStandardError = true, Environment = { ["STANZA_DATA"] = Data }
        };
        _process = Process.Start(start)!;
        // The empty handlers, together with BeginOutputReadLine and BeginErrorReadLine, keep the
        // redirected pipes drained so the service's logging cannot fill them and stall the
        // process.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        using var probe = Client();
        // Up to 120 tries, 500 ms apart, gives the service about a minute to come up.
        for (var i = 0; i < 120; i++)
        {
            try
            {
                // Any status below 500 counts as ready, so a 404 or a redirect from /version still
                // proves the server answers; connection failures before that are swallowed and
                // retried.
                if ((int)(await probe.GetAsync("/version")).StatusCode < 500) return;
            }
            catch (HttpRequestException)
            {
            }
            await Task.Delay(500);
        }
        // Reached only when all 120 probes failed or got a 5xx status.
        throw new TimeoutException("the service did not answer");
    }

    /// <summary>A client that keeps redirects and cookies visible to the test.</summary>
    public HttpClient Client(CookieContainer? cookies = null) =>
        new(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = cookies ?? new CookieContainer() }) { BaseAddress = BaseUri };

    /// <summary>
    /// Opens a SignalR connection to a hub on this host, passing the optional JWT as its access
    /// token.
    /// </summary>
    public async Task<HubConnection> Hub(string path, string? token = null, Action<HubConnection>? handlers = null)
    {
        // The Newtonsoft protocol makes hub results arrive as JObject or JArray, which is how the
        // tests read them.
        var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(BaseUri, path), options => options.AccessTokenProvider = () => Task.FromResult(token))
            .AddNewtonsoftJsonProtocol().Build();
        // Handlers are registered before StartAsync so a message pushed right after connecting is
        // not missed.
        handlers?.Invoke(connection);
        await connection.StartAsync();
        return connection;
    }

    public Task DisposeAsync()
    {
        // The process tree is killed outright rather than shut down, then given up to ten seconds
        // to exit.
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit(10000);
        _process.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>
/// Settings select built-in authentication, so sign-in goes against the service's own user store,
/// which starts with the Administrator user.
/// </summary>
public sealed class BuiltInAuthHost() : StanzaProcessHost("""{ "Authentication": { "Type": "BuiltIn" } }""")
{
    /// <summary>
    /// Signs in through jwt-login and returns the token from the reply.
    /// </summary>
    public async Task<string> Token(string user, string password)
    {
        using var client = Client();
        var response = await client.PostAsJsonAsync("/api/users/jwt-login", new { userName = user, password });
        // A refused login (401) throws here, so a test that expects a token fails at the call
        // rather than later.
        response.EnsureSuccessStatusCode();
        return JObject.Parse(await response.Content.ReadAsStringAsync())["token"]!.Value<string>()!;
    }

    /// <summary>
    /// Each bearer client also gets a new, empty cookie jar from Client(), so only the header
    /// authenticates it.
    /// </summary>
    public HttpClient Client(string token)
    {
        var client = Client();
        client.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return client;
    }
}

/// <summary>
/// Makes xUnit build one BuiltInAuthHost for every class in the "builtin-auth" collection and run
/// those classes one after another, never in parallel.
/// </summary>
[CollectionDefinition("builtin-auth")]
public class BuiltInAuthCollection : ICollectionFixture<BuiltInAuthHost>
{
}

[Collection("builtin-auth")]
public class AccountJobsTests(BuiltInAuthHost host)
{
    /// <summary>
    /// Role ids passed as roleId; the role lookups in the user test read them back under the names
    /// Reviewer and Captioner.
    /// </summary>
    private const string Captioner = "88D542A6-F948-438A-AAC9-78B6419C680C";
    private const string Reviewer = "3A360C53-3254-4911-B5FA-AB8EAC17537A";

    /// <summary>
    /// Parses the body whatever the status code, so refusals that come back as a result object in
    /// the body can be checked too.
    /// </summary>
    private static async Task<JToken> Json(HttpResponseMessage response) => JToken.Parse(await response.Content.ReadAsStringAsync());

    [Fact]
    public async Task LoginPageFormCookieAndLogout()
    {
        var cookies = new CookieContainer();
        using var client = host.Client(cookies);
        // Without a cookie, an API call is answered with a redirect rather than data.
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/api/projects")).StatusCode);
        Assert.Contains("<form", await client.GetStringAsync("/user/login"));

        // A wrong password re-renders the login page with status 200 and an error message, and
        // sets no cookie.
        var bad = await client.PostAsync("/user/login", new FormUrlEncodedContent(new Dictionary<string, string> { ["UserName"] = "Administrator", ["Password"] = "bad" }));
        Assert.Equal(HttpStatusCode.OK, bad.StatusCode);
        Assert.Contains("Invalid user name or password", await bad.Content.ReadAsStringAsync());
        Assert.Empty(cookies.GetCookies(host.BaseUri));

        // The ReturnUrl travels in the Referer of the login page, and the redirect that follows
        // goes to that address.
        var login = new HttpRequestMessage(HttpMethod.Post, "/user/login")
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["UserName"] = "Administrator", ["Password"] = "admin" }),
            Headers = { Referrer = new Uri(host.BaseUri, "/user/login?ReturnUrl=%2Fprojects") }
        };
        var signedIn = await client.SendAsync(login);
        Assert.Equal(HttpStatusCode.Redirect, signedIn.StatusCode);
        Assert.Equal("/projects", signedIn.Headers.Location!.OriginalString);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/projects")).StatusCode);
        var me = await Json(await client.GetAsync("/api/users/me"));
        Assert.True(me["isAuthenticated"]!.Value<bool>());
        Assert.Equal("Administrator", me["userName"]!.Value<string>());
        Assert.Equal("BuiltIn", me["authentication"]!.Value<string>());

        // After logout the cookie no longer authorises, and the logged-out page shows the error
        // text passed in its query.
        var logout = await client.GetAsync("/user/logout");
        Assert.Equal("/user/logged-out", logout.Headers.Location!.OriginalString);
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/api/projects")).StatusCode);
        Assert.Contains("session ended", await client.GetStringAsync("/user/logged-out?error=session%20ended"));
    }

    [Fact]
    public async Task JwtLoginTokenAndMe()
    {
        using var anonymous = host.Client();
        // A wrong password and an unknown user are refused with the same 401.
        var refused = await anonymous.PostAsJsonAsync("/api/users/jwt-login", new { userName = "Administrator", password = "wrong" });
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsJsonAsync("/api/users/jwt-login", new { userName = "nobody", password = "admin" })).StatusCode);
        // /me answers an anonymous caller with isAuthenticated false instead of refusing it.
        Assert.False((await Json(await anonymous.GetAsync("/api/users/me")))["isAuthenticated"]!.Value<bool>());

        using var client = host.Client(await host.Token("Administrator", "admin"));
        Assert.Equal("Administrator", (await Json(await client.GetAsync("/api/users/me")))["userName"]!.Value<string>());
        // A bearer token buys a renewed token that authorises on its own; without credentials the
        // renewal route does not answer OK.
        var renewed = (await Json(await client.GetAsync("/api/users/token")))["token"]!.Value<string>()!;
        using var renewedClient = host.Client(renewed);
        Assert.Equal(HttpStatusCode.OK, (await renewedClient.GetAsync("/api/projects")).StatusCode);
        Assert.NotEqual(HttpStatusCode.OK, (await anonymous.GetAsync("/api/users/token")).StatusCode);
    }

    [Fact]
    public async Task AdministratorPasswordChange_ClearsTheStateAndTellsSettingsObservers()
    {
        var token = await host.Token("Administrator", "admin");
        // Collects every IsAdminPasswordChangeNeeded push in order, so each one can be awaited in
        // turn.
        var pushed = Channel.CreateUnbounded<bool>();
        await using var settings = await host.Hub("/hubs/settings", token, c => c.On<bool>("IsAdminPasswordChangeNeeded", v => pushed.Writer.TryWrite(v)));
        // On a fresh data folder the Administrator still has to change the default password.
        Assert.True((await settings.InvokeAsync<JObject>("GetSettings"))["entity"]!["adminPasswordChangeNeeded"]!.Value<bool>());

        using var client = host.Client(token);
        var admin = UserManager.AdministratorId;
        // A wrong old password is reported as a Failure result in the body, not as an HTTP error.
        var wrongOld = await Json(await client.PostAsJsonAsync($"/api/users/{admin}/change-password/", new { oldPassword = "nope", newPassword = "secret" }));
        Assert.Equal("Failure", wrongOld["resultType"]!.Value<string>());
        var changed = await Json(await client.PostAsJsonAsync($"/api/users/{admin}/change-password/", new { oldPassword = "admin", newPassword = "secret" }));
        Assert.Equal("Success", changed["resultType"]!.Value<string>());
        try
        {
            // The first push after the change is false, and it must arrive within ten seconds.
            Assert.False(await pushed.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.False((await settings.InvokeAsync<JObject>("GetSettings"))["entity"]!["adminPasswordChangeNeeded"]!.Value<bool>());
            Assert.NotEmpty(await host.Token("Administrator", "secret"));
        }
        finally
        {
            // Puts the default password back so later tests on the shared host can still sign in;
            // set-password takes the bare password as a JSON string.
            await client.PostAsJsonAsync($"/api/users/{admin}/set-password", "admin");
        }
        // Setting the default password again pushes true, so the service flags the change as
        // needed once more.
        Assert.True(await pushed.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task Users_AddedByAdministrator_SignInAndAreRefusedWhatTheirRoleLacks()
    {
        using var admin = host.Client(await host.Token("Administrator", "admin"));
        Assert.Equal("Success", (await Json(await admin.PostAsJsonAsync("/api/users", new { name = "rev1", password = "pw1", roleId = Reviewer })))["resultType"]!.Value<string>());
        // A second user with a name that already exists is refused.
        Assert.Equal("Failure", (await Json(await admin.PostAsJsonAsync("/api/users", new { name = "rev1", password = "x", roleId = Reviewer })))["resultType"]!.Value<string>());
        var users = await Json(await admin.GetAsync("/api/users"));
        var id = users.Single(u => u["name"]!.Value<string>() == "rev1")["id"]!.Value<string>();
        Assert.Equal("Reviewer", (await Json(await admin.GetAsync($"/api/users/{id}/role")))["entity"]!["name"]!.Value<string>());

        var reviewerToken = await host.Token("rev1", "pw1");
        using var reviewer = host.Client(reviewerToken);
        // A REST call the Reviewer role lacks comes back as a Forbidden result in the body, while
        // /api/projects/clear is refused with HTTP 403.
        Assert.Equal("Forbidden", (await Json(await reviewer.PostAsJsonAsync("/api/users", new { name = "x", password = "x", roleId = Reviewer })))["resultType"]!.Value<string>());
        Assert.Equal(HttpStatusCode.Forbidden, (await reviewer.PostAsync("/api/projects/clear", null)).StatusCode);
        // Hub methods refuse the Reviewer the same way, with Forbidden results, while still
        // answering its own user info.
        await using (var userHub = await host.Hub("/hubs/users", reviewerToken))
        {
            Assert.Equal("rev1", (await userHub.InvokeAsync<JObject>("GetUserInfo"))["entity"]!["name"]!.Value<string>());
            Assert.Equal("Forbidden", (await userHub.InvokeAsync<JObject>("RemoveUser", UserManager.AdministratorId))["resultType"]!.Value<string>());
        }
        await using (var settingsHub = await host.Hub("/hubs/settings", reviewerToken))
        {
            var location = new { name = "Out", path = Path.Combine(host.Data, "out") };
            Assert.Equal("Forbidden", (await settingsHub.InvokeAsync<JObject>("AddExportLocation", location))["resultType"]!.Value<string>());
            Assert.Equal("Forbidden", (await settingsHub.InvokeAsync<JObject>("SetAuthentication", "None"))["resultType"]!.Value<string>());
        }

        // set-role carries a user name as well as a role, so this call both renames rev1 to cap1
        // and makes it a Captioner.
        Assert.Equal("Success", (await Json(await admin.PostAsJsonAsync($"/api/users/{id}/set-role", new { userName = "cap1", userRoleId = Captioner })))["resultType"]!.Value<string>());
        Assert.Equal("Captioner", (await Json(await admin.GetAsync($"/api/users/{id}/role")))["entity"]!["name"]!.Value<string>());
        // Renaming to a name another user holds is refused.
        Assert.Equal("Failure", (await Json(await admin.PostAsJsonAsync($"/api/users/{id}/set-role", new { userName = "Administrator", userRoleId = Captioner })))["resultType"]!.Value<string>());
        Assert.Equal("Success", (await Json(await admin.PostAsJsonAsync($"/api/users/{id}/set-password", "pw2")))["resultType"]!.Value<string>());
        Assert.NotEmpty(await host.Token("cap1", "pw2"));
        // Signs in through the login form with a cookie jar, so the cookie session can be checked
        // after the user is removed.
        using var browser = host.Client(new CookieContainer());
        await browser.PostAsync("/user/login", new FormUrlEncodedContent(new Dictionary<string, string> { ["UserName"] = "cap1", ["Password"] = "pw2" }));
        Assert.Equal(HttpStatusCode.OK, (await browser.GetAsync("/api/projects")).StatusCode);
        // The built-in Administrator cannot be deleted.
        Assert.Equal("Failure", (await Json(await admin.DeleteAsync($"/api/users/{UserManager.AdministratorId}")))["resultType"]!.Value<string>());
        // A renamed Administrator stays protected.
        await admin.PostAsJsonAsync("/api/users", new { name = "adm2", password = "pw", roleId = UserManager.AdministratorRoleId });
        // A second administrator renames the built-in Administrator, fails to delete it, and then
        // restores its name so later Token("Administrator", …) calls keep working.
        using (var admin2 = host.Client(await host.Token("adm2", "pw")))
        {
            var renamed = new { userName = "Admin", userRoleId = UserManager.AdministratorRoleId };
            Assert.Equal("Success", (await Json(await admin2.PostAsJsonAsync($"/api/users/{UserManager.AdministratorId}/set-role", renamed)))["resultType"]!.Value<string>());
            Assert.Equal("Failure", (await Json(await admin2.DeleteAsync($"/api/users/{UserManager.AdministratorId}")))["resultType"]!.Value<string>());
            await admin2.PostAsJsonAsync($"/api/users/{UserManager.AdministratorId}/set-role", renamed with { userName = "Administrator" });
        }
        // Once cap1 is deleted its credentials are refused, and its cookie stops authorising as
        // well.
        Assert.Equal("Success", (await Json(await admin.DeleteAsync($"/api/users/{id}")))["resultType"]!.Value<string>());
        Assert.Equal(HttpStatusCode.Unauthorized, (await admin.PostAsJsonAsync("/api/users/jwt-login", new { userName = "cap1", password = "pw2" })).StatusCode);
        await browser.GetAsync("/api/projects"); // a removed user's cookie is signed out
        Assert.Equal(HttpStatusCode.Redirect, (await browser.GetAsync("/api/projects")).StatusCode);
    }

    [Fact]
    public async Task Roles_AddUpdateByRouteIdReassignAndRemove()
    {
        var token = await host.Token("Administrator", "admin");
        using var admin = host.Client(token);
        // A role is created from selectedFields, the names of the privileges it should have
        // enabled.
        Assert.Equal("Success", (await Json(await admin.PostAsJsonAsync("/api/users/roles", new { name = "Viewer", selectedFields = new[] { "EditCaptions" } })))["resultType"]!.Value<string>());
        var roles = await Json(await admin.GetAsync("/api/users/roles"));
        var viewer = roles.Single(r => r["name"]!.Value<string>() == "Viewer");
        Assert.True(viewer["privileges"]!.Single(p => p["name"]!.Value<string>() == "EditCaptions")["isEnabled"]!.Value<bool>());

        // The route's id names the role; the body's id is not used.
        var update = new { id = Reviewer, name = "Viewer2", privileges = new[] { new { name = "ExtractCaptions", isEnabled = true } } };
        Assert.Equal("Success", (await Json(await admin.PutAsJsonAsync($"/api/users/role/{viewer["id"]}", update)))["resultType"]!.Value<string>());
        roles = await Json(await admin.GetAsync("/api/users/roles"));
        Assert.Equal("Viewer2", roles.Single(r => r["id"]!.Value<string>() == viewer["id"]!.Value<string>())["name"]!.Value<string>());
        // Reviewer still exists under its own name, so the update did not land on the role whose
        // id was in the body.
        Assert.Contains(roles, r => r["name"]!.Value<string>() == "Reviewer");
        // The Administrator role cannot be removed.
        Assert.Equal("Failure", (await Json(await admin.DeleteAsync($"/api/users/roles/{UserManager.AdministratorRoleId}")))["resultType"]!.Value<string>());

        await using var userHub = await host.Hub("/hubs/users", token);
        var viewerId = Guid.Parse(viewer["id"]!.Value<string>()!);
        // AddUser over the hub takes a name, a password and a role id.
        Assert.Equal("Success", (await userHub.InvokeAsync<JObject>("AddUser", "view1", "pw", viewerId))["resultType"]!.Value<string>());
        var holders = await userHub.InvokeAsync<JArray>("GetUsersWithRole", viewerId);
        var holder = Assert.Single(holders);
        // Reassigning a holder to the very role being removed is refused.
        holder["roleId"] = viewerId;
        Assert.Equal("Failure", (await userHub.InvokeAsync<JObject>("ReassignUserRolesAndRemoveRole", viewerId, holders))["resultType"]!.Value<string>());
        // With the holder moved to Captioner, the role is removed and the user keeps working under
        // the new role.
        holder["roleId"] = Guid.Parse(Captioner);
        Assert.Equal("Success", (await userHub.InvokeAsync<JObject>("ReassignUserRolesAndRemoveRole", viewerId, holders))["resultType"]!.Value<string>());
        Assert.DoesNotContain(await userHub.InvokeAsync<JArray>("GetUserRoles"), r => r["name"]!.Value<string>() == "Viewer2");
        var moved = (await userHub.InvokeAsync<JArray>("GetUsers")).Single(u => u["name"]!.Value<string>() == "view1");
        Assert.Equal("Captioner", moved["roleName"]!.Value<string>());
        // Removes the test user so it does not linger in the shared host's data.
        Assert.Equal("Success", (await userHub.InvokeAsync<JObject>("RemoveUser", Guid.Parse(moved["id"]!.Value<string>()!)))["resultType"]!.Value<string>());
    }
}
