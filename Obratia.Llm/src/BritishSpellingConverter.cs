using System.Text.RegularExpressions;

/// <summary>
/// Provides American to British English spelling conversion
/// Converts common American spellings to British equivalents while preserving case
/// </summary>
public class BritishSpellingConverter
{
    // Exact word mappings (high confidence, common words)
    private static readonly Dictionary<string, string> exactWordReplacements = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        // -or → -our (whitelist these explicitly)
        { "color", "colour" },
        { "colors", "colours" },
        { "coloring", "colouring" },
        { "colored", "coloured" },
        { "honor", "honour" },
        { "honors", "honours" },
        { "honoring", "honouring" },
        { "honored", "honoured" },
        { "labor", "labour" },
        { "labors", "labours" },
        { "laboring", "labouring" },
        { "labored", "laboured" },
        { "favor", "favour" },
        { "favors", "favours" },
        { "favoring", "favouring" },
        { "favored", "favoured" },
        { "neighbor", "neighbour" },
        { "neighbors", "neighbours" },
        { "neighboring", "neighbouring" },
        { "endeavor", "endeavour" },
        { "endeavors", "endeavours" },
        { "endeavoring", "endeavouring" },
        { "endeavored", "endeavoured" },
        { "armor", "armour" },
        { "armors", "armours" },
        { "humor", "humour" },
        { "humors", "humours" },
        { "odor", "odour" },
        { "odors", "odours" },
        { "savor", "savour" },
        { "savors", "savours" },
        { "vigor", "vigour" },
        
        // -ize → -ise (whitelist explicitly)
        { "organize", "organise" },
        { "organizes", "organises" },
        { "organized", "organised" },
        { "organizing", "organising" },
        { "organization", "organisation" },
        { "organizations", "organisations" },
        { "recognize", "recognise" },
        { "recognizes", "recognises" },
        { "recognized", "recognised" },
        { "recognizing", "recognising" },
        { "realize", "realise" },
        { "realizes", "realises" },
        { "realized", "realised" },
        { "realizing", "realising" },
        { "apologize", "apologise" },
        { "apologizes", "apologises" },
        { "apologized", "apologised" },
        { "apologizing", "apologising" },
        { "authorize", "authorise" },
        { "authorizes", "authorises" },
        { "authorized", "authorised" },
        { "authorizing", "authorising" },
        { "civilize", "civilise" },
        { "civilizes", "civilises" },
        { "civilized", "civilised" },
        { "civilizing", "civilising" },
        { "emphasize", "emphasise" },
        { "emphasized", "emphasised" },
        { "emphasizing", "emphasising" },
        { "criticize", "criticise" },
        { "criticized", "criticised" },
        { "criticizing", "criticising" },
        { "memorize", "memorise" },
        { "memorized", "memorised" },
        { "memorizing", "memorising" },
        { "analyze", "analyse" },
        { "analyzed", "analysed" },
        { "analyzing", "analysing" },
        { "paralyze", "paralyse" },
        { "paralyzed", "paralysed" },
        { "paralyzing", "paralysing" },
        
        // -er → -re (common words)
        { "center", "centre" },
        { "centers", "centres" },
        { "meter", "metre" },
        { "meters", "metres" },
        { "nanometer", "nanometre" },
        { "nanometers", "nanometres" },
        { "millimeter", "millimetre" },
        { "millimeters", "millimetres" },
        { "centimeter", "centimetre" },
        { "centimeters", "centimetres" },
        { "kilometer", "kilometre" },
        { "kilometers", "kilometres" },
        { "liter", "litre" },
        { "liters", "litres" },
        { "theater", "theatre" },
        { "theaters", "theatres" },
        { "fiber", "fibre" },
        { "somber", "sombre" },
        
        // -og → -ogue
        { "catalog", "catalogue" },
        { "catalogs", "catalogues" },
        { "dialog", "dialogue" },
        { "monolog", "monologue" },
        { "analog", "analogue" },
        
        // -ense → -ence
        { "license", "licence" },
        { "practiced", "practised" },
        { "defense", "defence" },
        { "offense", "offence" },
        { "pretense", "pretence" },
        
