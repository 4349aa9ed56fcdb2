/*
 * Contract for asynchronously translating text given source and target strings.
 */
namespace Obratia.Stanza.TttRunner;

public interface ITranslator
{
    Task<string> Translate(string source, string target, string originalText, CancellationToken token);
}
