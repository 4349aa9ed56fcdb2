/*
 * TTML export request that adds a profile, time format, optional frame rate and aspect ratio,
 * languages, overlap permission and an extension to the base fields.
 */
namespace Obratia.Stanza.Domain.Commands;

public sealed class ExtractAndExportTtml : ExtractAndExport
{
    public int Profile { get; set; }
    public int TimeFormat { get; set; }
    public bool SetFramerate { get; set; }
    public double Framerate { get; set; }
    public bool SetAspectRatio { get; set; }
    public int ArNumerator { get; set; }
    public int ArDenominator { get; set; }
    public string[]? Language { get; set; }
    public bool AllowOverlaps { get; set; }
    public string? Extension { get; set; }
}
