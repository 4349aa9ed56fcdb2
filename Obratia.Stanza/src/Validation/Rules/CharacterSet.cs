/*
 * Checks, only in CEA-608 mode, that every character of a caption's text lines belongs to a fixed
 * set. The set is copied once into a table indexed by character code, so each check is a single
 * array read. The rule then reports all offending characters, with their positions, in one error.
 */
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Obratia.Stanza.Persistence;

namespace Obratia.Stanza.Validation.Rules;

public static class CharacterSet
{
    /// <summary>
    /// Rules to replace non-CEA608 characters with ASCII-equivalent
    /// </summary>
    public static (string Search, string Replace)[] Default608SubstituteRules => [
        ("œ", "oe"),
        ("€", "¤"),
        ("£", "#"),
        ("…", "..."),
        ("\u00A0", " "),
        ("‐", "-"),
        ("‑", "-"),
        ("‒", "-"),
        ("–", "-"),
        ("―", "-"),
    ];

    /// <summary>
    /// Source list for the lookup table; a character passes the check only if it appears here.
    /// </summary>
    private static readonly char[] Cea608 =
    [
        //
        // CEA608 primary language: North America
        //
        ' ', '!', '"', '#', '$',
        '%', '&', '\'', '(', ')',
        'á', '+', ',', '-', '.',   // Note: the á is supposed to be just an a, here we mark missing characters
        '/', '0', '1', '2', '3',
        '4', '5', '6', '7', '8',
        '9', ':', ';', '<', '=',
        '>', '?', '@', 'A', 'B',
        'C', 'D', 'E', 'F', 'G',
        'H', 'I', 'J', 'K', 'L',
        'M', 'N', 'O', 'P', 'Q',
        'R', 'S', 'T', 'U', 'V',
        'W', 'X', 'Y', 'Z', '[',
        'é', ']', 'í', 'ó', 'ú',   // Note: the "é" and "í" are supposed to be e and i, here we mark missing characters
        'a', 'b', 'c', 'd', 'e',
        'f', 'g', 'h', 'i', 'j',
        'k', 'l', 'm', 'n', 'o',
        'p', 'q', 'r', 's', 't',
        'u', 'v', 'w', 'x', 'y',
        'z', 'ç', '÷', 'Ñ', 'ñ',
        '█', '®', '°', '½', '¿',
        '™', '¢', '£', '♪', 'à',
        ' ', 'è', 'â', 'ê', 'î',
        'ô', 'û', 'Á', 'É', 'Ó',
        'Ú', 'Ü', 'ü', '‘', '¡',
        '*', '’', '—', '©', '℠',
        '•', '“', '”', 'À', 'Â',
        'Ç', 'È', 'Ê', 'Ë', 'ë',
        'Î', 'Ï', 'ï', 'Ô', 'Ù',
        'ù', 'Û', '«', '»', 'Ã',
        'ã', 'Í', 'Ì', 'ì', 'Ò',
        'ò', 'Õ', 'õ', '{', '}',
        '\\', '^', '_', '|', '~',
        'Ä', 'ä', 'Ö', 'ö', 'ß',
        '¥', '¤', '│', 'Å', 'å',
        'Ø', 'ø', '┌', '┐', '└',
        '┘',
    ];
    
    private static readonly bool[] Cea608LookUpTable;

    static CharacterSet()
    {
        // 65536 entries cover every possible char value, so indexing by any char stays in range.
        Cea608LookUpTable = new bool[65536];
        foreach (var c in Cea608)
            Cea608LookUpTable[c] = true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsSupported(char c) => Cea608LookUpTable[c];

    public static ValidationError? Validate(in ValidationContext context, XElement paragraph, CaptionsConfiguration configuration)
    {
        if (configuration.Mode != CaptioningMode.CEA_608)
            return null;

        // Any exception during the scan is caught, and the rule then returns null and reports
        // nothing.
        try
        {
            var unsupported = "";
            for (var l = 0; l < context.TextLines.Length; l++)
            {
                var line = context.TextLines[l];
                // Each UTF-16 code unit is checked on its own, so a character outside the basic
                // plane is reported as two entries.
                for (var i = 0; i < line.Length; i++)
                {
                    var c = line[i];
                    if (!IsSupported(c))
                    {
                        if (unsupported.Length > 0)
                            unsupported += ", ";
                        unsupported += $"{c} (line {l + 1}, col {i + 1})";
                    }
                }
            }
            if (unsupported.Length > 0)
                return new ValidationError(ValidationErrorLevel.Error, "Characters not supported by CEA-608: " + unsupported);
        }
        catch (Exception) { /* ignore */ }

        return null;
    }
}
