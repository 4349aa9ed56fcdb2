/*
 * Caption-layout limits stored as an EF Core owned type, so its columns live inside the owning
 * entity's table. The constructor fills subtitle-style defaults, with -1 in both line limits.
 */
using Microsoft.EntityFrameworkCore;

#pragma warning disable CS8618, CS0169, CS8625

namespace Obratia.Stanza.Persistence;

[Owned]
public class CaptionsConfiguration
{
    public CaptioningMode Mode { get; set; }
    public int MaxLineCount { get; set; }
    public int MaxLineLength { get; set; }
    public double MinDuration { get; set; }
    public double MaxDuration { get; set; }
    public double MaxCPS { get; set; }

    public CaptionsConfiguration()
    {
        Mode = CaptioningMode.Subtitle;
        MaxLineCount = -1;
        MaxLineLength = -1;
        MinDuration = 0.6;
        MaxDuration = 10;
        MaxCPS = 25;
    }
}
