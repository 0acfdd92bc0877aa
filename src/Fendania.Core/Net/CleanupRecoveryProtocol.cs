/*
 * Tracks which cleanup recovery version ("1" or "2") to use, based on a health response, and
 * copies the version fixed on a POST request's header onto its follow-up lookup request.
 * ObserveHealth replaces the selection on every call, and Version reads it, both under the same
 * lock. ReadFrozenVersion and ApplyLookupVersion read only request headers, so a lookup keeps its
 * POST's version even if a later health check changes the selection.
 */
using System.Net.Http;
using System.Text.Json;

namespace Fendania.Core.Net;

/// <summary>
/// Payload-only recovery v2 selection. No process-global state is read.
/// </summary>
public sealed class CleanupRecoveryProtocol
{
    public const string HeaderName = "X-Fendania-Recovery";
    private readonly object _gate = new();
    private string _selectedVersion = "1";

    public string Version
    {
        get { lock (_gate) { return _selectedVersion; } }
    }

    public void ObserveHealth(string jsonBody, int statusCode)
    {
        // Stays "1" for a non-200 status, a blank body, a non-object root, a missing flag, or a
        // flag that is not JSON true (the string "true" fails).
        var next = "1";
        if (statusCode == 200 && !string.IsNullOrWhiteSpace(jsonBody))
        {
            try
            {
                using var document = JsonDocument.Parse(jsonBody);
                if (document.RootElement.ValueKind == JsonValueKind.Object &&
                    document.RootElement.TryGetProperty("cleanup_recovery_v2", out var value) &&
                    value.ValueKind == JsonValueKind.True)
                {
                    next = "2";
                }
            }
            catch (JsonException)
            {
                next = "1";
            }
        }

        lock (_gate) { _selectedVersion = next; }
    }

    public static string ReadFrozenVersion(HttpRequestMessage postRequest)
    {
        ArgumentNullException.ThrowIfNull(postRequest);
        // Only the first header value counts, and it must be exactly "2"; absent, empty or
        // anything else yields "1".
        return postRequest.Headers.TryGetValues(HeaderName, out var values) &&
               string.Equals(values.FirstOrDefault(), "2", StringComparison.Ordinal)
            ? "2"
            : "1";
    }

    public static void ApplyLookupVersion(HttpRequestMessage postRequest, HttpRequestMessage lookupRequest)
    {
        ArgumentNullException.ThrowIfNull(postRequest);
        ArgumentNullException.ThrowIfNull(lookupRequest);
        var version = ReadFrozenVersion(postRequest);
        // Removing first keeps an older header value from staying on the request next to the new
        // one.
        lookupRequest.Headers.Remove(HeaderName);
        lookupRequest.Headers.TryAddWithoutValidation(HeaderName, version);
    }
}
