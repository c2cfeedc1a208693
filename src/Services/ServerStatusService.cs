using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using AlreVik.Desktop.Models;

namespace AlreVik.Desktop.Services;

/// <summary>
/// Reads the game server's status, online count, open lots and lot images over HTTP and JSON.
/// The base address comes from the ALREVIK_SERVER_URL environment variable.
/// </summary>
public class ServerStatusService
{
    private const string DEFAULT_SERVER_URL = "https://api.xenovia.example";

    /// <summary>
    /// Shared by every instance, so the views and the sidebar reuse one connection pool.
    /// </summary>
    private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
    private readonly string _baseUrl;

    public ServerStatusService()
    {
        var configured = Environment.GetEnvironmentVariable("ALREVIK_SERVER_URL");
        _baseUrl = (string.IsNullOrWhiteSpace(configured) ? DEFAULT_SERVER_URL : configured).TrimEnd('/');
    }

    /// <summary>
    /// Online when the server answers and reports "online"; Issues when it answers with an error
    /// status or reports anything else; Offline when it cannot be reached.
    /// </summary>
    public async Task<ServerStatus> CheckServerStatusAsync()
    {
        try
        {
            using var response = await _httpClient.GetAsync($"{_baseUrl}/api/status");
            if (!response.IsSuccessStatusCode)
                return ServerStatus.Issues;

            var status = await response.Content.ReadFromJsonAsync<StatusResponse>(_jsonOptions);
            return string.Equals(status?.Status, "online", StringComparison.OrdinalIgnoreCase)
                ? ServerStatus.Online
                : ServerStatus.Issues;
        }
        catch (HttpRequestException ex) when (ex.StatusCode == null)
        {
            return ServerStatus.Offline;
        }
        catch (TaskCanceledException)
        {
            return ServerStatus.Offline;
        }
        catch (JsonException)
        {
            return ServerStatus.Issues;
        }
    }

    /// <summary>
    /// The players online, or -1 when the lookup fails.
    /// </summary>
    public async Task<int> GetOnlinePlayerCountAsync()
    {
        try
        {
            var online = await _httpClient.GetFromJsonAsync<OnlineResponse>($"{_baseUrl}/api/online", _jsonOptions);
            return online?.Count ?? -1;
        }
        catch (Exception)
        {
            return -1;
        }
    }

    /// <summary>
    /// The open lots. Throws when the server cannot be read.
    /// </summary>
    public async Task<List<LotData>> GetOpenLotsAsync()
    {
        var lots = await _httpClient.GetFromJsonAsync<List<LotData>>($"{_baseUrl}/api/lots", _jsonOptions);
        return lots ?? new List<LotData>();
    }

    /// <summary>
    /// The lot's image bytes, or null when it has none or the server cannot be read.
    /// </summary>
    public async Task<byte[]?> GetLotImageDataAsync(string lotId)
    {
        try
        {
            using var response = await _httpClient.GetAsync($"{_baseUrl}/api/lots/{Uri.EscapeDataString(lotId)}/image");
            return response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync() : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private class StatusResponse
    {
        public string? Status { get; set; }
    }

    private class OnlineResponse
    {
        public int Count { get; set; }
    }
}
