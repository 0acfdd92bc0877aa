// Stand-in for the Fendania API's health, cleanup and translation endpoints, and the lookup of an
// answer lost on the way back (recovery v2). No language model serves here: cleanup tidies the text it
// gets (fillers dropped, spaces collapsed, dictionary spellings, capital and final stop) and translation
// marks that tidied text with its target; the words of each text go to the account's week. A test can
// switch faults on for its own account.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Fendania.Core.Billing;

namespace Fendania.Stubs;

/// <summary>What the cleanup and translate endpoints do wrong for one account.</summary>
public enum CleanupFault
{
    None,
    /// <summary>Answers 500.</summary>
    ServerError,
    /// <summary>Works (keeping the answer for a v2 lookup), then drops the connection.</summary>
    LoseResponse,
    /// <summary>The first attempt of a request id stalls; a later attempt (the hedge) answers.</summary>
    StallFirstAttempt,
}

public sealed partial class StubServer
{
    private static readonly HashSet<string> Fillers = new(StringComparer.OrdinalIgnoreCase) { "um", "uh", "erm", "嗯", "呃" };

    private readonly ConcurrentDictionary<string, CleanupFault> _cleanupFaults = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, (string Account, JsonObject Answer)> _keptAnswers = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, int> _attempts = new(StringComparer.Ordinal);

    public void SetCleanupFault(string email, CleanupFault fault) => _cleanupFaults[email.Trim().ToLowerInvariant()] = fault;

    partial void MapCleanup(WebApplication app)
    {
        app.MapGet("/v1/health", () => Results.Json(new { ok = true, cleanup_recovery_v2 = true }));
        app.MapPost("/v1/cleanup", (HttpRequest request) => AnswerTextJobAsync(request, translate: false));
        app.MapPost("/v1/translate", (HttpRequest request) => AnswerTextJobAsync(request, translate: true));
        app.MapGet("/v1/cleanup/{requestId}", (HttpRequest request, string requestId) => LookupTextJob(request, requestId));
        app.MapGet("/v1/translate/{requestId}", (HttpRequest request, string requestId) => LookupTextJob(request, requestId));
    }

    private async Task<IResult> AnswerTextJobAsync(HttpRequest request, bool translate)
    {
        var clock = Stopwatch.StartNew();
        var body = await ReadJsonAsync(request).ConfigureAwait(false);
        if (AccountOf(request) is not { } account)
        {
            return Error(401, "unauthorized");
        }
        if (IsOverQuota(account))
        {
            return Error(402, "quota_exceeded");
        }
        var text = body["text"]?.GetValue<string>()?.Trim();
        var target = body["target"]?.GetValue<string>()?.Trim();
        if (string.IsNullOrEmpty(text) || (translate && string.IsNullOrEmpty(target)))
        {
            return Error(400, "invalid_request");
        }

        var fault = _cleanupFaults.GetValueOrDefault(account);
        var requestId = request.Headers["X-Request-Id"].ToString();
        if (fault == CleanupFault.ServerError)
        {
            return Error(500, "cleanup_unavailable");
        }
        if (fault == CleanupFault.StallFirstAttempt && _attempts.AddOrUpdate(requestId, 1, (_, n) => n + 1) == 1)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(20), request.HttpContext.RequestAborted).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return Results.Empty;
            }
        }

        var terms = body["options"]?["dictionary"] is JsonArray list
            ? list.Select(t => t?.GetValue<string>()).OfType<string>().ToList()
            : [];
        var tidy = Tidy(text, terms);
        var answer = new JsonObject
        {
            ["text"] = translate ? $"[{target}] {tidy}" : tidy,
            ["engine"] = translate ? "stand-in-translate" : "stand-in-cleanup",
            ["server_ms"] = (int)clock.ElapsedMilliseconds,
        };
        lock (_billingGate)
        {
            BillingOf(account).WordsUsed += WordCounter.CountWords(text);
        }
        if (request.Headers["X-Fendania-Recovery"].ToString() == "2" && requestId.Length > 0)
        {
            _keptAnswers[requestId] = (account, answer);
        }
        if (fault == CleanupFault.LoseResponse)
        {
            request.HttpContext.Abort();
            return Results.Empty;
        }
        return Results.Json(answer);
    }

    private IResult LookupTextJob(HttpRequest request, string requestId)
    {
        if (AccountOf(request) is not { } account)
        {
            return Error(401, "unauthorized");
        }
        // Only recovery v2 keeps answers, and a lookup must carry the version its request was sent with.
        return request.Headers["X-Fendania-Recovery"].ToString() == "2"
               && _keptAnswers.TryGetValue(requestId, out var kept) && kept.Account == account
            ? Results.Json(kept.Answer)
            : Error(404, "not_found");
    }

    private static string Tidy(string text, IReadOnlyList<string> terms)
    {
        var tidy = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Where(word => !Fillers.Contains(word.Trim(',', '.', '，', '。'))));
        foreach (var term in terms)
        {
            tidy = Regex.Replace(tidy, $@"(?<!\w){Regex.Escape(term)}(?!\w)", term, RegexOptions.IgnoreCase);
        }
        if (tidy.Length == 0)
        {
            return tidy;
        }
        tidy = char.ToUpperInvariant(tidy[0]) + tidy[1..];
        var last = tidy[^1];
        return char.IsLetterOrDigit(last) ? tidy + (last >= 0x3000 ? "。" : ".") : tidy;
    }
}
