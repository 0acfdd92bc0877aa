using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Fendania.Core.Diagnostics;

namespace Fendania.Core.Net;

/// <summary>
/// Cleanup and translation of a transcript. A request may be hedged (<see cref="HedgedHttpTransport"/>);
/// it carries the recovery version the last health answer selected (<see cref="CleanupRecoveryProtocol"/>),
/// and when its answer is lost on the way back, a lookup by request id with that frozen version fetches it.
/// </summary>
public sealed partial class FendaniaApiClient
{
    private readonly CleanupRecoveryProtocol _recovery = new();
    private readonly HedgedHttpTransport _hedgeTransport = new();

    /// <summary>Asks v1/health once: warms the connection and selects the cleanup recovery version.</summary>
    public async Task PrewarmHealthAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutSource.CancelAfter(TimeSpan.FromSeconds(10));
            using var response = await _http.GetAsync(new Uri(BaseUri, "v1/health"), timeoutSource.Token).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(timeoutSource.Token).ConfigureAwait(false);
            _recovery.ObserveHealth(body, (int)response.StatusCode);
        }
        catch (Exception ex)
        {
            _recovery.ObserveHealth(string.Empty, 0);
            Logger.Write("health prewarm failed: " + ex.GetType().Name);
        }
    }

    public Task<CleanupResponse> CleanupAsync(
        string text,
        IReadOnlyDictionary<string, object?>? options = null,
        string? traceId = null,
        bool useHedge = false,
        TimeSpan? hedgeDelay = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(text);
        var body = new Dictionary<string, object?> { ["text"] = text, ["options"] = options };
        return SendTextJobAsync("v1/cleanup", "cleanup", body, text.Length, traceId, useHedge, hedgeDelay, cancellationToken);
    }

    public Task<CleanupResponse> TranslateAsync(
        string text,
        string target,
        IReadOnlyDictionary<string, object?>? options = null,
        string? traceId = null,
        bool useHedge = false,
        TimeSpan? hedgeDelay = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentException.ThrowIfNullOrWhiteSpace(target);
        var body = new Dictionary<string, object?> { ["text"] = text, ["target"] = target, ["options"] = options };
        return SendTextJobAsync("v1/translate", "translate", body, text.Length, traceId, useHedge, hedgeDelay, cancellationToken);
    }

    private async Task<CleanupResponse> SendTextJobAsync(
        string path,
        string mode,
        Dictionary<string, object?> body,
        int inputChars,
        string? traceId,
        bool useHedge,
        TimeSpan? hedgeDelay,
        CancellationToken cancellationToken)
    {
        var token = Credentials.SessionToken;
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new FendaniaApiException(401, "sign_in_required");
        }

        traceId = DiagnosticFields.IsValidTraceId(traceId) ? traceId : Guid.NewGuid().ToString("N");
        var requestId = Guid.NewGuid().ToString("D");
        var version = _recovery.Version;
        using var post = new HttpRequestMessage(HttpMethod.Post, new Uri(BaseUri, path));
        post.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        post.Headers.TryAddWithoutValidation("X-Device-Id", Credentials.DeviceId);
        post.Headers.TryAddWithoutValidation("X-Request-Id", requestId);
        post.Headers.TryAddWithoutValidation(CleanupRecoveryProtocol.HeaderName, version);
        post.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        Logger.Event("cleanup_request_start", traceId, new Dictionary<string, object?>
        {
            ["mode"] = mode,
            ["input_chars"] = inputChars,
            ["recovery_version"] = version,
            ["hedge"] = useHedge,
        });

        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(DefaultTimeout);
        var clock = Stopwatch.StartNew();
        var status = 0;
        try
        {
            HttpResponseMessage response;
            HedgeReport report;
            try
            {
                if (useHedge)
                {
                    (response, report) = await _hedgeTransport.SendAsync(post, hedgeDelay ?? RequestHedge.DefaultDelay, timeoutSource.Token)
                        .ConfigureAwait(false);
                }
                else
                {
                    response = await _http.SendAsync(post, timeoutSource.Token).ConfigureAwait(false);
                    report = new HedgeReport(false, HedgeWinner.Primary, requestId,
                        RequestTimings.Zero with { TtfbMs = (int)clock.ElapsedMilliseconds });
                }
            }
            catch (HttpRequestException)
            {
                // The answer was lost on the way back: the server may still hold it under the request id.
                using var lookup = new HttpRequestMessage(HttpMethod.Get, new Uri(BaseUri, path + "/" + requestId));
                lookup.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                lookup.Headers.TryAddWithoutValidation("X-Device-Id", Credentials.DeviceId);
                CleanupRecoveryProtocol.ApplyLookupVersion(post, lookup);
                response = await _http.SendAsync(lookup, timeoutSource.Token).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    response.Dispose();
                    throw;
                }
                report = new HedgeReport(false, HedgeWinner.Primary, requestId, RequestTimings.Zero);
            }

            using (response)
            {
                status = (int)response.StatusCode;
                var text = await response.Content.ReadAsStringAsync(timeoutSource.Token).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw ToApiException(status, text);
                }

                using var document = JsonDocument.Parse(text);
                var root = document.RootElement;
                var result = new CleanupResponse(
                    root.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString()! : string.Empty,
                    root.TryGetProperty("engine", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString()! : mode,
                    root.TryGetProperty("server_ms", out var s) && s.TryGetInt32(out var serverMs) ? serverMs : 0,
                    (int)clock.ElapsedMilliseconds);
                var fields = report.ToLogFields();
                fields["mode"] = mode;
                fields["status"] = status;
                fields["client_ms"] = result.ClientMs;
                fields["server_ms"] = result.ServerMs;
                Logger.Event("cleanup_transport", traceId, fields);
                return result;
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            var timeout = new TimeoutException($"POST {path} timed out.");
            LogTextJobError(traceId, mode, status, timeout);
            throw timeout;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogTextJobError(traceId, mode, status, ex);
            throw;
        }
    }

    private void LogTextJobError(string? traceId, string mode, int status, Exception ex)
    {
        var fields = DiagnosticLogger.ErrorFields(ex);
        fields["mode"] = mode;
        fields["status"] = ex is FendaniaApiException api ? api.StatusCode : status;
        Logger.Event("cleanup_request_error", traceId, fields);
    }
}
