namespace Obratia.Stanza.SignalR.Dto;

/// <summary>
/// A language as the language picker lists it: display name and code (e.g. "en" or "en-US").
/// </summary>
public record LanguageCode(string name, string code);
