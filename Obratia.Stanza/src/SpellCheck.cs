/*
 * Each word is judged in a fixed order. A word containing a digit, a global spelling matched
 * case-insensitively, or a word ignored for its language and program passes first; only then is
 * the Hunspell word list asked. Word lists are loaded once per language on first use and kept, a
 * missing one included, so dictionaries added later go unseen for the life of the instance. Whole
 * text is checked by stripping punctuation, splitting on whitespace and stopping at the first
 * failing word.
 */
using System.Collections.Concurrent;
using System.Text;
using Obratia.Stanza.Settings.Managers;
using WeCantSpell.Hunspell;

namespace Obratia.Stanza;

/// <summary>
/// Spell checking for the caption editor: Hunspell dictionaries found on the system (Debian's
/// hunspell-* packages install them in /usr/share/hunspell), the global word list kept in the
/// spelling settings, and words ignored per program for the lifetime of the service.
/// </summary>
public class SpellCheck
{
    /// <summary>
    /// The folders are searched in this order, so a dictionary shipped beside the program wins over
    /// a system one of the same name.
    /// </summary>
    private static readonly string[] DictionaryFolders =
    {
        Path.Combine(AppContext.BaseDirectory, "dictionaries"),
        "/usr/share/hunspell"
    };

    private readonly ISpellingSettingsManager _spellingSettingsManager;
    private readonly ConcurrentDictionary<string, WordList?> _wordLists = new();
    /// <summary>
    /// The inner dictionary serves as a concurrent set keyed by word; its byte values carry
    /// nothing.
    /// </summary>
    private readonly ConcurrentDictionary<(string Language, string Program), ConcurrentDictionary<string, byte>> _ignored = new();

    public SpellCheck(ISpellingSettingsManager spellingSettingsManager)
    {
        _spellingSettingsManager = spellingSettingsManager;
    }

    /// <summary>
    /// The language argument is not used. A null separator array splits on any whitespace, and the
    /// options drop empty pieces so runs of spaces give no empty words.
    /// </summary>
    public IEnumerable<string> Segment(string language, string text) =>
        text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Replaces punctuation by spaces, but keeps apostrophes and hyphens inside words ("don't", "well-known").
    /// </summary>
    public string StripPunctuation(string text)
    {
        var builder = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // In "don't" the apostrophe stays. In "'tis" or "end-" it becomes a space, because one
            // side lacks a letter or digit.
            var inWord = i > 0 && i < text.Length - 1 && char.IsLetterOrDigit(text[i - 1]) && char.IsLetterOrDigit(text[i + 1]);
            builder.Append(char.IsPunctuation(c) && !((c == '\'' || c == '’' || c == '-') && inWord) ? ' ' : c);
        }

        return builder.ToString();
    }

    public Task<bool> Check(string language, string user, string program, string word)
    {
        // Ignored words match exactly and case-sensitively, unlike global spellings.
        if (word.Any(char.IsDigit)
            || _spellingSettingsManager.GetGlobalSpellings(language).Contains(word, StringComparer.OrdinalIgnoreCase)
            || (_ignored.TryGetValue((language, program), out var ignored) && ignored.ContainsKey(word)))
        {
            return Task.FromResult(true);
        }

        var wordList = GetWordList(language);
        // Without a dictionary for the language every word passes, so an unsupported language
        // shows no errors.
        return Task.FromResult(wordList == null || wordList.Check(word));
    }

    public async Task<bool> CheckAll(string language, string user, string program, string text)
    {
        foreach (var word in Segment(language, StripPunctuation(text)))
        {
            if (!await Check(language, user, program, word))
            {
                return false;
            }
        }

        return true;
    }

    public Task<List<string>> Suggest(string language, string user, string word)
    {
        var wordList = GetWordList(language);
        // With no dictionary the result is an empty list, never null.
        return Task.FromResult(wordList == null ? new List<string>() : wordList.Suggest(word).ToList());
    }

    public Task<Result> AddGlobalSpelling(string language, string word) =>
        Task.FromResult(_spellingSettingsManager.AddGlobalSpelling(language, word));

    public void Ignore(string language, string program, string word) =>
        _ignored.GetOrAdd((language, program), _ => new ConcurrentDictionary<string, byte>())[word] = 0;

    public static bool HasSystemDictionary(string language) => FindDictionary(language) != null;

    /// <summary>
    /// The language code of the dictionary used for the language, e.g. "en-US" for "en".
    /// </summary>
    public static string? GetDictionaryName(string language)
    {
        var dictionary = FindDictionary(language);
        return dictionary == null ? null : Path.GetFileNameWithoutExtension(dictionary).Replace('_', '-');
    }

    /// <summary>
    /// Concurrent first calls may run the factory more than once, but only one result is kept; a
    /// null result is cached as well.
    /// </summary>
    private WordList? GetWordList(string language) =>
        _wordLists.GetOrAdd(language, lang =>
        {
            var dictionary = FindDictionary(lang);
            return dictionary == null ? null : WordList.CreateFromFiles(dictionary, Path.ChangeExtension(dictionary, ".aff"));
        });

    private static string? FindDictionary(string language)
    {
        if (string.IsNullOrWhiteSpace(language))
        {
            return null;
        }

        // Dictionary files use underscores, so "en-US" looks for en_US.dic, and a .dic counts only
        // with its .aff beside it.
        var name = language.Replace('-', '_');
        foreach (var folder in DictionaryFolders.Where(Directory.Exists))
        {
            var exact = Path.Combine(folder, name + ".dic");
            if (File.Exists(exact) && File.Exists(Path.ChangeExtension(exact, ".aff")))
            {
                return exact;
            }

            // A bare code such as "en" falls back to the first regional file in ordinal order,
            // e.g. en_AU.dic before en_GB.dic and en_US.dic.
            if (!name.Contains('_'))
            {
                var regional = Directory.EnumerateFiles(folder, name + "_*.dic")
                    .Order(StringComparer.Ordinal)
                    .FirstOrDefault(dic => File.Exists(Path.ChangeExtension(dic, ".aff")));
                if (regional != null)
                {
                    return regional;
                }
            }
        }

        return null;
    }
}
