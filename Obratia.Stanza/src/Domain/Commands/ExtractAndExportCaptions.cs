/*
 * Caption export request adding frame rate, format, drop-frame flag and options.
 */
namespace Obratia.Stanza.Domain.Commands;

public sealed class ExtractAndExportCaptions : ExtractAndExport
{
    public double Framerate { get; set; }
    public string? Format { get; set; }
    public bool DropFrame { get; set; }
    public string? Options { get; set; }
}
