/*
 * Positional records whose lowercase parameters become the property names word, suggestion and
 * suggestions.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Obratia.Stanza.SignalR.Dto;

public record SpellingSuggestion(string word, string suggestion);
public record Suggestions(List<SpellingSuggestion> suggestions);
