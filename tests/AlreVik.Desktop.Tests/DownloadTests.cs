using System.Net.Http;
using AlreVik.Desktop.Models;
using AlreVik.Desktop.Services;
using AlreVik.Stubs;
using Xunit;

namespace AlreVik.Desktop.Tests;

/// <summary>
/// Downloads through UpdateService and its LargeFileHttpClient against the stand-in file server.
/// </summary>
public class DownloadTests
{
    private readonly byte[] _content = new byte[3 * 1024 * 1024];

    public DownloadTests() => new Random(1).NextBytes(_content);

    private StubGameServer ServeContent()
    {
        var server = TestEnvironment.StartServer(out var data);
        File.WriteAllBytes(Path.Combine(data, "files", "client.zip"), _content);
        return server;
    }

    [Fact]
    public async Task DownloadsWholeFileWithProgress()
    {
        using var server = ServeContent();
        using var updates = new UpdateService(new LauncherSettings());
        var reports = new List<DownloadProgressEventArgs>();

        var bytes = await updates.DownloadFileAsync($"{server.BaseUrl}/files/client.zip", new SyncProgress(reports.Add));

        Assert.Equal(_content, bytes);
        Assert.Equal(_content.Length, reports[^1].BytesReceived);
        Assert.Equal(_content.Length, reports[^1].TotalBytesToReceive);
        Assert.Equal(1, reports[^1].RetryAttempt);
    }

    [Fact]
    public async Task DroppedConnectionResumesWithRange()
    {
        using var server = ServeContent();
        server.DropAfterBytes = 1024 * 1024;
        using var updates = new UpdateService(new LauncherSettings());
        var retries = new List<RetryAttemptEventArgs>();
        updates.RetryAttempt += (s, e) => retries.Add(e);
        var reports = new List<DownloadProgressEventArgs>();

        var bytes = await updates.DownloadFileAsync($"{server.BaseUrl}/files/client.zip", new SyncProgress(reports.Add));

        Assert.Equal(_content, bytes);
        var retry = Assert.Single(retries);
        Assert.Equal((1, 3), (retry.AttemptNumber, retry.MaxAttempts));
        Assert.True(retry.ResumePosition > 0);
        Assert.Equal($"GET bytes={retry.ResumePosition}-", server.FileRequests[1]);
        Assert.Equal(retry.ResumePosition, reports[^1].ResumedFromPosition);
        Assert.Equal(2, reports[^1].RetryAttempt);
    }

    [Fact]
    public async Task RetryStartsOverWhenRangeIsNotHonoured()
    {
        using var server = ServeContent();
        server.DropAfterBytes = 1024 * 1024;
        server.IgnoreRange = true;
        using var updates = new UpdateService(new LauncherSettings());
        var retries = 0;
        updates.RetryAttempt += (s, e) => retries++;
        var reports = new List<DownloadProgressEventArgs>();

        var bytes = await updates.DownloadFileAsync($"{server.BaseUrl}/files/client.zip", new SyncProgress(reports.Add));

        Assert.Equal(_content, bytes);
        Assert.Equal(1, retries);
        Assert.Equal(0, reports[^1].ResumedFromPosition);
    }

    [Fact]
    public async Task NotFoundFailsAtOnceWithoutRetries()
    {
        using var server = ServeContent();
        using var updates = new UpdateService(new LauncherSettings());
        var retries = 0;
        updates.RetryAttempt += (s, e) => retries++;

        var error = await Assert.ThrowsAsync<HttpRequestException>(() => updates.DownloadFileAsync($"{server.BaseUrl}/files/missing.zip"));

        Assert.Equal(System.Net.HttpStatusCode.NotFound, error.StatusCode);
        Assert.Equal(0, retries);
        Assert.Single(server.FileRequests);
    }

    private sealed class SyncProgress(Action<DownloadProgressEventArgs> report) : IProgress<DownloadProgressEventArgs>
    {
        public void Report(DownloadProgressEventArgs value) => report(value);
    }
}
