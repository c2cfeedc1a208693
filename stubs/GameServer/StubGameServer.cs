// STAND-IN: replaces the game server and the download server, which are not part of this project.
// It serves the API that ServerStatusService reads, from a data folder that the tester edits:
//   GET /api/status             -> data/status.json as it is, e.g. {"status":"online"}
//   GET /api/online             -> {"count":N}, N the sum of the players in data/lots.json
//   GET /api/lots               -> data/lots.json, e.g. [{"name":"Club","id":"1001","playerCount":4}]
//   GET /api/lots/{id}/image    -> data/images/{id}.png, or 404
//   GET|HEAD /files/{name}      -> data/files/{name}, with Accept-Ranges and HTTP Range requests
// Options for trying the downloader: DropAfterBytes cuts the first whole-file answer for each file
// after that many bytes; IgnoreRange answers 200 with the whole file to every Range request;
// BytesPerSecond slows file answers down.
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlreVik.Stubs;

public class StubGameServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _dataFolder;
    private readonly HashSet<string> _droppedFiles = new();
    private readonly CancellationTokenSource _stop = new();

    public StubGameServer(string dataFolder, int port)
    {
        _dataFolder = Path.GetFullPath(dataFolder);
        Port = port;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public int Port { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}";
    public long DropAfterBytes { get; set; }
    public bool IgnoreRange { get; set; }
    public int BytesPerSecond { get; set; }

    /// <summary>
    /// Every request for a file, as "METHOD range-or-dash", for checking what a client asked.
    /// </summary>
    public List<string> FileRequests { get; } = new();

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                return;
            }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath);
        var response = context.Response;
        try
        {
            if (path == "/api/status")
                await WriteFileAsync(response, Path.Combine(_dataFolder, "status.json"), "application/json");
            else if (path == "/api/online")
                await WriteJsonAsync(response, $"{{\"count\":{ReadLots().Sum(lot => lot?["playerCount"]?.GetValue<int>() ?? 0)}}}");
            else if (path == "/api/lots")
                await WriteFileAsync(response, Path.Combine(_dataFolder, "lots.json"), "application/json");
            else if (path.StartsWith("/api/lots/") && path.EndsWith("/image"))
                await WriteFileAsync(response, Path.Combine(_dataFolder, "images", Path.GetFileName(path[10..^6]) + ".png"), "image/png");
            else if (path.StartsWith("/files/"))
                await ServeDownloadAsync(context, Path.Combine(_dataFolder, "files", Path.GetFileName(path)));
            else
                response.StatusCode = 404;
            response.Close();
        }
        catch (Exception)
        {
            response.Abort();
        }
    }

    private JsonArray ReadLots()
    {
        return JsonNode.Parse(File.ReadAllText(Path.Combine(_dataFolder, "lots.json"))) as JsonArray ?? new JsonArray();
    }

    private static async Task WriteJsonAsync(HttpListenerResponse response, string json)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(json);
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }

    private static async Task WriteFileAsync(HttpListenerResponse response, string file, string contentType)
    {
        if (!File.Exists(file))
        {
            response.StatusCode = 404;
            return;
        }
        var bytes = await File.ReadAllBytesAsync(file);
        response.ContentType = contentType;
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }

    private async Task ServeDownloadAsync(HttpListenerContext context, string file)
    {
        var request = context.Request;
        var response = context.Response;
        var rangeHeader = request.Headers["Range"];
        lock (FileRequests) FileRequests.Add($"{request.HttpMethod} {rangeHeader ?? "-"}");

        if (!File.Exists(file))
        {
            response.StatusCode = 404;
            return;
        }

        var length = new FileInfo(file).Length;
        long start = 0, end = length - 1;
        response.AddHeader("Accept-Ranges", IgnoreRange ? "none" : "bytes");
        response.ContentType = "application/zip";
        var range = rangeHeader != null && rangeHeader.StartsWith("bytes=") ? rangeHeader[6..].Split('-') : null;
        if (!IgnoreRange && range != null && long.TryParse(range[0], out start) && start < length)
        {
            if (long.TryParse(range[1], out var last))
                end = Math.Min(last, length - 1);
            response.StatusCode = 206;
            response.AddHeader("Content-Range", $"bytes {start}-{end}/{length}");
        }
        else
        {
            start = 0;
        }
        response.ContentLength64 = end - start + 1;
        if (request.HttpMethod == "HEAD")
            return;

        bool drop;
        lock (_droppedFiles) drop = DropAfterBytes > 0 && start == 0 && _droppedFiles.Add(file);

        await using var source = File.OpenRead(file);
        source.Position = start;
        var buffer = new byte[BytesPerSecond > 0 ? Math.Max(1, BytesPerSecond / 10) : 65536];
        long sent = 0;
        int read;
        while (sent < end - start + 1 && (read = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, end - start + 1 - sent)))) > 0)
        {
            if (drop && sent + read > DropAfterBytes)
            {
                await response.OutputStream.WriteAsync(buffer.AsMemory(0, (int)(DropAfterBytes - sent)));
                await response.OutputStream.FlushAsync();
                response.Abort();
                return;
            }
            await response.OutputStream.WriteAsync(buffer.AsMemory(0, read));
            sent += read;
            if (BytesPerSecond > 0)
                await Task.Delay(100);
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        try { _listener.Stop(); } catch (Exception) { }
        _listener.Close();
    }
}
