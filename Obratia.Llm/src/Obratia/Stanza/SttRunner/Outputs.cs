/*
 * Holds the file paths where the transcript text, JSON, CSV, XML and summary outputs are written.
 */
namespace Obratia.Stanza.SttRunner;

public class Outputs
{
    public string txtOutputFilePath { get; init; }
    public string jsonOutputFilePath { get; init; }
    public string csvOutputFilePath { get; init; }
    public string xmlOutputFilePath { get; init; }
    public string summaryOutputFilePath { get; init; }
}
