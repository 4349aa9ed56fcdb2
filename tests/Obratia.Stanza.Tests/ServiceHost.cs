using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Obratia.Stanza.AppSettingsMigrator;
using Obratia.Stanza.Service;
using Xunit;

// One service host at a time: the data folder (StanzaData.Path) is process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obratia.Stanza.Tests;

[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<ServiceHost>
{
}

/// <summary>The service as its Main builds it, on a fresh data folder and a free loopback port; shared by the "service" collection.</summary>
public sealed class ServiceHost : IAsyncLifetime
{
    public string Data { get; } = Path.Combine(Path.GetTempPath(), "stanza-" + Guid.NewGuid().ToString("N"));
    public Uri BaseUri { get; } = new($"http://127.0.0.1:{FreePort()}");
    public IHost Host { get; private set; } = null!;
    public HttpClient Client { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("STANZA_DATA", Data); // inherited by the child worker
        StanzaData.Path = Data;
        Host = StanzaServiceMain.CreateHostBuilder(new[] { "--urls", BaseUri.ToString().TrimEnd('/') }).Build();
        await Host.StartAsync();
        Client = new HttpClient { BaseAddress = BaseUri };
    }

    public T Service<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    /// <summary>A started SignalR connection to a hub path such as "/hubs/projects", on the Newtonsoft protocol the web client uses.</summary>
    public async Task<HubConnection> Hub(string path, Action<HubConnection>? handlers = null)
    {
        var connection = new HubConnectionBuilder().WithUrl(new Uri(BaseUri, path)).AddNewtonsoftJsonProtocol().Build();
        handlers?.Invoke(connection);
        await connection.StartAsync();
        return connection;
    }

    public async Task DisposeAsync()
    {
        Client.Dispose();
        await Host.StopAsync();
        Host.Dispose();
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
