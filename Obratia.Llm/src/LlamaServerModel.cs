/*
 * Wraps a llama-server process as an ILlmModel, where chat sessions and token counts both make
 * sure the process is started and then talk to it over HTTP. Unload only stops the process, while
 * Dispose also returns the GPU devices given at construction to GpuManager.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Serilog;
using Obratia.Llm;

public class LlamaServerModel : ILlmModel
{
    /// <summary>
    /// Matches the JSON body of the tokenize endpoint; only the length of the token array is used.
    /// </summary>
    record LlamaServerTokenizeResponse(int[] tokens);

    private LlamaServerProcessManager _client;
    private LlmModels _model;
    private int[] _gpuDevices;

    public LlamaServerModel(LlamaServerProcessManager client, LlmModels model, int[] gpuDevices)
    {
        _client = client;
        _model = model;
        _gpuDevices = gpuDevices;
    }

    public void Unload()
    {
        _isLoaded = false;
        _client.Stop();
    }

    private bool _isLoaded = false;
    public async Task EnsureLoaded(CancellationToken token)
    {
        if (_client.IsRunning() && _isLoaded) return;
        await _client.EnsureStarted(token);
    }

    public void Dispose()
    {
        _isLoaded = false;
        _client.Dispose();
        // GPUs are released here and not in Unload, so an unloaded model keeps its devices.
        GpuManager.ReleaseGpus(_gpuDevices);   
    }

    public bool IsThinkingModel()
    {

        // Gives false when the enum name has no entry or no parameters.
        return GgmlModelInfo.GetModel(_model.ToString())?.LlmParams?.IsThinkingModel == true;
    }

    public async Task<ILlmChatSession> GetChatSession(string systemPrompt, CancellationToken token, int? contextSize = default)
    {
        await EnsureLoaded(token);
        // Without a caller-given size, the session gets an 8192-token context.
        var request = new SessionRequest(systemPrompt, contextSize ?? 8192);
        var session = new LlamaServerChatSession(this, _client, request);
        await session.LoadSession(token);
        return session;
    }

    public async Task<int> GetTokenCount(string text, CancellationToken token)
    {
        // Keeps retrying until cancelled, and each failure, including a null token array, is
        // logged and passed to HandleFailure before the next try.
        while(!token.IsCancellationRequested)
        {
            try {
                await EnsureLoaded(token);
                var request = new
                {
                    content = text
                };
                using var response = await LlamaServerProcessManager.Client.PostAsync(_client.Url  + "tokenize", JsonContent.Create(request), token);
                var serverResponse = await response.Content.ReadFromJsonAsync<LlamaServerTokenizeResponse>(token);
                if(serverResponse?.tokens != null) return serverResponse.tokens.Length; 
                throw new Exception("tokenize returned no tokens");
            } catch(Exception e) {
                Log.Warning(e, "llama-server process exception: {message}", e.Message);
                _client.HandleFailure(e);
                continue;
            }
            
        }
        // A cancellation caught inside the loop ends it, and this line rethrows it as
        // OperationCanceledException.
        token.ThrowIfCancellationRequested();
        throw new Exception("failed to get token count");

    }
}
