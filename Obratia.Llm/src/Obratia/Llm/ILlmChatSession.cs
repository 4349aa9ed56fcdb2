/*
 * Streaming chat session over a loaded model: Generate yields text pieces for a prompt plus prior
 * history, and CompletionWithImages also takes image file paths.
 */
namespace Obratia.Llm;
public interface ILlmChatSession : IDisposable
{
    IAsyncEnumerable<string> Generate(string prompt, IEnumerable<LlmChatHistory> chatHistory, CancellationToken token, int? maxTokens = null, float? temperature = null, int? tokensKeep = null, bool think = false);
    IAsyncEnumerable<string> CompletionWithImages(string prompt, string[] imagePaths, CancellationToken token);
}
