/*
 * A disposable loaded model that opens chat sessions and counts tokens in text.
 */
namespace Obratia.Llm;
public interface ILlmModel : IDisposable
{
    Task<ILlmChatSession> GetChatSession(string systemPrompt, CancellationToken token, int? contextSize = null);

    Task<int> GetTokenCount(string text, CancellationToken token);

    bool IsThinkingModel();

}
