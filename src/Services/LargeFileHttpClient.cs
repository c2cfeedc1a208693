using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using AlreVik.Desktop.Models;

namespace AlreVik.Desktop.Services;

/// <summary>
/// Downloads large files to a temporary file with progress, retrying dropped connections,
/// time-outs and server errors, and resuming with HTTP Range requests where the server allows.
/// </summary>
public class LargeFileHttpClient : IDisposable
{
    /// <summary>
    /// Attempts in all, the first one included.
    /// </summary>
    private const int MaxAttempts = 3;
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(30);
    private readonly HttpClient _client;
    private bool _disposed;

    /// <summary>
    /// Raised before each wait that precedes a retry.
    /// </summary>
    public event EventHandler<RetryAttemptEventArgs>? RetryAttempt;

    public LargeFileHttpClient()
    {
        // The whole-request time-out is off, since a large download may take hours; a stalled
        // connection is caught by the connect time-out and by ReadTimeout on each read instead.
        _client = new HttpClient(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(15) })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
    }

    /// <summary>
    /// Downloads the whole file to a temporary file and returns a stream over it from its start.
    /// The file is deleted when the stream is closed.
    /// </summary>
    public async Task<Stream> DownloadStreamAsync(string url, IProgress<DownloadProgressEventArgs>? progress = null, CancellationToken cancellationToken = default)
    {
        var tempPath = Path.Combine(Path.GetTempPath(), $"alrevik_download_{Guid.NewGuid():N}.tmp");
        try
        {
            await DownloadToFileAsync(url, tempPath, progress, cancellationToken);
            return new FileStream(tempPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920,
                FileOptions.Asynchronous | FileOptions.DeleteOnClose);
        }
        catch
        {
            try { File.Delete(tempPath); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Downloads the whole file through a temporary file and returns its bytes.
    /// </summary>
    public async Task<byte[]> DownloadBytesAsync(string url, IProgress<DownloadProgressEventArgs>? progress = null, CancellationToken cancellationToken = default)
    {
        await using var stream = await DownloadStreamAsync(url, progress, cancellationToken);
        var bytes = new byte[stream.Length];
        await stream.ReadExactlyAsync(bytes, cancellationToken);
        return bytes;
    }

    private async Task DownloadToFileAsync(string url, string filePath, IProgress<DownloadProgressEventArgs>? progress, CancellationToken cancellationToken)
    {
        await using var file = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
        long received = 0;

        for (int attempt = 1; ; attempt++)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                if (received > 0)
                    request.Headers.Range = new RangeHeaderValue(received, null);

                using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                if ((int)response.StatusCode >= 500)
                    throw new HttpRequestException($"Server error {(int)response.StatusCode} ({response.ReasonPhrase})", null, response.StatusCode);
                // Other failures, 4xx among them, throw an HttpRequestException with a status
                // code, which is not retried.
                response.EnsureSuccessStatusCode();

                long resumedFrom = 0;
                if (response.StatusCode == HttpStatusCode.PartialContent && received > 0)
                {
                    resumedFrom = received;
                }
                else
                {
                    // A 200 answer carries the whole file, so whatever was written is dropped.
                    received = 0;
                    file.SetLength(0);
                }
                file.Position = received;

                var total = response.Content.Headers.ContentRange?.Length
                    ?? (response.Content.Headers.ContentLength is long length ? resumedFrom + length : 0);

                await CopyWithProgressAsync(response, file, received, total, resumedFrom, attempt, progress, cancellationToken);
                return;
            }
            catch (Exception ex) when (attempt < MaxAttempts && IsRetryable(ex, cancellationToken))
            {
                await file.FlushAsync(cancellationToken);
                received = file.Length;
                var delay = TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));
                RetryAttempt?.Invoke(this, new RetryAttemptEventArgs
                {
                    AttemptNumber = attempt,
                    MaxAttempts = MaxAttempts,
                    Delay = delay,
                    ResumePosition = received
                });
                await Task.Delay(delay, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Copies the body to the file, reporting progress at most four times a second and once at
    /// the end. A body that ends before the expected total throws IOException, so it is retried.
    /// </summary>
    private async Task CopyWithProgressAsync(HttpResponseMessage response, FileStream file, long received, long total,
        long resumedFrom, int attempt, IProgress<DownloadProgressEventArgs>? progress, CancellationToken cancellationToken)
    {
        using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken);
        var buffer = new byte[81920];
        var clock = Stopwatch.StartNew();
        var lastReport = TimeSpan.FromSeconds(-1);
        long receivedThisAttempt = 0;

        while (true)
        {
            readTimeout.CancelAfter(ReadTimeout);
            int read;
            try
            {
                read = await body.ReadAsync(buffer, readTimeout.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException("The server stopped sending data");
            }

            if (read > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                received += read;
                receivedThisAttempt += read;
            }

            var done = read == 0;
            if (progress != null && (done || clock.Elapsed - lastReport >= TimeSpan.FromMilliseconds(250)))
            {
                lastReport = clock.Elapsed;
                var speed = clock.Elapsed.TotalSeconds > 0 ? receivedThisAttempt / clock.Elapsed.TotalSeconds : 0;
                progress.Report(new DownloadProgressEventArgs
                {
                    BytesReceived = received,
                    TotalBytesToReceive = total,
                    DownloadSpeedBytesPerSecond = speed,
                    EstimatedTimeRemaining = speed > 0 && total > received ? TimeSpan.FromSeconds((total - received) / speed) : TimeSpan.Zero,
                    ResumedFromPosition = resumedFrom,
                    RetryAttempt = attempt
                });
            }

            if (done)
                break;
        }

        await file.FlushAsync(cancellationToken);
        if (total > 0 && received < total)
            throw new IOException($"Connection closed after {received} of {total} bytes");
    }

    /// <summary>
    /// Dropped connections, time-outs and 5xx answers are retried; cancellation and other HTTP
    /// status codes are not.
    /// </summary>
    private static bool IsRetryable(Exception ex, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
            return false;

        return ex switch
        {
            HttpRequestException http => http.StatusCode == null || (int)http.StatusCode >= 500,
            IOException or TimeoutException => true,
            OperationCanceledException => true,
            _ => false
        };
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _client.Dispose();
    }
}