        // Double consonants (common verbs)
        { "traveling", "travelling" },
        { "traveled", "travelled" },
        { "traveler", "traveller" },
        { "canceled", "cancelled" },
        { "canceling", "cancelling" },
        { "modeled", "modelled" },
        { "modeling", "modelling" },
        { "labeled", "labelled" },
        { "labeling", "labelling" },
        { "quarreled", "quarrelled" },
        { "quarreling", "quarrelling" },
        { "signaling", "signalling" },
        { "signaled", "signalled" },
        { "worshiped", "worshipped" },
        { "worshiping", "worshipping" },
        
        // Other common differences
        { "aluminum", "aluminium" },
        { "sulfur", "sulphur" },
        { "gray", "grey" },
    };

    // Safe suffix transformations (applied only to whitelisted base words)
    private static readonly Dictionary<string, string> suffixReplacements = new Dictionary<string, string>
    {
        { "or", "our" },    
        { "ize", "ise" },    
        { "yze", "yse" },    
        { "er", "re" },      
        { "og", "ogue" },    
        { "ense", "ence" }   
    };

    // Whitelist of base words where suffix transformations are safe
    private static readonly HashSet<string> suffixWhitelist = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        // -or → -our safe bases
        "color", "honor", "labor", "favor", "neighbor", "endeavor", 
        "armor", "humor", "odor", "savor", "vigor",
        
        // -ize → -ise safe bases
        "organize", "recognize", "realize", "apologize", "authorize", 
        "civilize", "emphasize", "criticize", "memorize", "analyze", "paralyze",
        
        // -er → -re safe bases  
        "center", "meter", "liter", "theater", "fiber", "somber",
        
        // -og → -ogue safe bases
        "catalog", "dialog", "monolog", "analog",
        
        // -ense → -ence safe bases
        "defense", "offense", "pretense"
    };

    /// <summary>
    /// Converts American spelling to British English spelling, preserving case
    /// </summary>
    /// <param name="input">Text containing American spellings</param>
    /// <returns>Text with British spelling conversions applied</returns>
    public static string ConvertToBritishSpelling(string input)
    {
        return Regex.Replace(input, @"\b\w+\b", MatchEvaluator);
    }

    private static string MatchEvaluator(Match m)
    {
        string word = m.Value;

        // First, check for exact matches (highest confidence)
        if (exactWordReplacements.TryGetValue(word, out string? exactReplacement))
        {
            return PreserveCase(word, exactReplacement);
        }

        // Then try safe suffix transforms on whitelisted words
        return ApplySafeSuffixTransform(word);
    }

    /// <summary>
    /// Applies suffix transformations only to whitelisted base words
    /// </summary>
    private static string ApplySafeSuffixTransform(string word)
    {
        foreach (var rule in suffixReplacements)
        {
            if (word.Length > rule.Key.Length + 2 && // Ensure minimum base length
                word.EndsWith(rule.Key, StringComparison.OrdinalIgnoreCase))
            {
                string baseWord = word.Substring(0, word.Length - rule.Key.Length);
                
                // Only transform if base word is in our safety whitelist
                if (suffixWhitelist.Contains(word))
                {
                    string newSuffix = suffixReplacements[rule.Key];
                    return PreserveCase(word, baseWord + newSuffix);
                }
            }
        }
        
        return word; // No transformation applied
    }

    /// <summary>
    /// Preserves the capitalization pattern of the original word
    /// </summary>
    /// <param name="original">Original word with casing</param>
    /// <param name="replacement">Replacement word in lowercase</param>
    /// <returns>Replacement with original's casing pattern applied</returns>
    private static string PreserveCase(string original, string replacement)
    {
        if (string.IsNullOrEmpty(original)) return replacement;

        // Handle first letter capitalization
        if (char.IsUpper(original[0]))
        {
            // If original is all uppercase, make replacement all uppercase
            if (original.Length > 1 && char.IsUpper(original[1]))
            {
                return replacement.ToUpper();
            }
            // Otherwise just capitalize first letter
            return char.ToUpper(replacement[0]) + replacement.Substring(1);
        }

        // Keep lowercase as-is
        return replacement;
    }
}
