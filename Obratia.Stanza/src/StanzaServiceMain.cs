using Obratia.Stanza.AppSettingsMigrator;
using System.Text;
using Serilog;

namespace Obratia.Stanza.Service;

/// <summary>
/// Starts the service: a generic host around the Startup class. Command line: --urls for the main
/// node; --workerUri and --mainUri make a child worker (NodeProcessManager starts those), which
/// listens on its workerUri. The settings files AppSettingsWriter writes are reloadable sources.
/// </summary>
public static class StanzaServiceMain
{
    public static void Main(string[] args)
    {
        CreateHostBuilder(args).Build().Run();
    }

    public static IHostBuilder CreateHostBuilder(string[] args)
    {
        Directory.CreateDirectory(StanzaData.Path);
        // Plain text imports read legacy code pages (e.g. 1252) from the controllers as well as the hubs.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var workerUri = new ConfigurationBuilder().AddCommandLine(args).Build()["workerUri"];

        return Host.CreateDefaultBuilder(args)
            .UseContentRoot(AppContext.BaseDirectory)
            .UseSerilog()
            .ConfigureAppConfiguration((_, config) =>
            {
                foreach (var settingsFile in SettingsFiles.All)
                {
                    config.AddJsonFile(settingsFile, optional: true, reloadOnChange: true);
                }

                config.AddCommandLine(args);
                if (!string.IsNullOrEmpty(workerUri))
                {
                    config.AddInMemoryCollection(new Dictionary<string, string?> { ["urls"] = workerUri });
                }
            })
            .ConfigureWebHostDefaults(webHost => webHost.UseStartup<Startup>());
    }
}
