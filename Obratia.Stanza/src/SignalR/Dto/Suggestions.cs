/*
 * Spell-check results for clients; Newtonsoft writes each suggestion under the name correctWord.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Obratia.Stanza.SignalR.Dto;

public record SpellingSuggestion(string word, [property: JsonProperty("correctWord")] string suggestion);

public record Suggestions(List<SpellingSuggestion> suggestions);
