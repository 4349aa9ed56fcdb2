/*
 * Downloads a model file over HTTP into a given path, streams the body to disk while reporting
 * progress through a callback, then checks the file's size and SHA-256 hash. A sibling file named
 * after the target plus ".lockfile" marks a download in progress. The downloading process appends
 * whole-number percentages to it. Any other caller that finds the lock file polls its last line
 * until the file disappears, then validates the finished file instead of downloading again.
 * Download must remove its lock file before validating, because Validate waits on it.
 */
using System.Buffers;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using Serilog;

namespace Obratia.Llm;

public class Downloader
{
    /// <summary>
    /// One client shared by every download, created on first use.
    /// </summary>
    private static readonly Lazy<HttpClient> httpClient = new(() => new HttpClient());

    public static class DownloadWithProgress
    {
        /// <summary>
        /// Streams downloadPath to destinationPath and forwards progress to the handler; without a
        /// request builder a plain GET for downloadPath is used. The lock file path is derived the
        /// same way Download derives it, so progress lines land in the file that other callers
        /// watch.
        /// </summary>
        public static async Task ExecuteAsync(
            HttpClient httpClient,
            string downloadPath,
            string destinationPath,
            DownloadProgressHandler progress,
            CancellationToken token,
            Func<HttpRequestMessage> requestMessageBuilder = null)
        {
            var lockFilePath = destinationPath + ".lockfile";
            if (requestMessageBuilder == null)
             requestMessageBuilder = GetDefaultRequestBuilder(downloadPath);
            var download = new HttpClientDownloadWithProgress(httpClient, destinationPath, requestMessageBuilder);

            download.ProgressChanged += progress;
            try
            {
                await download.StartDownload(lockFilePath, token);
            }
            finally
            {
                download.ProgressChanged -= progress;

                // After a cancelled transfer the partial file and its lock file are removed, and any
                // error while deleting is swallowed.
                if (token.IsCancellationRequested && File.Exists(destinationPath))
                {
                    try
                    {
                        File.Delete(destinationPath);
                        if (File.Exists(lockFilePath))
                        {
                            File.Delete(lockFilePath);
                        }
                        Log.Information("deleted cancelled partial download");
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private static Func<HttpRequestMessage> GetDefaultRequestBuilder(string downloadPath)
        {
            return () => new HttpRequestMessage(HttpMethod.Get, downloadPath);
        }
    }

    /// <summary>
    /// Total size is null when the response has no Content-Length, and the percentage is then null
    /// too.
    /// </summary>
    public delegate void DownloadProgressHandler(long? totalFileSize, long totalBytesDownloaded, double? progressPercentage);

    /// <summary>
    /// Writes one HTTP response body to a file, raising ProgressChanged and appending percentages
    /// to a lock file as it goes.
    /// </summary>
    internal class HttpClientDownloadWithProgress
    {
        private readonly HttpClient _httpClient;
        private readonly string _destinationFilePath;

        private readonly Func<HttpRequestMessage> _requestMessageBuilder;
        /// <summary>
        /// Size requested from the array pool and also used as the file stream buffer.
        /// </summary>
        private int _bufferSize = 8192;

        /// <summary>
        /// Highest whole percentage already appended to the lock file; it starts at 0, so 0% is
        /// never written.
        /// </summary>
        private int _lastWrittenProgress = 0;
        public event DownloadProgressHandler ProgressChanged;

        public HttpClientDownloadWithProgress(HttpClient httpClient, string destinationFilePath, Func<HttpRequestMessage> requestMessageBuilder)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _destinationFilePath = destinationFilePath ?? throw new ArgumentNullException(nameof(destinationFilePath));
            _requestMessageBuilder = requestMessageBuilder ?? throw new ArgumentNullException(nameof(requestMessageBuilder));
        }

        /// <summary>
        /// Builds a new request and returns after the headers arrive, so the body is streamed
        /// rather than buffered. Network errors and non-success statuses arrive as
        /// HttpRequestException and are rethrown wrapped with a user-facing message; cancellation
        /// and file errors pass through unchanged.
        /// </summary>
        public async Task StartDownload(string lockFilePath, CancellationToken token)
        {
            using var requestMessage = _requestMessageBuilder();
            try
            {
                using var response = await _httpClient.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead, token);
                await DownloadAsync(lockFilePath, response, token);
            }
            catch (HttpRequestException httpEx) // Catch HttpRequestException explicitly
            {
                Serilog.Log.Error("HttpRequestException: " + httpEx.Message);
                throw new Exception("Failed to Download Model. Please check your internet connection and try again.", httpEx);
            }
        }

        private async Task DownloadAsync(string lockFilePath, HttpResponseMessage response, CancellationToken token)
        {
            // A non-2xx status throws here, and StartDownload turns that into its connection
            // error.
            response.EnsureSuccessStatusCode();

            // Null when the server sends no Content-Length.
            var totalBytes = response.Content.Headers.ContentLength;

            using (var contentStream = await response.Content.ReadAsStreamAsync(token))
            {
                await ProcessContentStream(totalBytes, contentStream, lockFilePath, token);
            }
        }

        /// <summary>
        /// Copies the stream into the file chunk by chunk until a read returns 0.
        /// </summary>
        private async Task ProcessContentStream(long? totalDownloadSize, Stream contentStream, string lockFilePath, CancellationToken token)
        {
            var totalBytesRead = 0L;
            var readCount = 0L;
            // The pool may return a larger array, so reads use buffer.Length rather than
            // _bufferSize.
            var buffer = ArrayPool<byte>.Shared.Rent(_bufferSize);
            var isMoreToRead = true;

            // Create truncates any existing file, and FileShare.None keeps other handles off it
            // until the copy ends.
            using (var fileStream = new FileStream(_destinationFilePath, FileMode.Create, FileAccess.Write, FileShare.None, _bufferSize, true))
            {
                do
                {
                    var bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, token);
                    // At end of stream one final report is sent, so listeners see the full total
                    // even when the read count is not a multiple of 100.
                    if (bytesRead == 0)
                    {
                        isMoreToRead = false;
                        ReportProgress(totalDownloadSize, totalBytesRead, lockFilePath);
                        continue;
                    }

                    await fileStream.WriteAsync(buffer, 0, bytesRead, token);
                    totalBytesRead += bytesRead;
                    readCount++;

                    // Reporting on every 100th read limits handler calls and lock file writes;
                    // with 8192-byte reads that is at most about 800 KB between reports.
                    if (readCount % 100 == 0)
                        ReportProgress(totalDownloadSize, totalBytesRead, lockFilePath);

                } while (isMoreToRead);
            }
            ArrayPool<byte>.Shared.Return(buffer);
        }

        /// <summary>
        /// Raises ProgressChanged with the percentage rounded to two places, so 512 of 2048 bytes
        /// gives 25.0. It then appends the whole part to the lock file only when it rises above the
        /// last written value, so the file holds at most one line per percent, in increasing order.
        /// When the size is unknown nothing is written there, and waiting callers see no progress.
        /// </summary>
        private void ReportProgress(long? totalDownloadSize, long totalBytesRead, string lockFilePath)
        {
            double? progressPercentage = null;
            if (totalDownloadSize.HasValue)
                progressPercentage = Math.Round(((double)totalBytesRead / totalDownloadSize.Value) * 100, 2);

            ProgressChanged?.Invoke(totalDownloadSize, totalBytesRead, progressPercentage);

            if (progressPercentage.HasValue)
            {
                var currentProgressInt = (int)progressPercentage.Value;
                if (currentProgressInt > _lastWrittenProgress)
                {
                    try
                    {
                        // Opens for append with ReadWrite sharing, so this works while Download
                        // holds its own handle and waiters are reading the file.
                        using (var fileStream = new FileStream(lockFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                        using (var writer = new StreamWriter(fileStream))
                        {
                            writer.WriteLine(currentProgressInt);
                        }
                        _lastWrittenProgress = currentProgressInt;
                    }
                    catch (Exception ex)
                    {
                        // A failed write is only logged, and the download continues.
                        Log.Error("Failed to write progress to lockfile: " + ex.Message);
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Downloads a model unless a lock file shows that a download is already under way; in that
    /// case it waits for the file to vanish and validates the result. Progress is passed on as
    /// truncated whole percentages, so 37.99 becomes 37, or as null if the size is unknown. Returns
    /// the result of a full size and hash check.
    /// </summary>
    public static async Task<bool> Download(ModelFile model, string absolutePath, CancellationToken token, Action<int?> Progress)
    {
        var url = model.Url;
        Serilog.Log.Information("url: " + url);

        var lockFilePath = absolutePath + ".lockfile";
        if (File.Exists(lockFilePath))
        {
            Serilog.Log.Information($"Lockfile {lockFilePath} exists. Waiting for the download to complete...");
            await WaitForLockFileRelease(lockFilePath, token, Progress);
            return await Validate(absolutePath, model, token, true);
        }

        FileStream lockFile = null;
        try
        {
            // Creating the lock file claims the download. ReadWrite sharing lets the progress
            // writer and other readers open it while this handle stays open.
            lockFile = new FileStream(lockFilePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite);
        }
        catch (IOException) when (File.Exists(lockFilePath))
        {
            Serilog.Log.Information($"Lockfile {lockFilePath} exists. Waiting for the download to complete...");
            await WaitForLockFileRelease(lockFilePath, token, Progress);
            return await Validate(absolutePath, model, token, true);
        }
        try
        {
            await DownloadWithProgress.ExecuteAsync(httpClient.Value, url, absolutePath, (size, downloaded, progress) =>
            {
                Progress((int?)progress);
            }, token);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error($"Download failed: {ex.Message}");
            throw;
        }
        finally
        {
            // The handle is closed and the lock file removed on success, failure or cancellation.
            // This releases waiters and keeps the following Validate from waiting on this
            // download's own lock.
            lockFile?.Dispose();
            if (File.Exists(lockFilePath))
            {
                File.Delete(lockFilePath);
            }
        }

        return await Validate(absolutePath, model, token, true);
    }

    /// <summary>
    /// Returns false when the file is missing, and deletes the file and returns false when its size
    /// or hash differs. A Size of 0 or less skips the size check; the hash is checked only when
    /// validateHash is set and Hash is not empty.
    /// </summary>
    public static async Task<bool> Validate(string absolutePath, ModelFile model, CancellationToken token, bool validateHash = false)
    {
        const int bufferSize = 4 * 1024 * 1024;

        var lockFilePath = absolutePath + ".lockfile";
        if (File.Exists(lockFilePath))
        {
            Serilog.Log.Information($"Lockfile {lockFilePath} exists. Waiting for the download to complete prior to validation...");
            // No progress callback is passed here, and this wait can throw TimeoutException after
            // 30 minutes without progress.
            await WaitForLockFileRelease(lockFilePath, token);
        }

        if (!File.Exists(absolutePath))
            return false;

        var fileInfo = new FileInfo(absolutePath);
        var fileSize = fileInfo.Length;
        if (model.Size > 0 && fileSize != model.Size)
        {
            Serilog.Log.Error($"path: {absolutePath} expected size: {model.Size} actual: {fileSize}");
            File.Delete(absolutePath);
            return false;
        }

        if (!validateHash || string.IsNullOrEmpty(model.Hash))
            return true;

        Log.Information("Perform hash check on {absolutePath}", absolutePath);

        var startTs = Stopwatch.GetTimestamp();
        await using var stream = File.OpenRead(absolutePath);
        await using var bs = new BufferedStream(stream, bufferSize);
        var hash = await SHA256.Create().ComputeHashAsync(bs, token);
        // The rate is bytes read divided by 1048576, per elapsed second.
        Log.Information("hash check took {elapsed}, {rate:F1} MB/s", Stopwatch.GetElapsedTime(startTs),
            (bs.Position / 1048576.0) / Stopwatch.GetElapsedTime(startTs).TotalSeconds);
        // Uppercase hex of the digest; it is compared to Hash ignoring case, so lowercase expected
        // values also match.
        var startsWith = Convert.ToHexString(hash);

        var expectedHash = model.Hash;
        var hashMatches = startsWith.Equals(expectedHash, StringComparison.InvariantCultureIgnoreCase);

        if (hashMatches)
            return true;

        
            Serilog.Log.Error($"path: {absolutePath} expected hash: {expectedHash} actual: {startsWith}");
            File.Delete(absolutePath);
        return false;
    }

    /// <summary>
    /// Polls once a second until the lock file is gone. Each rise in the last written percentage
    /// restarts a 30-minute timer and is passed to the callback; if the timer runs out, a
    /// TimeoutException is thrown. A -1 read never exceeds lastProgress, so failed reads neither
    /// count as progress nor reach the callback.
    /// </summary>
    public static async Task WaitForLockFileRelease(string lockFilePath, CancellationToken token, Action<int?> progressCallback = null)
    {
        var timeout = TimeSpan.FromMinutes(30);

        var stopwatch = Stopwatch.StartNew();
        var lastProgress = 0;

        while (File.Exists(lockFilePath))
        {
            try
            {
                var progress = await ReadProgressFromLockfile(lockFilePath);
                if (progress > lastProgress)
                {
                    stopwatch.Restart(); // Progress has been made, reset the timer
                    lastProgress = progress;
                    progressCallback?.Invoke(progress);
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"Failed to read progress from lockfile: {ex.Message}");
            }

            if (stopwatch.Elapsed > timeout)
                throw new TimeoutException($"Lockfile {lockFilePath} had no progress for {timeout.TotalMinutes} minutes.");
            // Cancellation ends the wait by throwing here, as a cancel during the delay below
            // throws from Task.Delay.
            token.ThrowIfCancellationRequested();

            Serilog.Log.Information($"Waiting for lockfile {lockFilePath} to be released... Current progress: {lastProgress}%");
            await Task.Delay(1000, token); // wait for 1 second before checking again
        }
    }

    /// <summary>
    /// Returns the number on the last line of the lock file, or -1 when the file is absent, empty
    /// or unreadable, or when that line is not an integer.
    /// </summary>
    public static async Task<int> ReadProgressFromLockfile(string lockFilePath)
    {
        if (File.Exists(lockFilePath))
        {
            try
            {
                using (var fileStream = new FileStream(lockFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Scans backwards for a newline that is not the final byte; ReadByte leaves
                    // the position just past it, where the last line starts. For "1\n2\n" (length
                    // 4) the scan skips the trailing newline at 3, reads '2' at 2 and stops on the
                    // newline at 1, so the reader starts at 2 and reads "2".
                    fileStream.Seek(0, SeekOrigin.End);
                    var position = fileStream.Length;

                    // Move backwards until we find a newline character indicating the start of the last line
                    for (var i = position - 1; i >= 0; i--)
                    {
                        fileStream.Seek(i, SeekOrigin.Begin);
                        if (fileStream.ReadByte() == '\n' && i != position - 1)
                        {
                            break;
                        }
                        if (i == 0)
                            fileStream.Seek(0, SeekOrigin.Begin);
                    }
                    
                    using (var reader = new StreamReader(fileStream))
                    {
                        var lastLine = await reader.ReadLineAsync();  // Read the last complete line
                        if (lastLine != null && int.TryParse(lastLine, out var progressInt))
                        {
                            return progressInt;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error("Failed to read progress from lockfile: " + ex.Message);
            }
        }

        return -1;
    }

}
