// Stand-in for the Fendania API server (api.fendania.app), for runs and tests off the real
// service. It binds 127.0.0.1 only and keeps everything in memory. Each area's endpoints live
// in their own file as a partial Map* method; billing always answers unpaid unless a test's own
// call changes a plan.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fendania.Stubs;

public sealed partial class StubServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly object _gate = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _sessions = new(StringComparer.Ordinal);

    private StubServer(WebApplication app)
    {
        _app = app;
    }

    /// <summary>The address the client is pointed at (FENDANIA_API_BASE_URL).</summary>
    public Uri BaseUri { get; private set; } = null!;

    /// <summary>Starts the stand-in on 127.0.0.1; port 0 takes a free port.</summary>
    public static async Task<StubServer> StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        app.UseWebSockets();
        var server = new StubServer(app);
        server.MapAuth(app);
        server.MapBilling(app);
        server.MapCleanup(app);
        server.MapSync(app);
        server.MapSpeech(app);
        server.MapUpdates(app);
        server.MapUploads(app);
        server.MapPrivacy(app);
        await app.StartAsync().ConfigureAwait(false);
        var address = app.Urls.First();
        server.BaseUri = new Uri(address.EndsWith('/') ? address : address + "/");
        return server;
    }

    partial void MapAuth(WebApplication app);
    partial void MapBilling(WebApplication app);
    partial void MapCleanup(WebApplication app);
    partial void MapSync(WebApplication app);
    partial void MapSpeech(WebApplication app);
    partial void MapUpdates(WebApplication app);
    partial void MapUploads(WebApplication app);
    partial void MapPrivacy(WebApplication app);

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync().ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
    }

    internal static IResult Error(int status, string error, object? extra = null)
    {
        var body = extra is null ? new JsonObject() : JsonSerializer.SerializeToNode(extra)!.AsObject();
        body["error"] = error;
        return Results.Json(body, statusCode: status);
    }

    internal static async Task<JsonObject> ReadJsonAsync(HttpRequest request)
    {
        try
        {
            return await JsonSerializer.DeserializeAsync<JsonObject>(request.Body).ConfigureAwait(false) ?? new JsonObject();
        }
        catch (JsonException)
        {
            return new JsonObject();
        }
    }

    /// <summary>The account a bearer token was issued for, or null (see StubServer.Auth.cs).</summary>
    internal string? AccountOf(HttpRequest request) =>
        BearerToken(request) is { } token && _sessions.TryGetValue(token, out var account) ? account : null;

    internal static string? BearerToken(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..].Trim() : null;
    }
}
