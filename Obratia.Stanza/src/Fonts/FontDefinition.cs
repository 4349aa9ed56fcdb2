/*
 * Pairs a font family name with the file path it loads from.
 */
namespace Obratia.Stanza.Fonts;

public record FontDefinition(string Name, string Path);
