/*
 * Checks the spelling of text for SignalR callers, passes added and ignored words to the injected
 * SpellCheck, and lists the languages a client can choose. CheckSpelling strips punctuation,
 * segments the text into words and checks each word, collecting suggestions only for the words
 * SpellCheck rejects. The language list is built once from .NET culture data. Languages with a
 * system dictionary come ahead of those without.
 */
using System.Globalization;
using Microsoft.AspNetCore.SignalR;
using Obratia.Stanza.SignalR.Dto;

namespace Obratia.Stanza.SignalR
{
    public class LanguageHub : Hub
    {
        private readonly SpellCheck _checker;

        public LanguageHub(SpellCheck checker)
        {
            _checker = checker;
        }

        /// <summary>
        /// Returns one entry per suggestion for each rejected word, so a word with three
        /// suggestions yields three entries that share that word. Accepted words yield nothing, and
        /// entries keep the order of the words in the text.
        /// </summary>
        public async Task<Suggestions> CheckSpelling(string language, string user, string program, string text)
        {
            var suggestions = new List<SpellingSuggestion>();
            var words = _checker.Segment(language, _checker.StripPunctuation(text));
            foreach (var word in words)
            {
                var suggest = await _checker.Check(language, user, program, word);
                if (!suggest)
                {
                    var list = await _checker.Suggest(language, user, word);
                    if (list.Count == 0)
                    {
                        // A word with no suggestions is still reported, paired with an empty
                        // string, so the client can mark it as misspelled.
                        suggestions.Add(new SpellingSuggestion(word, ""));
                    }
                    else
                    {
                        suggestions.AddRange(list.Select(suggestion => new SpellingSuggestion(word, suggestion)));
                    }
                }
            }

            return new Suggestions(suggestions);
        }

        public async Task<Result> AddGlobalSpelling(string language, string word)
        {
            return await _checker.AddGlobalSpelling(language, word);
        }

        public void IgnoreWord(string language, string program, string word)
        {
            _checker.Ignore(language, program, word);
        }

        public bool HasDictionary(string language)
        {
            return SpellCheck.HasSystemDictionary(language);
        }

        public string GetDictionaryName(string language)
        {
            var langCode = SpellCheck.GetDictionaryName(language);
            // Maps the dictionary code back to its display name in the cached list. Returns null
            // when SpellCheck gives no code or the code is not in the list.
            return langCode == null ? null : _languages.FirstOrDefault(lc => lc.code == langCode)?.name;
        }

        public IEnumerable<LanguageCode> GetLanguageCodes()
        {
            return _languages;
        }

        /// <summary>
        /// Built once by the static initializer, so the split into dictionary and non-dictionary
        /// languages reflects the dictionaries present at that moment.
        /// </summary>
        private static readonly List<LanguageCode> _languages = GetLanguages();

        private static List<LanguageCode> GetLanguages()
        {
            var primaryLanguages = new List<LanguageCode>();
            var subLanguages = new List<LanguageCode>();
            var cultures = CultureInfo.GetCultures(CultureTypes.NeutralCultures);
            foreach (var culture in cultures)
            {
                var langCode = new LanguageCode(culture.EnglishName + " [" + culture.TwoLetterISOLanguageName + "]", culture.TwoLetterISOLanguageName);
                if (SpellCheck.HasSystemDictionary(langCode.code))
                {
                    primaryLanguages.Add(langCode);
                }
                else
                {
                    subLanguages.Add(langCode);
                }
            }
            
            cultures = CultureInfo.GetCultures(CultureTypes.SpecificCultures);
            foreach (var culture in cultures)
            {
                var regionInfo = new RegionInfo(culture.Name);
                // The locale is the parent language code plus the region code. For example, a
                // French culture in France gives code "fr-FR" and name "French (France) [fr-FR]",
                // while neutral French gives "French [fr]".
                string locale = culture.Parent.TwoLetterISOLanguageName + "-" + regionInfo.TwoLetterISORegionName;
                string name = culture.Parent.EnglishName;
                var region = " (" + regionInfo.EnglishName + ")";
                // Appends the region only when the parent name does not already contain it, so it
                // is never shown twice.
                if (!name.Contains(region)) name += region;
                var langCode = new LanguageCode(name + " [" + locale + "]", locale);
                if (SpellCheck.HasSystemDictionary(langCode.code))
                {
                    primaryLanguages.Add(langCode);
                }
                else
                {
                    subLanguages.Add(langCode);
                }
            }

            // Each group is sorted by name using ordinal comparison, then entries without a
            // dictionary are appended after those with one.
            primaryLanguages.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
            subLanguages.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
            primaryLanguages.AddRange(subLanguages);

            return primaryLanguages;
        }
    }
}
