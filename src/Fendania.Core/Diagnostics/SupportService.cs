using System.Text.Json;
using System.Text.Json.Nodes;
using Fendania.Core.Net;

namespace Fendania.Core.Diagnostics;

/// <summary>
/// Sends a support report: the app's version and build with the support snapshot of recent
/// diagnostics (<see cref="DiagnosticLogger.ExportSupportSnapshot"/>, which holds no user text).
/// </summary>
public sealed class SupportService
{
    private readonly FendaniaApiClient _apiClient;
    private readonly DiagnosticLogger _logger;

    public SupportService(FendaniaApiClient apiClient, DiagnosticLogger logger)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>Sends the report and returns the id the server gave it (null when it gave none).</summary>
    public async Task<string?> SendReportAsync(CancellationToken cancellationToken = default)
    {
        // The snapshot is taken for the current build. Its JSON is parsed here so the report
        // carries it as a nested object rather than as a quoted string.
        var snapshot = _logger.ExportSupportSnapshot(_logger.Build);
        var body = new JsonObject
        {
            ["platform"] = "windows",
            ["version"] = _logger.Version,
            ["build"] = _logger.Build,
            ["diagnostics"] = JsonNode.Parse(snapshot.Json),
        };
        using var result = await _apiClient
            .SendPersonalJsonAsync("v1/support/report", HttpMethod.Post, body.ToJsonString(), cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        // Only a string reportId is returned; a missing, numeric or null id gives null. The id is
        // read before the response document is disposed.
        return result.RootElement.TryGetProperty("reportId", out var id) && id.ValueKind == JsonValueKind.String
            ? id.GetString()
            : null;
    }
}
