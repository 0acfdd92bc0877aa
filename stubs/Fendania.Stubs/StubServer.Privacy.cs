// Stand-in for the privacy and support endpoints of the Fendania API: the voice-text sharing
// consent per account, and support reports (version, build and the diagnostics snapshot).
using System.Text.Json.Nodes;

namespace Fendania.Stubs;

public sealed partial class StubServer
{
    private readonly Dictionary<string, bool> _voiceTextSharing = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<JsonObject>> _supportReports = new(StringComparer.Ordinal);

    /// <summary>The sharing consent the account last gave, or null when it never answered.</summary>
    public bool? VoiceTextSharingOf(string account)
    {
        lock (_gate) return _voiceTextSharing.TryGetValue(account, out var enabled) ? enabled : null;
    }

    /// <summary>The support reports the account sent, oldest first.</summary>
    public IReadOnlyList<JsonObject> SupportReportsOf(string account)
    {
        lock (_gate) return _supportReports.TryGetValue(account, out var reports) ? reports.ToList() : [];
    }

    partial void MapPrivacy(WebApplication app)
    {
        app.MapPost("/v1/privacy/voice-text-sharing", async (HttpRequest request) =>
        {
            var body = await ReadJsonAsync(request).ConfigureAwait(false);
            if (AccountOf(request) is not { } account)
            {
                return Error(401, "unauthorized");
            }
            if (body["enabled"] is not JsonValue value || !value.TryGetValue<bool>(out var enabled))
            {
                return Error(400, "invalid_request");
            }

            lock (_gate) _voiceTextSharing[account] = enabled;
            return Results.Json(new { enabled });
        });

        app.MapPost("/v1/support/report", async (HttpRequest request) =>
        {
            var body = await ReadJsonAsync(request).ConfigureAwait(false);
            if (AccountOf(request) is not { } account)
            {
                return Error(401, "unauthorized");
            }
            if (body["diagnostics"] is not JsonArray || Text(body["version"]) is not { Length: > 0 } || Text(body["build"]) is not { Length: > 0 })
            {
                return Error(400, "invalid_request");
            }

            var reportId = Guid.NewGuid().ToString("D");
            body["reportId"] = reportId;
            lock (_gate)
            {
                if (!_supportReports.TryGetValue(account, out var reports))
                {
                    _supportReports[account] = reports = [];
                }
                reports.Add(body);
            }
            return Results.Json(new { reportId });
        });
    }
}
