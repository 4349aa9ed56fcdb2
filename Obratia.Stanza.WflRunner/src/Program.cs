/*
 * Runs one workflow script for a supervising service reached over loopback TCP, exchanging one
 * JSON object per line. The first line read must carry the script. The script then runs on a
 * worker task while the main loop keeps reading status and cancel requests. Each rise in progress
 * is sent back and restarts a thirty-minute timer. Exit codes are 0 for completed or cancelled, 1
 * for no script or a failed write, 2 for a failed run and 3 for timeout.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Obratia.Dib;
using Newtonsoft.Json;

internal class Program {
    private static async Task Main(string[] args) {
        Obratia.Glimpse.Common.DibModel.FuzzyLumpkins();
        Obratia.Glimpse.Common.DibModel.RestrictAccess();
        Obratia.Glimpse.Common.DibModel.FixDelayLoad();
        Obratia.Dib.Module.PopulateInventories();

        // The port comes from the first argument; a missing or non-numeric argument throws before
        // any connection is made.
        var port = int.Parse(args[0]);

        TcpClient client = new TcpClient();
        client.Connect(new IPEndPoint(IPAddress.Loopback, port));

        var mainStream = client.GetStream();
        var reader = new StreamReader(mainStream);
        StreamWriter writer = new StreamWriter(mainStream);
        CancellationTokenSource cancellation = new CancellationTokenSource();

        var obj = await ReadFromClient(reader);
        // A failed read and an ended stream both yield null, so both lead to the no-script branch.
        string script = obj?.script;

        if (string.IsNullOrEmpty(script)) {
            await WriteToClient(writer, new {
                status = "no script"
            });
            CloseConnection();
            Environment.Exit(1);
        }

        float lastProgress = 0f;

        // Thirty minutes in milliseconds; ReportProgress restarts it, so it fires only after that
        // long without rising progress.
        System.Timers.Timer timer = new System.Timers.Timer(30 * 60 * 1000);
        timer.Elapsed += async (a, args) => {
            Console.Error.WriteLine("timeout");
            try {
                await WriteToClient(writer, new {
                    status = "timeout"
                });
                CloseConnection();
            }
            catch (Exception e) {
                Console.Error.WriteLine(e);
            }
            finally {
                Environment.Exit(3);
            }
        };
        timer.Start();

        var task = Task.Run<int>(async() => {
            try {
                Topology(script, 
                    cancellation.Token, x => {
                        ReportProgress(writer, x);
                    });

                await WriteToClient(writer, new {
                    status = "completed"
                });
            }
            catch (OperationCanceledException) {
                await WriteToClient(writer, new {
                    status = "cancelled"
                });
            }
            catch (Exception err) {
                await WriteToClient(writer, new {
                    status = "failed",
                    error = err
                });
                // Cancellation falls through to return 0, so only a failed run gives exit code 2.
                return 2;
            }
            finally {
                CloseConnection();
            }
            return 0;
        });

        // Reads run alongside the worker task; a cancel flag is the only request acted on, and
        // other statuses are just logged when they are not ok.
        while (!task.IsCompleted) {
            try {
                var message = await ReadFromClient(reader);
                if (message == null) {
                    // The stream ended, a read failed or was cancelled: wait for the worker.
                    await Task.WhenAny(task);
                }
                if (message?.status != null) {
                    if (message.status != "ok") {
                        Console.Error.WriteLine($"client status: {message.status}");
                    }
                }
                if (message?.cancel != null && (bool)message?.cancel.Value) {
                    // Topology sees this on its next poll, stops the workflow and throws, which
                    // the worker reports as cancelled.
                    cancellation.Cancel();
                }
            }
            catch (Exception) {
                break;
            }
        }
        timer.Stop();
        Environment.Exit(task.Result);

        async Task<dynamic> ReadFromClient(StreamReader reader) {
            try {
                // Passing the token means a cancel also aborts a pending read, which then returns
                // null, as the end of the stream does.
                var str = await reader.ReadLineAsync(cancellation.Token);
                return str == null ? null : JsonConvert.DeserializeObject(str);
            }
            catch (Exception) {
                return null;
            }
        }

        void ReportProgress(StreamWriter writer, float p) {
            // Only strict rises count: reports of 0.2, 0.2 and 0.5 send 0.2 and 0.5, and a first
            // report of 0 is never sent.
            if (p > lastProgress) {
                timer.Reset();
                // This write is not awaited, so the polling loop does not wait on it.
                WriteToClient(writer, new {
                    progress = p
                });
                lastProgress = p;
            }
        }

        void CloseConnection() {
            try {
                client?.Close();
            }
            catch (Exception) {
            }
        }
    }

    private static readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);

    internal static async Task WriteToClient(StreamWriter writer, object obj) {
        await writeLock.WaitAsync();
        try {
            await writer.WriteLineAsync(JsonConvert.SerializeObject(obj));
            await writer.FlushAsync();
        }
        catch (Exception) {
            // Any write failure ends the process with code 1.
            Environment.Exit(1);
        }
        finally {
            writeLock.Release();
        }
    }

    /// <summary>
    /// Polls the workflow every 100 ms until its stream ends, checking cancellation first, then
    /// failure, then reporting progress.
    /// </summary>
    internal static void Topology(string script, CancellationToken cancellationToken, Action<float> reportProgress) {
        string err = string.Empty;
        using (var p = new CParser())
        using (var top = p.ParseString(new CString(script), new CStringCVariantDictionary()) ?? throw new Exception("Couldn't create topology"))
        using (var w = new CWorkflow(top) ?? throw new Exception("Couldn't create workflow")) {
            w.Begin();
            while (!w.IsEndOfStream()) {
                if (cancellationToken.IsCancellationRequested) {
                    w.Stop();
                    cancellationToken.ThrowIfCancellationRequested();
                }

                var result = w.GetResult();
                if (result.Failed()) {
                    err = result.GetDetails();
                    break;
                }

                reportProgress(w.GetProgress());
                Thread.Sleep(100);
            }
            // End runs only on a clean finish; any error is thrown after the using blocks have
            // disposed the workflow, the topology and the parser.
            if (string.IsNullOrEmpty(err)) {
                w?.End();
            }
        }
        if (!string.IsNullOrEmpty(err)) {
            throw new Exception(err);
        }
    }
}
