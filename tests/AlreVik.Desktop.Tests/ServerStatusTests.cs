/*
 * Checks what the status service reports when ALREVIK_SERVER_URL points at a local test server,
 * and what the sidebar's background manager writes into its text blocks. Each test starts its own
 * server on a new data folder, then rewrites status.json, lots.json or the images folder to shape
 * the answers. The variable is set before each service is built, and the assembly runs tests one
 * at a time because they share it.
 */
using AlreVik.Desktop.Services;
using AlreVik.Desktop.Services.UI;
using Avalonia.Controls;
using Ellipse = Avalonia.Controls.Shapes.Ellipse;
using Avalonia.Headless.XUnit;
using Xunit;

namespace AlreVik.Desktop.Tests;

/// <summary>
/// ServerStatusService and the sidebar's background services against the stand-in game server.
/// </summary>
public class ServerStatusTests
{
    /// <summary>
    /// Sets the process-wide server URL, then builds the service, so the service is created after
    /// the variable holds this test's server address.
    /// </summary>
    private static ServerStatusService ServiceFor(string baseUrl)
    {
        Environment.SetEnvironmentVariable("ALREVIK_SERVER_URL", baseUrl);
        return new ServerStatusService();
    }

    [Fact]
    public async Task OnlineServerGivesStatusCountLotsAndImages()
    {
        using var server = TestEnvironment.StartServer(out var data);
        File.WriteAllText(Path.Combine(data, "lots.json"),
            "[{\"name\":\"Club\",\"id\":\"7\",\"playerCount\":4},{\"name\":\"Cafe\",\"id\":\"8\",\"playerCount\":2}]");
        File.WriteAllBytes(Path.Combine(data, "images", "7.png"), new byte[] { 137, 80, 78, 71 });
        var service = ServiceFor(server.BaseUrl);

        Assert.Equal(ServerStatus.Online, await service.CheckServerStatusAsync());
        // The count is the sum of playerCount over lots.json: 4 + 2 = 6.
        Assert.Equal(6, await service.GetOnlinePlayerCountAsync());
        var lots = await service.GetOpenLotsAsync();
        Assert.Equal(new[] { ("Club", "7", 4), ("Cafe", "8", 2) }, lots.Select(lot => (lot.Name, lot.Id, lot.PlayerCount)));
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, await service.GetLotImageDataAsync("7"));
        // Lot 8 has no images/8.png, so its image data comes back null instead of throwing.
        Assert.Null(await service.GetLotImageDataAsync("8"));
    }

    [Fact]
    public async Task ReportedTroubleOrAnErrorAnswerIsIssues()
    {
        using var server = TestEnvironment.StartServer(out var data);
        var service = ServiceFor(server.BaseUrl);

        File.WriteAllText(Path.Combine(data, "status.json"), "{\"status\":\"maintenance\"}");
        Assert.Equal(ServerStatus.Issues, await service.CheckServerStatusAsync());

        // With status.json removed, the status request no longer returns a normal answer, and that
        // also counts as Issues.
        File.Delete(Path.Combine(data, "status.json"));
        Assert.Equal(ServerStatus.Issues, await service.CheckServerStatusAsync());
    }

    [Fact]
    public async Task UnreachableServerIsOfflineWithFailedCountAndLots()
    {
        // No using here: the server is disposed by hand before any call, so the service targets a
        // port nothing listens on.
        var server = TestEnvironment.StartServer(out _);
        var service = ServiceFor(server.BaseUrl);
        server.Dispose();

        Assert.Equal(ServerStatus.Offline, await service.CheckServerStatusAsync());
        // A failed count comes back as a negative number, while GetOpenLotsAsync throws instead.
        Assert.True(await service.GetOnlinePlayerCountAsync() < 0);
        await Assert.ThrowsAnyAsync<Exception>(() => service.GetOpenLotsAsync());
    }

    [Fact]
    public async Task NoLotsGivesEmptyList()
    {
        using var server = TestEnvironment.StartServer(out _);

        // StartServer writes "[]" as the default lots.json.
        Assert.Empty(await ServiceFor(server.BaseUrl).GetOpenLotsAsync());
    }

    [AvaloniaFact]
    public async Task SidebarShowsStatusCountAndXenoviaClock()
    {
        using var server = TestEnvironment.StartServer(out var data);
        File.WriteAllText(Path.Combine(data, "lots.json"), "[{\"name\":\"Club\",\"id\":\"7\",\"playerCount\":5}]");
        using var background = new BackgroundServicesManager(ServiceFor(server.BaseUrl));
        TextBlock status = new(), sims = new(), clock = new();
        background.InitializeUIReferences(status, sims, clock, new Ellipse());

        background.StartAllServices();
        await background.RefreshServerStatusAsync();
        // Gives the services started above time to fill in the clock text before it is checked.
        await Task.Delay(1500);

        Assert.Equal("Online", status.Text);
        Assert.Equal("Sims Online: 5", sims.Text);
        Assert.Matches(@"^Time in Xenovia: \d{1,2}:\d\d [AP]M$", clock.Text);

        // Stopping the server partway through shows how the same labels change after a failed
        // refresh.
        server.Dispose();
        await background.RefreshServerStatusAsync();
        Assert.Equal("Offline", status.Text);
        Assert.Equal("Sims Online: Error", sims.Text);
    }
}
