/*
 * Runs a workflow script in a separate runner executable and reports its progress. The script is
 * sent over a loopback TCP socket as newline-delimited JSON. RunScriptAsync opens a listener on a
 * free port, starts the runner with that port, accepts its connection and sends the script.
 * HandleMessages then relays progress to the caller until the runner reports a final status. The
 * remaining static helpers build JavaScript source fragments (paths, XDS fields, channel maps,
 * property assignments) and manage temp files.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using Obratia.Stanza.Converters.Models;

namespace Obratia.Stanza.Converters.Workflow;

public class WflTools
{
    /// <summary>
    /// Reads one JSON message per loop until the runner reports completed or cancelled, the read
    /// fails, or the socket disconnects. Each progress message is passed to step and acknowledged
    /// with {status:"ok"}. On cancellation it sends {cancel:true} and returns normally instead of
    /// rethrowing. Disposing the reader and writer on return also closes the network stream.
    /// </summary>
    private static async Task HandleMessages(NetworkStream stream, Action<float> step, CancellationToken token)
    {
        using StreamWriter writer = new(stream);
        using StreamReader reader = new(stream);

        try
        {
            while (stream.Socket.Connected)
            {
                token.ThrowIfCancellationRequested();

                dynamic? message;
                try
                {
                    // A closed connection surfaces here as EndOfStreamException from ReadJson. Any
                    // read or parse failure other than cancellation ends the loop quietly.
                    message = await ReadJson(reader, token);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    break;
                }

                if (message?.progress != null)
                {
                    // update progress
                    float progress = (float)message.progress.Value;
                    step(progress);

                    try
                    {
                        await WriteJson(writer, new { status = "ok" });
                    }
                    catch (IOException)
                    {
                        // the runner may have sent its last progress and status and closed already
                    }
                }

                if (message?.status != null)
                {
                    if (message?.status == "completed")
                    {
                        // done
                        break;
                    }
                    else if (message?.status == "cancelled")
                    {
                        // done
                        break;
                    }
                    else if (message?.status == "timeout")
                    {
                        // timeout and failed are the only statuses that make the caller's await
                        // throw.
                        throw new Exception("process timeout");
                    }
                    else if (message?.status == "failed")
                    {
                        // The runner's error payload is deserialized back into an Exception and
                        // rethrown here.
                        throw message.error.ToObject<Exception>();
                    }
                    else
                    {
                        Console.Error.WriteLine($"server unhandled status: {message.status}");
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            await WriteJson(writer, new { cancel = true });
        }
    }

    /// <summary>
    /// A null line means the peer closed the stream, which is turned into EndOfStreamException so
    /// the caller can stop.
    /// </summary>
    private static async Task<dynamic?> ReadJson(StreamReader reader, CancellationToken token)
    {
        string? line = await reader.ReadLineAsync(token);
        return line == null ? throw new EndOfStreamException() : JsonConvert.DeserializeObject<dynamic?>(line);
    }

    private static async Task WriteJson(StreamWriter writer, object? obj)
    {
        // Each message is one line of JSON. Flushing makes it reach the runner immediately instead
        // of waiting in the writer's buffer.
        string line = JsonConvert.SerializeObject(obj);
        await writer.WriteLineAsync(line);
        await writer.FlushAsync();
    }

    private static TcpListener CreateListener()
    {
        // Port 0 lets the OS choose a free port, and binding to loopback accepts only local
        // connections.
        TcpListener listener = new(new IPEndPoint(IPAddress.Loopback, 0));
        listener.Start();
        return listener;
    }

    /// <summary>
    /// Builds, but does not start, a process for the runner executable next to this assembly. The
    /// platform decides whether the name gets the .exe suffix, and the listener port is passed as
    /// the only argument.
    /// </summary>
    private static Process CreateProcess(int port)
    {
        string extension = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ".exe" : "";
        string filePath = Path.Join(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Obratia.Stanza.WflRunner" + extension);
        ProcessStartInfo info = new(filePath, $"{port}");
        info.WorkingDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        info.UseShellExecute = false;
        info.RedirectStandardOutput = false;
        info.RedirectStandardError = false;
        Process process = new();
        process.StartInfo = info;
        return process;
    }

    /// <summary>
    /// The listener must be listening before the runner starts, because the runner connects back to
    /// the port it is given.
    /// </summary>
    public static async Task RunScriptAsync(string script, Action<float> step, CancellationToken cancellationToken, int delay = 100, string[]? tempFiles = null)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            using TcpListener listener = CreateListener();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            using Process process = CreateProcess(port);
            bool started = process.Start();
            if (!started || process.HasExited)
            {
                throw new Exception("server failed to start WflRunner");
            }
            // The priority can only be set once the process is running, hence after the start
            // check.
            process.PriorityClass = ProcessPriorityClass.Idle;
            
            using Socket socket = await listener.AcceptSocketAsync(cancellationToken);
            using NetworkStream stream = new(socket);
            using StreamWriter writer = new(stream);

            // send script
            await WriteJson(writer, new { script = script });

            // process messages
            Task handler = HandleMessages(stream, step, cancellationToken);
            // A cancelled handler returns normally, but the token is then already cancelled.
            // WaitForExitAsync therefore throws at once, and the runner is killed if it is still
            // alive.
            await handler;

            // wait for process exit
            try
            {
                await process.WaitForExitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                if (!process.HasExited)
                {
                    process.Kill();
                    Console.Error.WriteLine("WflRunner process terminated");
                }
                throw;
            }
            if (!process.HasExited)
            {
                process.Kill();
                Console.Error.WriteLine("WflRunner process terminated");
            }

            if (handler.Exception != null)
            {
                throw handler.Exception;
            }
            // A runner that reported completed but exited with a nonzero code still counts as a
            // failure.
            if (process.ExitCode != 0)
            {
                throw new Exception($"WflRunner process returned {process.ExitCode}");
            }

            cancellationToken.ThrowIfCancellationRequested();
        }
        catch (System.Exception)
        {
            throw;
        }
        finally
        {
            Task tempFileTask = DeleteTempFilesAsync(tempFiles);
        }
    }

    /// <summary>
    /// Retries a file only on IOException, waiting five seconds each time. After five failed tries
    /// (about 25 seconds of waiting) the file is reported as undeletable. Any other exception is
    /// logged and the file is not retried. A null array deletes nothing.
    /// </summary>
    public static async Task DeleteTempFilesAsync(string[]? tempFiles)
    {
        int maxAttempts = 5;
        foreach (string tempfile in tempFiles ?? [])
        {
            int attempts = 0;
            while (File.Exists(tempfile) && attempts < maxAttempts)
            {
                try
                {
                    File.Delete(tempfile);
                    Console.WriteLine($"deleted {tempfile} on attempt {attempts}");
                }
                catch (IOException)
                {
                    attempts++;
                    Console.WriteLine($"waiting to retry {attempts}/{maxAttempts} deleting file {tempfile}");
                    await Task.Delay(5000);
                    continue;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"error deleting {tempfile}: {ex}");
                }
                break;
            }

            if (File.Exists(tempfile))
            {
                Console.Error.WriteLine($"unable to delete {tempfile} after {maxAttempts} attempts");
            }
        }
    }
    
    public static string GetTempName()
    {
        // GetTempFileName creates an empty file to reserve the name. That file is removed so only
        // the unique name is returned.
        string name = Path.GetTempFileName();
        if (File.Exists(name)) File.Delete(name);
        return name;
    }

    public static async Task<string> SaveTtml(string ttml)
    {
        // Changing the extension gives a path different from the one GetTempName reserved.
        string name = Path.ChangeExtension(GetTempName(), ".ttml");
        await File.WriteAllTextAsync(name, ttml);
        return name;
    }

    public static string GetScriptPath(string originalPath)
    {
        // Produces a quoted JavaScript string literal by doubling backslashes. For example, C:\a\b
        // becomes "C:\\a\\b".
        return "\"" + originalPath.Replace("\\", "\\\\") + "\"";
    }

    public static string GetXdsSettings(string xdsSettings)
    {
        // With no settings, no assignments are emitted.
        if (string.IsNullOrEmpty(xdsSettings))
        {
            return "";
        }
        
        var xdsObj = JsonConvert.DeserializeObject<XdsSettings>(xdsSettings);
        
        // Create the JS object with the XDS settings
        string jsCode = "";
        if (!string.IsNullOrEmpty(xdsObj.XdsRating))
        {
            // JSON serialization yields a quoted, escaped string literal that can be placed
            // directly in the script.
            jsCode += $"cfic.XdsRating = {JsonConvert.SerializeObject(xdsObj.XdsRating)};\n";
        }
        if (!string.IsNullOrEmpty(xdsObj.XdsProgramName))
        {
            jsCode += $"cfic.XdsProgramName = {JsonConvert.SerializeObject(xdsObj.XdsProgramName)};\n";
        }
        if (!string.IsNullOrEmpty(xdsObj.XdsProgramType))
        {
            jsCode += $"cfic.XdsProgramType = {JsonConvert.SerializeObject(xdsObj.XdsProgramType)};\n";
        }
        
        return jsCode;
    }
    
    public static string MapChannels(string settings)
    {
        // A null string gives no code, but a JSON null gives an empty cfic.ChannelMap array.
        if(settings == null) return "";

        var array = JsonConvert.DeserializeObject<EmbedSettings[]>(settings);

        var arraySource = new StringBuilder();
        
        arraySource.AppendLine("cfic.ChannelMap = [");
        if(array != null)
        {
            for(int i = 0; i < array.Length; i++)
            {
                // The element index becomes SourceTrack. OutputChannel parses the C608Channel
                // characters from index 2 onward and subtracts one, so a tail of "3" gives 2.
                // C708Service "1" gives OutputService 0. The comma is left off after the last
                // element.
                arraySource.AppendLine($@"                {{ ""SourceTrack"": {i}, ""SourceChannel"": 0, ""OutputChannel"": {int.Parse(array[i].C608Channel[2..])-1}, ""OutputService"": {int.Parse(array[i].C708Service)-1}, ""Language"": {JsonConvert.SerializeObject(array[i].Language ?? "")} }}{(i+1==array.Length ? "" : ",")}");
            }
        }
        arraySource.AppendLine("            ];");

        return arraySource.ToString();
    }
    
    /// <summary>
    /// converter is the JavaScript variable that receives the assignments. Each key is written as a
    /// quoted JSON string index.
    /// </summary>
    public static string SerializeWflProperties(Dictionary<string, object> properties, string converter)
    {
        // create JS property assignments, e.g.
        // cfic["Rating"] = "TV-MA";
        StringBuilder buffer = new();
        foreach (var item in properties!)
        {
            buffer.Append($"{converter}[{JsonConvert.SerializeObject(item.Key)}] = ");
            // string must be tested before IEnumerable, because strings are enumerable and would
            // otherwise take the collection branch.
            if(item.Value is string)
            {
                buffer.Append(JsonConvert.SerializeObject(item.Value));
            }
            else if(item.Value is bool)
            {
                buffer.Append(((bool)item.Value) ? "true" : "false");
            }
            else if(item.Value is System.Collections.IEnumerable)
            {
                // if it's a collection, serialize it into json 
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(item.Value, Newtonsoft.Json.Formatting.None);
                buffer.Append(json);
            }
            else if(item.Value is double)
            {
                double number = (double)item.Value;
                // The en-US culture keeps "." as the decimal separator whatever the current
                // culture is, so 2.5 never becomes "2,5" in the script.
                buffer.Append(number.ToString("G", CultureInfo.CreateSpecificCulture("en-US")));
            }
            else if(item.Value is float)
            {
                float number = (float)item.Value;
                buffer.Append(number.ToString("G", CultureInfo.CreateSpecificCulture("en-US")));
            }
            else
            {
                // Other values, such as integers or null, use their JSON form, which is also valid
                // JavaScript.
                buffer.Append(JsonConvert.SerializeObject(item.Value));
            }
            buffer.Append(";\n");
        }
        return buffer.ToString();
    }
}
