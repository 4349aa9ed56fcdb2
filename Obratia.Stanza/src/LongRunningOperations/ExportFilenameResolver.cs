using System.Text.RegularExpressions;
using Obratia.Stanza.LongRunningOperations.Operations;
using Obratia.Stanza.Persistence;

namespace Obratia.Stanza.LongRunningOperations;

/// <summary>
/// Turns an export location's file name template into a file name: {ProjectName}, {ProgramName},
/// {VideoName}, {UserName} and {OperationType} are replaced (case-insensitively), and characters
/// a file name cannot hold become '_'. No template means the locations' default,
/// "{ProjectName}_export".
/// </summary>
public static class ExportFilenameResolver
{
    private const string DefaultTemplate = "{ProjectName}_export";

    public static string Resolve(string? template, Project project, string programOrInputs, string? videoName,
        string? userName, OperationType type)
    {
        var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
        {
            ["ProjectName"] = project.Name,
            ["ProgramName"] = programOrInputs,
            ["VideoName"] = string.IsNullOrEmpty(videoName) ? "" : Path.GetFileNameWithoutExtension(videoName),
            ["UserName"] = userName,
            ["OperationType"] = type.ToString()
        };

        var name = Regex.Replace(string.IsNullOrWhiteSpace(template) ? DefaultTemplate : template, @"\{(\w+)\}",
            match => values.TryGetValue(match.Groups[1].Value, out var value) ? value ?? "" : match.Value);

        var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).ToHashSet();
        return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
    }
}
