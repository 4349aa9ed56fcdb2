using System.Net;
using System.Net.Sockets;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Obratia.Stanza.AppSettingsMigrator;
using Obratia.Stanza.ManagerModel;
using Obratia.Stanza.Persistence;
using Obratia.Stanza.Service;
using Obratia.Stanza.Settings;
using Obratia.Stanza.Settings.Managers;
using Xunit;

namespace Obratia.Stanza.Tests;

public class ServiceStartTests
{
    [Fact]
    public async Task StartOnFreshDataFolder_MigratesStartsWorkerAndAnswers()
    {
        var data = Path.Combine(Path.GetTempPath(), "stanza-start-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("STANZA_DATA", data); // inherited by the child worker
        StanzaData.Path = data;
        var port = FreePort();

        using var host = StanzaServiceMain.CreateHostBuilder(new[] { "--urls", $"http://127.0.0.1:{port}" }).Build();
        await host.StartAsync();
        try
        {
            using (var scope = host.Services.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<StanzaDbContext>();
                Assert.True(File.Exists(Path.Combine(data, "stanza.db")));
                Assert.Equal("Administrator", (await db.Users.Include(u => u.UserRole).SingleAsync()).UserRole.Name);
            }

            using var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            Assert.Contains("\"version\"", await client.GetStringAsync("/version"), StringComparison.OrdinalIgnoreCase);
            var statuses = await client.GetStringAsync("/api/project-statuses");
            Assert.Contains("New", statuses);
            Assert.Contains("Archived", statuses);
            var login = await client.GetAsync("/user/login");
            Assert.Equal(HttpStatusCode.OK, login.StatusCode);
            Assert.Contains("Obratia Stanza", await login.Content.ReadAsStringAsync());

            // The settings files are reloaded configuration: a preference written is read back.
            var preferences = host.Services.GetRequiredService<IUserPreferencesSettingsManager>();
            var updated = await preferences.UpdateUserPreferences(new UserPreferences(0.8f, 0.5f, false, "24h"))
                .WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("24h", updated.TimeFormat);

            var processes = host.Services.GetRequiredService<IProcessIsolationManager>();
            for (var i = 0; i < 60 && !processes.GetActiveLocalNodes().Any(); i++)
            {
                await Task.Delay(500);
            }
            Assert.NotEmpty(processes.GetActiveLocalNodes());

            // Playback goes through the main node to the child that opens the media.
            var media = Path.Combine(data, "tone.wav");
            WriteSilentWav(media);
            var playlist = await client.GetStringAsync($"/play/master.m3u8?path={Uri.EscapeDataString(media)}");
            Assert.StartsWith("#EXTM3U", playlist);
        }
        finally
        {
            await host.StopAsync();
        }
    }

    private static void WriteSilentWav(string path)
    {
        using var writer = new BinaryWriter(File.Create(path));
        const int sampleRate = 16000, samples = 16000;
        writer.Write("RIFF"u8); writer.Write(36 + samples * 2); writer.Write("WAVE"u8);
        writer.Write("fmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
        writer.Write(sampleRate); writer.Write(sampleRate * 2); writer.Write((short)2); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(samples * 2); writer.Write(new byte[samples * 2]);
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
