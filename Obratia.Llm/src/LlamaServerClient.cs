/*
 * Loads an LLM for use: it looks up the model's file list, validates each file on disk and
 * downloads any that fail, and tries to claim GPUs from GpuManager, carrying on with the CPU if
 * that fails. It then starts a llama-server process and wraps it in an ILlmModel together with the
 * claimed devices.
 */
using System.Net.Http.Json;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;
using Obratia.Llm;

public class LlamaServerClient : ILlmClient
{
    public LlamaServerClient() {}
    /// <summary>
    /// Highest progress logged for the current download; reset before each file.
    /// </summary>
    int _progress;

    public async Task<ILlmModel> LoadModel(string basePath, LlmModels model, int maxContext, 
        Configuration configuration, Action<int?> downloadProgress, CancellationToken token, bool multiModal = false)
    {
        GgmlModelInfo ggmlModel = GgmlModelInfo.GetModel(model.ToString());
        if (ggmlModel == null)
            throw new Exception($"couldn't determine LLM model type for {model}");

        bool isDownloaded = await Download(model, basePath, token, downloadProgress);
        if (!isDownloaded)
            throw new Exception("failed to download model");

        int[] gpuDevices = Array.Empty<int>();
        int gpuLayers = 0;
        // Any claim failure leaves no devices and zero layers, which makes the process manager
        // pass CPU-only flags.
        if (configuration?.useGPU == true)
        {
            try {
                (gpuDevices, gpuLayers) = await GpuManager.ClaimBestGpus(ggmlModel, maxContext, true, multiModal);
                Log.Information("LLM using GPUs: {@gpuDevices}, GPU layers: {gpuLayers}", gpuDevices, gpuLayers);
            }
            catch (Exception ex) {
                Log.Warning("LLM unable to reserve GPU, falling back to CPU: {message}", ex.Message);
            }
        }

        string[] names = GgmlModelInfo.GetFileNames(ggmlModel);
        string fullModelPath = Path.Combine(Path.GetFullPath(basePath), names[0]);
        // The second file name is the projector, used only for multimodal loads when the model has
        // one.
        string mmprojPath = multiModal == true && names.Length > 1 ? Path.Combine(Path.GetFullPath(basePath), names[1]) : null;
        LlamaServerProcessManager client = new(configuration?.useGPU == true, fullModelPath, mmprojPath, gpuDevices, gpuLayers, maxContext, ggmlModel);
        try {
            await client.EnsureStarted(token);
        }
        catch {
            // The claimed devices are freed, and a started process is stopped (a process that
            // never started makes Dispose throw, which must not hide the first error).
            GpuManager.ReleaseGpus(gpuDevices);
            try { client.Dispose(); } catch { }
            throw;
        }
        return new LlamaServerModel(client, model, gpuDevices);
    }

    private async Task<bool> Download(LlmModels model, string basePath, CancellationToken token, Action<int?> downloadProgress)
    {
        GgmlModelInfo ggmlModel = GgmlModelInfo.GetModel(model.ToString());
        if (ggmlModel == null)
            throw new Exception("couldn't determine LLM model type");

        foreach(ModelFile modelFile in ggmlModel.Files)
        {
            string modelName = GgmlModelInfo.GetFileName(modelFile);
            string modelPath = System.IO.Path.Combine(basePath, modelName);
            // Files for which Validate returns true are not downloaded again.
            var valid = await Downloader.Validate(modelPath, modelFile, token, false);
            if (!valid)
            {
                var dir = System.IO.Path.GetDirectoryName(basePath);
                if (!string.IsNullOrEmpty(dir)) {
                    System.IO.Directory.CreateDirectory(dir);
                }
                _progress = 0;
                // The caller's callback is used when given; otherwise Progress logs the increases.
                bool success = await Downloader.Download(modelFile, modelPath, token, downloadProgress ?? Progress);
                // One failed file stops the loop, and LoadModel then throws.
                if (!success)
                    return false;
            }
        }
        return true;
    }

    private void Progress(int? progress)
    {
        // Logs only rising values, so repeated or null reports add nothing.
        if (progress.HasValue && progress > _progress)
        {
            _progress = progress.Value;
            Log.Information($"LLM Download progress: {_progress}");
        }
    }
}
