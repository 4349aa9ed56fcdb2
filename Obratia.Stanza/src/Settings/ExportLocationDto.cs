/*
 * FromExportLocation copies each of the ten properties one to one, without conversion. A property
 * added to ExportLocation reaches clients only once it is added to both this class and the
 * mapping.
 */
namespace Obratia.Stanza.Settings;

/// <summary>
/// An export location as clients may see it: without its user name, password or token.
/// </summary>
public class ExportLocationDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Path { get; set; }
    public bool IsUncPath { get; set; }
    public bool IsVantageWorkflow { get; set; }
    public Guid? WorkflowId { get; set; }
    public int UpdateInterval { get; set; }
    public string DefaultFilename { get; set; }
    public string Host { get; set; }
    public int Port { get; set; }

    /// <summary>
    /// A null location throws here.
    /// </summary>
    public static ExportLocationDto FromExportLocation(ExportLocation location) => new()
    {
        Id = location.Id,
        Name = location.Name,
        Path = location.Path,
        IsUncPath = location.IsUncPath,
        IsVantageWorkflow = location.IsVantageWorkflow,
        WorkflowId = location.WorkflowId,
        UpdateInterval = location.UpdateInterval,
        DefaultFilename = location.DefaultFilename,
        Host = location.Host,
        Port = location.Port
    };
}
