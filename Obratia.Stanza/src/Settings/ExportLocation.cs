/*
 * Holds the settings for one export destination and two static helpers that act on it. Every
 * instance gets a new random Id. AuthenticateUncExportLocation requires non-blank stored
 * credentials, decrypts them and authenticates a NetworkAlias built from the location's path and
 * name. TestExportLocation checks that the path can be written to by creating an empty, randomly
 * named file and then removing it.
 */
using System;
using System.IO;
using Obratia.Glimpse.Locations.Aliases;

namespace Obratia.Stanza.Settings;

public class ExportLocation 
{
    public Guid Id { get; set; }

    public string Name { get; set; } = "TempExportLocation";

    public string Path { get; set; } = System.IO.Path.GetTempPath();

    public bool IsUncPath { get; set; } = false;

    public bool IsVantageWorkflow { get; set; } = false;

    public Guid? WorkflowId { get; set; }

    public int UpdateInterval { get; set; } = 50;

    public string DefaultFilename { get; set; } = "{ProjectName}_export";

    public string Username { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public string Host { get; set; } = string.Empty;

    public int Port { get; set; } = 8676;

    public string Token { get; set; } = string.Empty;

    public ExportLocation()
    {
        Id = Guid.NewGuid();
    }

    /// <summary>
    /// Chains to the parameterless constructor first, so an Id is still generated before the given
    /// values replace the defaults.
    /// </summary>
    public ExportLocation(string name, string path, int updateInterval, string defaultFilename) : this()
    {
        Name = name;
        Path = path;
        UpdateInterval = updateInterval;
        DefaultFilename = defaultFilename;
    }

    public static void AuthenticateUncExportLocation(ExportLocation exportLocation)
    {
        // Username and Password are stored encrypted, so the blank checks run on the encrypted
        // text, and decryption happens only when the alias is built.
        if (string.IsNullOrWhiteSpace(exportLocation.Username))
        {
            throw new ArgumentNullException("Username", exportLocation.Name + " is a UNC path, but the username property is empty.");
        }

        if (string.IsNullOrWhiteSpace(exportLocation.Password))
        {
            throw new ArgumentNullException("Password", exportLocation.Name + " is a UNC path, but the password property is empty.");
        }

        NetworkAlias alias = new NetworkAlias()
        {
            Path = exportLocation.Path,
            Name = exportLocation.Name,
            Password = Encryption.Decrypt(exportLocation.Password),
            Username = Encryption.Decrypt(exportLocation.Username),
        };

        alias.Authenticate();
    }

    public static void TestExportLocation(ExportLocation exportLocation)
    {
        string path = System.IO.Path.Combine(exportLocation.Path, System.IO.Path.GetRandomFileName());
        try
        {
            // Creating and disposing the file is the whole test; an exception from File.Create
            // reaches the caller as the failure.
            using (File.Create(path))
            {
            }
        }
        finally
        {
            if (File.Exists(path))
            {
                // Cleanup errors are ignored so they cannot replace an exception from File.Create
                // or turn a successful test into a failure.
                try
                {
                    File.Delete(path);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
