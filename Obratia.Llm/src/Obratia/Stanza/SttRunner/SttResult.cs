/*
 * Holds one recognised segment with its timing, scores and flags; XML stores its timecode as a
 * string, and JSON skips that string form.
 */
using System.Xml.Serialization;
using Obratia.Soa.Media;

namespace Obratia.Stanza.SttRunner;

public class SttResult
{
    public required string Text { get; set; }
    public double Start { get; set; }
    public double End { get; set; }
    public double Confidence { get; set; }
    public double NoSpeechProb { get; set; }
    public double? Energy { get; set; }
    public double? VADScore { get; set; }
    public double? DtwStart { get; set; }
    public double? DtwEnd { get; set; }
    public int TokenCount { get; set; }
    public bool Suspicious { get; set; }

    [XmlIgnore]
    public required TimeCode TimeCode { get; set; }

    [Newtonsoft.Json.JsonIgnore]
    [XmlElement("TimeCode")]
    public string TimeCodeString
    {
        get => TimeCode.ToString();
        set => TimeCode = TimeCode.Parse(value);
    }

    public bool ProfanityDetected { get; set; }
}
