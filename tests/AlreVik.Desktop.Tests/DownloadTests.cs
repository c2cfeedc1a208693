using AlreVik.Desktop.Models;
using AlreVik.Desktop.Services;
using Xunit;

namespace AlreVik.Desktop.Tests;

public class DownloadTests
{
    [Fact]
    public async Task DownloadsWholeFileWithProgress()
    {
        using var server = TestEnvironment.StartServer(out var data);
        var content = new byte[3 * 1024 * 1024];
        new Random(1).NextBytes(content);
        File.WriteAllBytes(Path.Combine(data, "files", "big.zip"), content);

        using var client = new LargeFileHttpClient();
        var reports = new List<DownloadProgressEventArgs>();
        var bytes = await client.DownloadBytesAsync($"{server.BaseUrl}/files/big.zip", new SyncProgress(reports.Add));

        Assert.Equal(content, bytes);
        Assert.Equal(content.Length, reports[^1].BytesReceived);
        Assert.Equal(content.Length, reports[^1].TotalBytesToReceive);
    }

    private sealed class SyncProgress(Action<DownloadProgressEventArgs> report) : IProgress<DownloadProgressEventArgs>
    {
        public void Report(DownloadProgressEventArgs value) => report(value);
    }
}
