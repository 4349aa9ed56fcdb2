/*
 * Starts and supervises one llama-server child process for one model. EnsureStarted picks a free
 * loopback port and builds the command line from the model path, optional projector, context size
 * and sampling settings. It sets the CUDA device list, and on Windows the PATH, then starts the
 * server and an AIWatchdog process given both process ids, and polls /health. HealthCheck and
 * HandleFailure share the failure counters: errors back off exponentially, and at the fifth in a
 * row both processes are killed and an exception is thrown.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Serilog;
using Obratia.Llm;

public class LlamaServerProcessManager : IDisposable
{
    Process _process;
    Process _watchdog; // watchdog service to kill llama-server if this process crashes, leaks, hangs, is killed, etc
    int _port;
    bool _useGpu;
    int[] _gpuDevices;
    int _gpuLayers;
    string _modelPath;
    string _mmprojPath;
    int _maxContext;
    GgmlModelInfo _ggmlModel;
    /// <summary>
    /// Running totals for the log line in Dispose; _consecutiveFailures resets on each healthy
    /// answer.
    /// </summary>
    int _failures;
    int _consecutiveFailures;
    int _maxConsecutive;

    public string Url => $"http://127.0.0.1:{_port}/";    
    /// <summary>
    /// Shared by all instances, so the 30-minute timeout applies to every request made through it.
    /// </summary>
    public static HttpClient Client = new HttpClient() { Timeout = TimeSpan.FromMinutes(30) };
    private int MaxConsecutiveFailures = 5;
    private TimeSpan ApiWaitTime = TimeSpan.FromSeconds(60); // arbitrary, for detecting hangs during init
    private int RandomSeed = 123; // change if we find we're getting stuck in a loop because every process has persistent behavior

    public LlamaServerProcessManager(bool useGpu, string fullModelPath, string mmprojPath, int[] gpuDevices, int gpuLayers, int maxContext, GgmlModelInfo ggmlModel)
    {
        _useGpu = useGpu;
        _gpuDevices = gpuDevices;
        _gpuLayers = gpuLayers;
        _modelPath = fullModelPath;
        _mmprojPath = mmprojPath;
        _maxContext = maxContext;
        _ggmlModel = ggmlModel;
    }

    public bool IsRunning()
    {
        // This only logs; an exited process counts as not running whatever its exit code.
        if (_process?.HasExited == true && _process.ExitCode != 0)
        {
            Log.Warning("llm process failed with exit code {code}", _process.ExitCode);
        }
        return _process != null && _process.HasExited == false;
    }

    public async Task EnsureStarted(CancellationToken token)
    {
        // A live process that passes a health check is reused as is.
        if (IsRunning())
        {            
            if (await HealthCheck(token))
                return;
        }
        // Releases the previous Process object's handles before a new one takes its place.
        _process?.Dispose();

        // Port 0 lets the OS choose a free loopback port, which is read back from the endpoint.
        TcpListener listener = CreateListener();
        try
        {
            _port = ((IPEndPoint)listener.LocalEndpoint).Port;
            
            // in use since we assume we can reuse the same port
            listener.Stop();
            
            // GPU use needs the setting, at least one claimed device and a positive layer count;
            // if any is missing, CPU-only flags are passed.
            bool useGpu = _useGpu && _gpuDevices.Length > 0 && _gpuLayers > 0;
            string exe = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ".exe" : "";
            // Resolves to <exe dir>/runtimes/<runtime id>/native/llama-server, with a cuda12
            // folder before the file name on Windows.
            string serverPath = Path.Join(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "runtimes", RuntimeInformation.RuntimeIdentifier, "native", (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) ? "cuda12" : null, $"llama-server{exe}");
            string gpuSettings = useGpu ? "" : "-ngl 0 --device none";
            string mmprojSetting = _mmprojPath != null ? "--mmproj \"" + _mmprojPath + "\"" : "";
            // With no sampling metadata the result is, for example: -s 123 --port 50000 --no-webui
            // -ngl 0 --device none -m "m.gguf" -c 4096 --keep -1 --temp 0.75 --repeat-penalty 1.2.
            string arguments = $"-s {RandomSeed} --port {_port} --no-webui {gpuSettings} -m \"{_modelPath}\" {mmprojSetting} -c {_maxContext} --keep -1";
            // -1 marks an unset parameter: temperature and repeat penalty then fall back to 0.75
            // and 1.2, while top-p, min-p and top-k are left out.
            SamplingParams sampling = _ggmlModel.LlmParams?.SamplingParams;
            if (sampling != null)
            {
                // override llama-server defaults with the model-specific sampling parameters
                if (sampling.Temperature != -1)
                        arguments += $" --temp {sampling.Temperature}";
                else
                        arguments += $" --temp 0.75";
                if (sampling.RepeatPenalty != -1)
                        arguments += $" --repeat-penalty {sampling.RepeatPenalty}";
                else
                        arguments += $" --repeat-penalty 1.2";
                if (sampling.TopP != -1)
                        arguments += $" --top-p {sampling.TopP}";
                if (sampling.MinP != -1)
                        arguments += $" --min-p {sampling.MinP}";
                if (sampling.TopK != -1)
                        arguments += $" --top-k {sampling.TopK}";
            }
            else
                // apply r128 defaults if none are specified in model metadata
                arguments += $" --temp 0.75 --repeat-penalty 1.2";

            var startInfo = new ProcessStartInfo(serverPath, arguments)
            {
                WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            _process = new Process
            {
                StartInfo = startInfo                
            };
            // Server stdout is logged at Information level and stderr at Debug level, each line
            // prefixed with [llm].
            _process.OutputDataReceived += (sender, e) =>
            {
                if (!String.IsNullOrEmpty(e?.Data))
                {
                    Log.Information("[llm] {data}", e.Data);
                }
            };
            _process.ErrorDataReceived += (sender, e) =>
            {
                if (!String.IsNullOrEmpty(e?.Data))
                {
                    Log.Debug("[llm] {data}", e.Data);
                }
            };

            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // We are free to choose to use GPU number 0-1 on a 2-GPU system. That's much safer and
                // less risky than whatever Whisper.net does, so we tell llama-server to behave this way.
                // See https://github.com/ggml-org/llama.cpp/issues/11243#issuecomment-2954417118

                string gpuIds = useGpu ? (string.Join(',', _gpuDevices) ?? "") : "''";
                // PCI bus ordering makes CUDA number the cards in the order nvidia-smi lists them,
                // so the indices chosen from that listing name the same cards.
                _process.StartInfo.EnvironmentVariables["CUDA_DEVICE_ORDER"] = "PCI_BUS_ID";
                // On the CPU path the value lists no device index.
                _process.StartInfo.EnvironmentVariables["CUDA_VISIBLE_DEVICES"] = gpuIds;
                Log.Debug("CUDA_VISIBLE_DEVICES=" + gpuIds);

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // If we're on Windows, add this dir to the PATH, as llama-server child process doesn't
                    // look where it's run from to find ggml.dll, it looks in the PATH.
                    string path = Environment.GetEnvironmentVariable("PATH")?.TrimEnd(';') ?? string.Empty;
                    // For example, a PATH of "C:\a;" becomes "C:\a;<exe dir>", and an empty PATH
                    // becomes just the exe directory.
                    if (!string.IsNullOrEmpty(path))
                    {
                        path += ";";
                    }

                    path += Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    _process.StartInfo.EnvironmentVariables["PATH"] = path;
                    Log.Debug("PATH={path}", path);
                }
            }

            Log.Debug("run: " + serverPath + " " + arguments);
            // A process that has already exited right after starting counts as a failed start.
            if (!_process.Start() || _process.HasExited)
            {
                throw new Exception($"Failed to start llama-server pid {_process.Id} port {_port}");
            }
            Log.Information("started llama-server {pid} on port {port}", _process.Id, _port);
            // The asynchronous reads must begin after Start; without them the redirected pipes can
            // fill up and block the server.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
                        
            // start watchdog service to kill llama-server if this process crashes, leaks, hangs, is killed, etc
            StartWatchdog();
            
            // A short pause before polling, then health checks for up to ApiWaitTime.
            await Task.Delay(2000, token);
            var startTs = Stopwatch.GetTimestamp();
            // HealthCheck returns only on success or cancellation, or throws through
            // HandleFailure, so this loop normally makes a single call.
            while (Stopwatch.GetElapsedTime(startTs) < ApiWaitTime)
            {
                if (await HealthCheck(token))
                {
                    break;
                }
            }
        }
        finally
        {
            // The listener was already stopped; disposing it here also covers an exception thrown
            // before that.
            listener.Dispose();
        }
    }

    private void StartWatchdog()
    {
        // Must run after the server has started, because the watchdog is given its pid.
        if (_process == null)
            throw new Exception("_process == null");
        
        _watchdog?.Dispose();
        string exe = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ".exe" : "";
        string watchdogPath = Path.Join(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "AIWatchdog" + exe);
        // The arguments are this process's id followed by the server's id.
        var arguments = $"{Environment.ProcessId} {_process.Id}";
        var startInfo = new ProcessStartInfo(watchdogPath, arguments)
        {
            WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
            UseShellExecute = false,
            RedirectStandardOutput = false,
            RedirectStandardError = false
        };
        _watchdog = new Process
        {
            StartInfo = startInfo,
        };

        Console.WriteLine("run: " + watchdogPath + " " + arguments);
        if (!_watchdog.Start() || _watchdog.HasExited)
        {
            throw new Exception("Failed to start AIWatchdog");
        }
        // no need to read STDOUT, we don't persist anything in this version
    }

    private async Task<bool> HealthCheck(CancellationToken token)
    {
        // Loops until the server answers with success, cancellation is seen, or HandleFailure
        // throws.
        while (token.IsCancellationRequested == false)
        {
            try
            {
                using var result = await Client.GetAsync(Url + "health");
                if (result?.IsSuccessStatusCode == true)
                {
                    // Success clears the consecutive-failure count, which resets the backoff.
                    HandleSuccess();
                    return true;
                }
                
                // 503 Service Unavailable
                if (result?.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable)
                {                    
                    await Task.Delay(1000, token); // arbitrarily pause for 1 second
                    // A 503 is waited out and does not count as a failure.
                    continue;
                }
                throw new Exception("llama-server health check returned status " + result?.StatusCode);
            }
            catch (Exception ex)
            {
                Log.Debug("llama-server health check exception: " + ex.Message);
                // Throws on the fifth consecutive failure; before that the waits are 2, 4, 8 and
                // then 16 seconds.
                HandleFailure(ex);
                await Task.Delay(1000 * (int)Math.Pow(2, _consecutiveFailures), token); // add exponential backoff
            }
        }
        // Reached only when cancellation is seen at the top of the loop; cancellation during a
        // delay throws instead.
        return false;
    }        

    public void Stop()
    {
        _watchdog?.Kill();
        _process?.Kill();
    }

    private TcpListener CreateListener()
    {
        TcpListener listener = new(new IPEndPoint(IPAddress.Loopback, 0));
        listener.Start();
        return listener;
    }

    public void Dispose()
    {
        // Kills both processes, then disposes them and logs the failure totals.
        Stop();
        _watchdog?.Dispose();
        _process?.Dispose();
        Log.Information("llama-server process total failures: {failures}, max consecutive: {maxConsecutive}", _failures, _maxConsecutive);
    }

    public void HandleSuccess()
    {
        _consecutiveFailures = 0;
    }

    /// <summary>
    /// For example, failures 1, 2 and 3 in a row raise _maxConsecutive to 3; a success then resets
    /// only the consecutive count.
    /// </summary>
    public void HandleFailure(Exception e)
    {
        _failures += 1;
        _consecutiveFailures += 1;
        _maxConsecutive = Math.Max(_consecutiveFailures, _maxConsecutive);
        // At five in a row both processes are killed, and a new exception replaces the caught one.
        if (_consecutiveFailures >= MaxConsecutiveFailures)
        {
            Stop();
            // A refused connection gets a message that points at the drivers or the model file.
            if (e?.Message?.Contains("No connection could be made because the target machine actively refused it") == true)
            {
                throw new Exception("LLM server failed to start. This could indicate a problem with your GPU drivers or a bad model file.");
            }
            throw new Exception("llama-server process exceeded max consecutive failure count: " + e?.Message + "\n" + e?.StackTrace);
        }
    }
}
