/*
 * Immutable positional record naming a text encoding by display name, code page and aliases.
 */
namespace Obratia.Stanza.SignalR.Dto;

public record EncodingDto(string DisplayName, int CodePage, string[] OtherNames);
