/*
 * Holds worker limits: one to fifteen workers by default, one concurrent job each, a MaxLifetime
 * of 4 * 60 * 60 = 14400, and the reverse proxy on.
 */
namespace Obratia.Stanza.Settings;

public class WorkersSettings
{
    /// <summary>
    /// Create a default instance. The default isn't global to avoid the state being shared.
    /// </summary>
    public static WorkersSettings Default() => new WorkersSettings();

    public bool UseReverseProxy { get; set; } = true;
    public int MinCount { get; set; } = 1;
    public int MaxCount { get; set; } = 15;
    public int MaxLifetime { get; set; } = 4 * 60 * 60;
    public int MaxConcurrentJobs { get; set; } = 1;
}
