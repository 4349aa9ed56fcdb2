namespace Obratia.Llm;
/// <summary>
/// Client Connection to Ollama
/// </summary>
public interface ILlmClient
{
    Task<ILlmModel> LoadModel(string basePath, LlmModels model, int maxContext, Configuration configuration, Action<int?> downloadProgress, CancellationToken token, bool multiModal = false);
}
