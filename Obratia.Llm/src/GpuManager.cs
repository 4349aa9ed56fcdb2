/*
 * Tracks NVIDIA GPUs by running nvidia-smi and parsing each card's utilization and framebuffer
 * memory into a shared meter table keyed "GPU{index}.{name}", then hands cards out to model loads.
 * A background loop refreshes the meters every two seconds, and ClaimBestGpus refreshes them again
 * itself. It estimates the model's VRAM need and picks one card with enough free memory and the
 * fewest claims, or else a set of cards whose free memory adds up to the need. Each claim raises a
 * per-card counter that ReleaseGpus lowers again. All state is static, and a one-slot semaphore
 * keeps refreshes, claims and releases from overlapping.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Serilog;
using Obratia.Llm;

public class GpuManager
{
    /// <summary>
    /// These instance properties read static fields, so every GpuManager instance sees the same
    /// meters, counts and summary text.
    /// </summary>
    public string SystemInfo { get => _systemInfo; }
    /// <summary>
    /// Set once, by the first successful parse; while it is still empty, ProcessStats also logs
    /// each card's product name.
    /// </summary>
    private static string _systemInfo;
    public int GpuCount =>
        RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? 1 : _gpuCount; // Mac doesn't return this info (no Mac drivers), and anyway Mac wouldn't support multiple GPUs
    /// <summary>
    /// Number of gpu elements in the last parsed output; indices 0 to count-1 are the ones used in
    /// meter keys and claim counters.
    /// </summary>
    private static int _gpuCount;
    /// <summary>
    /// Set when nvidia-smi cannot be launched; every later refresh then returns at once, so the
    /// meters are never updated again.
    /// </summary>
    private static bool _failed = false;
    public Dictionary<string, double> Meters { get => _meters; }
    /// <summary>
    /// A plain Dictionary written only by ProcessStats, which runs under _sem in both of its
    /// callers; keys include freeMiB, usedMiB and peakUsedMiB per card, plus one key per
    /// utilization child element.
    /// </summary>
    private static Dictionary<string, double> _meters = new Dictionary<string, double>();
    /// <summary>
    /// Claim count per GPU index: ProcessStats creates each entry at 0, each successful selection
    /// raises it and ReleaseGpu lowers it; selection prefers the lowest count.
    /// </summary>
    private static ConcurrentDictionary<int, int> _busyGpus = new ConcurrentDictionary<int, int>();
    
    private static SemaphoreSlim _sem = new SemaphoreSlim(1, 1);
    private static int DefaultNumberGpuLayers = 99;
                                                // The default should only show up when the model file
                                                // doesn't have the number of layers, in which case we are
                                                // probably in bad luck since despite not knowing the
                                                // number of layers we'll have to estimate memory usage.
    private static (int[], int) GetBestGpusWithLayers(GgmlModelInfo model, int maxContext, double layerScale,
        bool allowSplit, bool multiModal)
    {
        // Starts from the model's stored peak requirement, which is replaced below only when the
        // model carries usable LLM parameters.
        int peakMiBRequired = model.PeakMiBRequired;
        int kvMiBRequired = 0;
        int llmGpuLayers = DefaultNumberGpuLayers;
        // A product of zero, such as Layers = 0, skips the revision; computing it in double avoids
        // int overflow for large contexts.
        if (model.LlmParams != null &&
            (double)model.LlmParams.Layers * maxContext * model.LlmParams.NEmbed * model.LlmParams.ParamsB > 0)
        {
            // The cast truncates: scale 0.8 on a 33-layer model gives 26.4, so 26 layers.
            llmGpuLayers = (int)(model.LlmParams.Layers * layerScale);
            if (layerScale < 1)
                Log.Information("Limiting to {layers} GPU layers ({layerPct:F0}%)", llmGpuLayers, 100 * layerScale);
            
            // llama-server requires VRAM for the number of weights times the number of
            // bytes per weight, plus 5% because of a buffer overflow bug. It doesn't
            // matter whether we say there isn't enough VRAM and use the CPU, or if we say
            // use the GPU and then crash when it doesn't have enough, but we need to
            // estimate well here so that GPU monitoring info is accurate.
            // See: https://github.com/ggml-org/llama.cpp/issues/14038
            double bytesPerWeight = GgmlModelInfo.GetBytesPerWeight(model.LlmParams.Quantization);
            // Weights shrink with layerScale too; for example ParamsB 7, 0.5 bytes per weight and
            // scale 1 give 7e9 * 0.5 * 1.05 / 1e6 = 3675 MiB.
            int weightsMiB = (int)(model.LlmParams.ParamsB * layerScale * 1e9 * bytesPerWeight * 1.05 / 1e6);
            
            // Layers * MaxContext * Per-Head-Matrix-Inner-Dimension * 2 (half-precision float)
            kvMiBRequired = (int)((long)llmGpuLayers * maxContext * (model.LlmParams.NEmbed / 2) * 2 / 1048576);
            // For the KV term above, 32 layers, context 4096 and NEmbed 4096 give 32 * 4096 * 2048
            // * 2 / 1048576 = 512 MiB; the projector size is added only for multimodal loads.
            int revisedMiB = weightsMiB + kvMiBRequired + (multiModal ? model.LlmParams.ProjectorSizeMiB : 0);
            // The revised figure replaces the stored one even when it is smaller, so a lower
            // layerScale on a later attempt can bring the need under a card's free memory.
            if (revisedMiB != peakMiBRequired)
            {
                Log.Information("GPU VRAM estimate revised from {old} to {new}", peakMiBRequired, revisedMiB);
                peakMiBRequired = revisedMiB;
            }
        }

        // When nvidia-smi never produced output there are no such keys, so neither path finds a
        // card and an exception follows for any positive requirement.
        var freeKeys = _meters.Keys.Where(key => key.EndsWith(".freeMiB"));
        // The index is cut from the key text: for "GPU12.freeMiB" the '.' sits at 5, so
        // Substring(3, 2) yields "12".
        var candidates = freeKeys.Where(key => _meters[key] >= peakMiBRequired) // this gpu has enough vram
                                    .Select(key => Int32.Parse(key.Substring(3, key.IndexOf('.') - 3))); // this gpuId
        
        // Single-card path: of the cards that fit, keep those with the fewest claims, then take
        // the one with the most free memory.
        if (candidates.Any()) {
            Log.Information("GPUs with {required} free memory: {@candidates}", peakMiBRequired, candidates);
            // candidates is a lazy query, so each Contains re-runs the meter filter; the results
            // stay consistent because _meters cannot change while the caller holds _sem.
            int fewestJobs = _busyGpus.Where(kvp => candidates.Contains(kvp.Key)).Min(kvp => kvp.Value);
            var gpus = _busyGpus.Keys.Where(key => candidates.Contains(key) && _busyGpus[key] == fewestJobs);
            Log.Information("GPUs with {required} free memory AND fewest jobs: {@gpus}", peakMiBRequired, gpus);
            // Ties on claim count go to more free memory; for example, GPU0 with 4000 MiB and GPU1
            // with 6000 MiB, both at 0 claims, give GPU1.
            int gpu = gpus.OrderByDescending(key => _meters[$"GPU{key}.freeMiB"]).FirstOrDefault();
            if (_meters.TryGetValue($"GPU{gpu}.freeMiB", out double free))
                Log.Information("Using GPU {best}, Free VRAM: {free} MiB", gpu, free);
            // A read-then-write increment that relies on the caller holding _sem.
            _busyGpus[gpu]++;
            return ([gpu], llmGpuLayers);
        }
        
        // If none have enough, but our total is spread over multiple GPUs, pick the GPUs with most free memory.
        if (allowSplit) {
            // Split path: greedily take cards in descending free memory until their sum covers the
            // need.
            List<int> selectedGpus = new List<int>();
            // uncoveredMiB holds the part of the requirement still uncovered; it starts at the full
            // peak and drops by each added card's free memory.
            int uncoveredMiB = peakMiBRequired;
            var orderedKeys = freeKeys.OrderByDescending(key => _meters[key]);
            var enumerator = orderedKeys.GetEnumerator();
            // For example, a need of 10000 with kv 1000 and cards of 6000 and 5000: after the
            // first card 10000 - 6000 + 500 = 4500 remains, after the second 4500 - 5000 + 500 =
            // 0, so both cards are chosen and 11000 is reported.
            while (uncoveredMiB > 0 && enumerator.MoveNext()) {
                int id = Int32.Parse(enumerator.Current.Substring(3, enumerator.Current.IndexOf('.') - 3)); // this gpuId
                selectedGpus.Add(id);
                uncoveredMiB -= (int)_meters[enumerator.Current];
                // Increase the total VRAM requirement a bit each time we consider using another GPU for splitting.
                // This doesn't help us confirm the correspondence between layer count and +MiB (it's hard to reason
                // about it), but it gets us into the required magnitude of VRAM usage.
                uncoveredMiB += kvMiBRequired / 2;
                // Grows in step with the allowance, so the logged and thrown figures include it.
                peakMiBRequired += kvMiBRequired / 2;
                Log.Information("Include GPU {id} with {free} MiB free", id, _meters[enumerator.Current]);
            }
            // Still above zero means every card was taken and their sum fell short.
            if (uncoveredMiB <= 0) {
                Log.Information("GPUs selected: {@selectedGpus} to provide {total} MiB", selectedGpus, peakMiBRequired);
                // We will allow the LLM process to use each GPU that it wants to. We will tell the WhisperProcessManager
                // we've used each of them, so that its GPU selection will steer away from GPUs we may be using for a while.
                foreach (var i in selectedGpus) {
                    // Each selected card gets one claim; passing the same array to ReleaseGpus
                    // undoes them all.
                    _busyGpus[i]++;
                }
                return (selectedGpus.ToArray(), llmGpuLayers); // allow use of all gpus with enough free memory
            }
            // ClaimBestGpus catches both failures and retries with a smaller layer scale before
            // rethrowing the last one.
            throw new Exception($"No combination of GPUs with {peakMiBRequired} MiB free memory");
        }

        // Reached only when splitting is off and no single card fits.
        throw new Exception($"No GPU with {peakMiBRequired} MiB free memory");
    }

    /// <summary>
    /// Reserve the best GPU(s) for the given model. Select a GPU with enough free memory for the whole model,
    /// or if none have enough for the whole model, select multiple GPUs to split the model. The
    /// SystemInfo meters must be up to date before calling this method, or an exception will be raised.
    /// </summary>
    /// <param name="model">Model which will run on the GPU</param>
    /// <param name="maxContext">Maximum context size that will be used on the model</param>
    /// <param name="allowSplit">Whether split GPUs are allowed</param>
    /// <param name="multiModal">Whether multi-modal input is desired</param>
    /// <param name="minLayerScale">Lower bound to limit GPU layers (for VRAM shortages)</param>
    /// <returns>Tuple of GPU device IDs and number of layers</returns>
    public static async Task<(int[], int)> ClaimBestGpus(GgmlModelInfo model, int maxContext,
        bool allowSplit, bool multiModal = false, double minLayerScale = 1.0)
    {
        // Nothing is recorded in the claim counters on this path.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) // Mac doesn't return this info (no Mac drivers) and anyway it wouldn't support multiple GPUs
            return ([0], DefaultNumberGpuLayers); // GPU 0 is a dummy unused device in this case
        
        await _sem.WaitAsync(); // don't allow GetNvidiaSmiStats task to run now

        // The lock stays held across the refresh and every selection attempt, so meters and claim
        // counts cannot change in between.
        try
        {
            await GetNvidiaSmiStats();  // we need fresh meters, don't wait for the next monitor task iteration
        }
        catch (Exception) {
            // Released here because the try/finally below, which normally releases it, has not
            // been entered yet.
            _sem.Release();
            throw new Exception("unable to get NVIDIA GPU information");
        }

        try
        {

            Exception exception = null;
            // With the default minLayerScale of 1.0 only scale 1 is tried; a minimum of 0.5 tries
            // 1, 0.8 and 0.6.
            for (double scale = 1; scale >= minLayerScale; scale -= 0.2) // 0.2 is about 30% worth of GPU layer reductions
            {
                try
                {
                    // The first scale that yields a selection wins, and its claim counters are
                    // already raised.
                    return GetBestGpusWithLayers(model, maxContext, scale, allowSplit, multiModal);
                }
                catch (Exception ex)
                {
                    // Only the last failure, from the smallest scale tried, is kept.
                    exception = ex;
                }
            }

            // The fallback message appears only if the loop never ran, that is, when minLayerScale
            // is above 1.
            throw exception ?? new Exception("an unknown exception occurred");
        }
        finally
        {
            _sem.Release();
        }
    }

    /// <summary>
    /// Lowers each listed card's counter once; pass the exact array that ClaimBestGpus returned.
    /// </summary>
    public static void ReleaseGpus(int[] ids)
    {
        foreach (var id in ids)
        {
            ReleaseGpu(id);
        }
    }
    
    private static void ReleaseGpu(int gpuId)
    {
        if (gpuId == -1)
        {
            // dummy entry in place of GPUs when no NVIDIA GPU info is available
            return;
        }
        
        try {
            // Blocks synchronously on the same lock used by claims and the monitor loop.
            _sem.Wait();
            // Unknown indices are ignored, so releasing a card never seen in the output changes
            // nothing.
            if (_busyGpus.TryGetValue(gpuId, out var value))
            {
                _busyGpus[gpuId] = value - 1;
            }

            // This is the peak since startup, not just during this claim, because ProcessStats never
            // lowers it.
            if (_meters.TryGetValue($"GPU{gpuId}.peakUsedMiB", out double peakUsed) && peakUsed > 0)
                Log.Information("GPU {busy} peak VRAM used: {peak} MiB", gpuId, (int)peakUsed);
        }
        finally {
            _sem.Release();
        }
    }

    private static int MonitorIntervalMs = 2000; // arbitrary, surely PCIE bus throughput is much higher than this
    /// <summary>
    /// Cancelled by EndMonitorTask or through the token given to StartMonitorTask.
    /// </summary>
    private static CancellationTokenSource _cts = new CancellationTokenSource();    
    private static Task _monitorTask;
    
    public static void StartMonitorTask(CancellationToken token)
    {
        // Only the first call starts a loop; later calls and their tokens are ignored.
        if (_monitorTask != null) return;
        
        token.Register(() => _cts.Cancel()); // cancel monitor task when token is canceled
        // Each pass takes the lock, refreshes the meters, releases the lock, then sleeps;
        // cancellation during the wait or the delay ends the task with an
        // OperationCanceledException.
        _monitorTask = Task.Run(async () =>
        {
            while (!_cts.Token.IsCancellationRequested)
            {
                await _sem.WaitAsync(_cts.Token);
                await GetNvidiaSmiStats();
                _sem.Release();
                await Task.Delay(MonitorIntervalMs, _cts.Token);
            }
        }, _cts.Token);    
    }
    
    public static void EndMonitorTask()
    {
        // Stops the loop for good; StartMonitorTask returns early afterwards because _monitorTask
        // stays set.
        _cts.Cancel();
    }

    public static void LogMeters()
    {
        _sem.Wait();
        try
        {
            foreach (var meter in _meters)
                Log.Information("{key}: {value}", meter.Key, meter.Value);
        }
        finally
        {
            _sem.Release();
        }
    }

    private static async Task GetNvidiaSmiStats()
    {
        // we don't have it on this platform, but it isn't applicable, Macs have a different architecture
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return;

        // Once launching has failed, every later call returns here and the meters keep their last
        // values.
        if (_failed)
            return;

        // "-q -x" requests the full query report as XML, which ProcessStats parses.
        var proc = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "nvidia-smi",
                Arguments = "-q -x",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            }
        };
        try
        {
            if (proc.Start())
            {
                // Only standard output is read, to the end, before parsing.
                ProcessStats(await proc.StandardOutput.ReadToEndAsync());
            }
            else
            {
                var code = proc.ExitCode;
                if (code == 127 || code == 9009)
                {
                    // some systems return 127 or 9009 when nvidia-smi is not found,
                    // do not try to start process after such failures
                    _failed = true;
                    return;
                }

                Log.Error($"nvidia-smi returned {proc.ExitCode}"); // eg. 5
            }
        }
        catch (Win32Exception) {
            // Process.Start throws Win32Exception when the executable cannot be found or run, and
            // that also stops all later attempts.
            _failed = true;
        }
        catch (Exception ex)
        {
            // Other errors are only logged, and the next refresh tries again.
            Log.Error(ex.Message + " " + ex.StackTrace);
        }
        finally
        {
            proc.Dispose();
        }
    }

    private static void ProcessStats(string output)
    {
        XDocument doc;
        // Malformed or empty output leaves every meter as it was.
        try
        {
            doc = XDocument.Parse(output);
            if (doc?.Root == null)
                return;        
        }
        catch (Exception)
        {
            return;
        }
        
        // count is the card's position among gpu elements and becomes its index in every key.
        int count = 0;
        IEnumerable<XElement> gpuChildElements = doc.Root.Elements().Where(e => e.Name == "gpu");
        foreach (var gpu in gpuChildElements) {
            string productName = gpu.Element("product_name")?.Value;
            if (String.IsNullOrEmpty(_systemInfo))
                Log.Information("GPU {index}: {name}", count, productName);
            // Each utilization child becomes a meter named after its element, holding the number
            // before the first space.
            var stats = gpu.Element("utilization")?.Elements() ?? Array.Empty<XElement>();
            foreach (var stat in stats) {
                AddOrUpdateMeter(stat.Name.ToString(), count, stat.Value);
            }
            var memory = gpu.Element("fb_memory_usage");
            string freeMiB = memory?.Element("free")?.Value;
            string usedMiB = memory?.Element("used")?.Value;
            // Free and used memory go under the fixed names that selection and peak tracking look
            // up.
            AddOrUpdateMeter("freeMiB", count, freeMiB);
            AddOrUpdateMeter("usedMiB", count, usedMiB);
            
            // remember peak memory used on this gpu
            if (!String.IsNullOrWhiteSpace(usedMiB) && Double.TryParse(usedMiB.Split()[0], out double newUsed))
            {
                // The peak only rises: a larger reading replaces it, and a first reading of 0
                // creates no entry.
                string key = $"GPU{count}.peakUsedMiB";
                if (_meters.TryGetValue(key, out double oldUsed))
                {
                    if (newUsed > oldUsed)
                        _meters[key] = newUsed;
                }
                else if (newUsed > 0)
                {
                    _meters.Add(key, newUsed);
                }
            }
            
            count++;
        }
        
        // Runs only for the first parse that gets this far; the summary is then fixed for the life
        // of the process.
        if (String.IsNullOrEmpty(_systemInfo))
        {
            string driverVersion = doc.Root.Element("driver_version")?.Value;
            string cudaVersion = doc.Root.Element("cuda_version")?.Value;
            string attachedGpus = doc.Root.Element("attached_gpus")?.Value;
            _systemInfo = $"NVIDIA driver version: {driverVersion}, CUDA version: {cudaVersion}, GPU count: {attachedGpus}";
            Log.Information(_systemInfo);
        }
        
        // Cards that drop out of the output keep their old meters and claim entries; only new
        // indices are added.
        _gpuCount = count;
        foreach (int gpu in Enumerable.Range(0, count))
        {
            // Existing counts are kept, so a refresh never resets claims.
            if (!_busyGpus.ContainsKey(gpu))
            {
                _busyGpus[gpu] = 0;
            }
        }
    }

    private static void AddOrUpdateMeter(string name, int gpuId, string valueSource)
    {
        // Missing or blank values add nothing, for example when fb_memory_usage is absent.
        if (String.IsNullOrWhiteSpace(valueSource)) return;
        // trailing value is ignored always very small, we know they are percent or temp, or ms so far:        
        // memory.free 4580 MiB
        // utilization.gpu 1 %
        // utilization.memory 1 %
        // memory.used 11830 MiB
        // temperature.gpu 31 C        
        bool isParsed = Double.TryParse(valueSource.Split()[0], out double value);
        // A value whose first token does not parse is skipped, and the old meter is kept.
        if (isParsed)
        {
            string key = $"GPU{gpuId}.{name}";
            // Inserted on first sight and overwritten afterwards, so each key holds only the
            // latest reading.
            if (!_meters.ContainsKey(key))
            {
                _meters.Add(key, value);
            }
            else
            {
                _meters[key] = value;
            }
        }        
    }    
}
