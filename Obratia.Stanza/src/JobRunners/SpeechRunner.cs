/*
 * Runs a speech job in a separate runner executable and talks to it over a loopback TCP socket
 * using one JSON object per line. Start opens a listener on a free port, launches the runner with
 * that port and accepts its single connection. It then sends the job settings and hands the stream
 * to HandleMessages, which passes results and progress to the caller's callbacks until the runner
 * reports a final status or the connection ends. Cancelling the token makes HandleMessages send a
 * cancel message to the runner rather than abort, and the process is killed only if it has not
 * exited shortly after the message loop.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Obratia.Stanza.JobRunners;

internal class SpeechRunner
{
    private Process process;
    private TcpListener? listener;
    private Socket socket;
    private StreamWriter writer;
    private readonly string name;
    private readonly Microsoft.Extensions.Logging.ILogger? _logger;

    /// <summary>
    /// Turns the error token from a failed-status message into an Exception. If direct conversion
    /// throws, the chain is rebuilt recursively from its InnerException and Message properties. A
    /// null input gives null, which ends the recursion.
    /// </summary>
    private Exception? SafeDeserializeException(dynamic? exception)
    {
        if (exception == null)
            return null;
        try
        {
            return exception.ToObject<Exception>();
        }
        catch (Exception)
        {
            Exception? inner = SafeDeserializeException(exception.InnerException);
            string message = exception.Message?.ToString() ?? "";
            return new Exception(message, inner);
        }
    }

    /// <summary>
    /// Reads messages until the socket disconnects, a read fails, or a completed, cancelled,
    /// timeout or failed status arrives. Only completed or cancelled sets cleanExit.
    /// </summary>
    private async Task HandleMessages(
        NetworkStream stream,
        Action<string> ProcessResult,
        Action<int>? UpdateProgress,
        Action<float>? UpdateDuration,
        Action<int>? UpdateDownloadProgress,
        CancellationToken token)
    {
        dynamic? message = null;

        using var reader = new StreamReader(stream);
        var cleanExit = false;
        var cancelSent = false;

        while (socket.Connected)
        {
            try
            {
                // After the cancel request has been sent, reads no longer use the token, so the
                // loop keeps waiting for the runner's closing status instead of being cancelled
                // again on every read.
                message = await ReadJson(reader, cancelSent ? CancellationToken.None : token);
            }
            catch (OperationCanceledException)
            {
                // leaveOpen keeps the network stream usable by the reader after this temporary
                // writer is disposed.
                using (var writer = new StreamWriter(stream, leaveOpen: true))
                    await WriteJson(writer, new { cancel = true });

                cancelSent = true;
                continue;
            }
            catch (Exception)
            {
                // This includes the EndOfStreamException from ReadJson when the runner closes its
                // end, so a dropped connection leaves the loop with cleanExit still false.
                break;
            }

            // One message may carry several fields, so each field is checked on its own rather
            // than as alternatives.
            if (message?.result != null)
                ProcessResult((string)message.result);

            if (message?.status != null)
            {
                if (message.status == "completed")
                {
                    cleanExit = true;
                    break;
                }
                else if (message.status == "cancelled")
                {
                    cleanExit = true;
                    break;
                }
                else if (message.status == "timeout")
                {
                    throw new Exception("process timeout");
                }
                else if (message.status == "failed")
                {
                    // The inner exception is rethrown when present, so the caller sees the
                    // runner's underlying error rather than its wrapper.
                    Exception failure = SafeDeserializeException(message.error);
                    if (failure.InnerException != null)
                        throw failure.InnerException;
                    throw failure;
                }

                // Unknown statuses are reported on standard error and the loop carries on reading.
                Console.Error.WriteLine(
                    string.Format("server unhandled status: {0}", message.status));
            }
            // Exceptions from the caller's callbacks or from the casts are swallowed so that a bad
            // progress value cannot end the job.
            if (message?.duration != null && UpdateDuration != null)
                try
                {
                    UpdateDuration((float)message.duration.Value);
                }
                catch (Exception)
                {
                }

            if (message?.progress != null && UpdateProgress != null)
                try
                {
                    UpdateProgress((int)message.progress.Value);
                }
                catch (Exception)
                {
                }
            if (message?.downloadProgress != null && UpdateDownloadProgress != null)
                try
                {
                    UpdateDownloadProgress((int)message.downloadProgress.Value);
                }
                catch (Exception)
                {
                }

            if (message?.device != null && _logger != null)
                _logger.LogInformation((string)message.device);

            message = null;
        }

        if (process is not null)
        {
            // Polls up to 10 times at 100 ms, giving the runner about one second to exit by
            // itself.
            for (var i = 0; i < 10; i++)
            {
                if (process.HasExited)
                    break;
                await Task.Delay(100);
            }
            
            if (process.HasExited)
            {
                // An exit code of 0 returns at once, so the cleanExit check below runs only when
                // the process was killed or there was no process.
                if (process.ExitCode == 0)
                {
                    Console.WriteLine(name + " Runner normal exit");
                    return;
                }
                throw new Exception($"{name} Runner abnormal exit code {process.ExitCode}");
            }

            try
            {
                process.Kill();
                Console.WriteLine(name + " Runner process killed");
            }
            catch (Exception)
            {
                // ignored
            }
        }


        if (!cleanExit)
        {
            throw new Exception(name + " Runner failed for unknown reason");
        }
    }

    /// <summary>
    /// A null line means the runner closed the stream, and it is reported as EndOfStreamException,
    /// which HandleMessages treats as the end of the loop.
    /// </summary>
    private static async Task<dynamic?> ReadJson(StreamReader reader, CancellationToken token)
    {
        var str = await reader.ReadLineAsync(token);
        return str == null ? throw new EndOfStreamException() : JsonConvert.DeserializeObject(str);
    }

    /// <summary>
    /// Flushing makes the line reach the runner at once instead of staying in the writer's buffer.
    /// </summary>
    private static async Task WriteJson(StreamWriter writer, dynamic obj)
    {
        var str = JsonConvert.SerializeObject(obj);
        await writer.WriteLineAsync(str);
        await writer.FlushAsync();
    }

    private static TcpListener CreateListener()
    {
        // Port 0 lets the operating system pick a free port, which Start reads back from
        // LocalEndpoint.
        var endpoint = new IPEndPoint(IPAddress.Loopback, 0);
        var listener = new TcpListener(endpoint);
        listener.Start();
        return listener;
    }

    /// <summary>
    /// The executable is looked for next to the running assembly. For example, name "Speech" on
    /// Windows gives Obratia.Stanza.SpeechRunner.exe, and the port is its only argument.
    /// </summary>
    private static Process CreateProcess(int port, string name)
    {
        var ext = 
            System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)
            ?
            ".exe"
            : "";
        var path = Path.Join(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
            $"Obratia.Stanza.{name}Runner{ext}");
        var startInfo = new ProcessStartInfo(path, $@"{port}");

        startInfo.WorkingDirectory =
            Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        startInfo.UseShellExecute = false;
        startInfo.RedirectStandardOutput = false;
        startInfo.RedirectStandardError = false;

        var process = new Process();
        process.StartInfo = startInfo;
        return process;
    }

    public SpeechRunner(string name, Microsoft.Extensions.Logging.ILogger? logger = null)
    {
        this.name = name;
        this._logger = logger;
    }

    /// <summary>
    /// Finalizer that releases the listener, socket and process, ignoring any error since fields
    /// may be unset.
    /// </summary>
    ~SpeechRunner()
    {
        try
        {
            listener?.Stop();
            listener?.Dispose();
            socket?.Close();
            socket?.Dispose();
            process?.Close();
            process?.Dispose();
        }
        catch (Exception)
        {
            //ignored
        }
    }

    public async Task Start(
        Action<string> ProcessResult,
        Action<int>? UpdateProgress,
        Action<float>? UpdateDuration,
        Action<int>? UpdateDownloadProgress,
        string videoFile,
        int track,
        ICollection<int> selectedChannels,
        string? referenceScript,
        CancellationToken token,
        string? language = null,
        string model = "Base",
        bool translate = false,
        string? prompt = "",
        bool refineTiming = false,
        bool useGpu = true,
        double? markInTime = null,
        double? markOutTime = null,
        string? otherSettings = null,
        bool validate = false,
        bool think = false)
    {
        listener = CreateListener();
        var port = ((IPEndPoint) (listener.LocalEndpoint)).Port;
        process = CreateProcess(port, name);
        // The process is started before the accept so that the runner can connect to the port it
        // was given.
        var success = process.Start();

        if (!success || process.HasExited)
            throw new Exception("failed to start " + name + "Runner");
        
        // Idle priority keeps the runner's work from competing with the host application.
        process.PriorityClass = ProcessPriorityClass.Idle;

        try
        {
            // The listener is stopped in the finally block because only this one connection is
            // needed.
            socket = await listener.AcceptSocketAsync(token);
        }
        catch (OperationCanceledException)
        {
            // cancelled before the runner connected: it would otherwise wait for its job
            process.Kill();
            throw;
        }
        finally
        {
            listener.Stop();
        }
        var stream = new NetworkStream(socket);

        try
        {
            writer = new StreamWriter(stream);

            // The whole job goes out as a single JSON line, and a null language is sent as an
            // empty string.
            await WriteJson(writer, new
            {
                script = referenceScript, 
                language = language ?? "",
                videoFile,
                track,
                selectedChannels,
                model,
                translate,
                prompt,
                refineTiming,
                useGpu,
                markInTime,
                markOutTime,
                otherSettings,
                validate,
                think
            });

            await HandleMessages(stream, ProcessResult, UpdateProgress, UpdateDuration, UpdateDownloadProgress,
                token);

            // A run that ended through the runner's cancelled status returns normally from
            // HandleMessages, so this line makes it surface to the caller as
            // OperationCanceledException.
            token.ThrowIfCancellationRequested();
        }
        finally
        {
            stream.Dispose();
        }
    }

    public async Task GetFinalResult(CancellationToken token)
    {
        // Waits for the runner to exit after Start has returned, and does nothing if Start was
        // never called.
        if(process != null)
            await process?.WaitForExitAsync(token);
    }
}
