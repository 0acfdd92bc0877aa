/*
 * Runs cleanup and translation through the device's Api against the server from StandIn, with
 * faults set per signed-in email through SetCleanupFault, and checks both the results and what the
 * diagnostic support snapshot records. The tests cover dictionary terms feeding CleanupOptions,
 * hedged requests, recovery of a lost answer after a health prewarm, error codes surfaced as
 * FendaniaApiException, and HistoryReclean re-running cleanup on stored history rows.
 */
using Fendania.Core.Localization;
using Fendania.Core.Net;
using Fendania.Core.Session;
using Fendania.Core.Storage;
using Fendania.Core.Sync;
using Fendania.Core.Text;
using Fendania.Stubs;

namespace Fendania.Core.Tests.History;

public class CleanupTests
{
    [Fact]
    public async Task DictionaryTermsReachTheHedgedCleanupAsAppCoordinatorSendsIt()
    {
        using var device = await TestDevice.CreateAsync();
        var email = await device.SignInAsync();
        var server = await StandIn.ServerAsync();
        var settings = new AppSettingsStore(device.Credentials);
        var dictionary = new DictionaryStore(device.Credentials);
        // Add trims the term and refuses a case-insensitive duplicate, and a new store for the
        // same owner reads the term back.
        Assert.True(dictionary.Add(" Fendania "));
        Assert.False(dictionary.Add("fendania"));
        Assert.Equal(new[] { "Fendania" }, new DictionaryStore(device.Credentials).ActiveTerms);
        // The first attempt stalls, so with hedging on the second attempt supplies the answer and
        // the log records hedge_winner "hedge".
        server.SetCleanupFault(email, CleanupFault.StallFirstAttempt);

        var options = CleanupOptions.Build(settings, dictionary);
        var cleanup = await device.Api.CleanupAsync("um i use fendania  daily", options, null, true, TimeSpan.FromMilliseconds(100));
        var translated = await device.Api.TranslateAsync("bonjour", "Japanese", options, null, true);

        Assert.Equal(("I use Fendania daily.", "stand-in-cleanup"), (cleanup.Text, cleanup.Engine));
        Assert.Equal(("[Japanese] Bonjour.", "stand-in-translate"), (translated.Text, translated.Engine));
        var snapshot = device.Logger.ExportSupportSnapshot().Json;
        Assert.Contains("\"hedge_winner\":\"hedge\"", snapshot);
        Assert.Contains("\"mode\":\"translate\"", snapshot);
        Assert.Contains("\"mode\":\"cleanup\"", snapshot);

        // Dictionary terms are kept per owner: the other owner sees none and cannot remove the
        // term, and back under the first owner Remove matches it case-insensitively.
        device.Credentials.ActiveOwner = "other@example.com";
        dictionary.ReloadForOwner(device.Credentials.ActiveOwner);
        Assert.Empty(dictionary.ActiveTerms);
        Assert.False(dictionary.Remove("Fendania"));
        dictionary.ReloadForOwner(email);
        Assert.True(dictionary.Remove("FENDANIA"));
        Assert.Empty(dictionary.ActiveTerms);
    }

    [Fact]
    public async Task ALostAnswerIsLookedUpOnlyUnderTheRecoveryVersionTheHealthAnswerSelected()
    {
        using var device = await TestDevice.CreateAsync();
        var email = await device.SignInAsync();
        (await StandIn.ServerAsync()).SetCleanupFault(email, CleanupFault.LoseResponse);

        // The first answer is lost in transit and surfaces as HttpRequestException. After
        // PrewarmHealthAsync the same text returns the cleaned result, and the log records
        // recovery_version "2".
        await Assert.ThrowsAsync<HttpRequestException>(() => device.Api.CleanupAsync("lost in transit"));
        await device.Api.PrewarmHealthAsync();
        Assert.Equal("Lost in transit.", (await device.Api.CleanupAsync("lost in transit")).Text);
        Assert.Equal("[German] Lost.", (await device.Api.TranslateAsync("lost", "German")).Text);
        Assert.Contains("\"recovery_version\":\"2\"", device.Logger.ExportSupportSnapshot().Json);
    }

    [Fact]
    public async Task CleanupFailuresSurfaceAsApiErrors()
    {
        using var device = await TestDevice.CreateAsync();
        // Without a session the call fails with 401 sign_in_required before any server fault
        // applies. A ServerError fault surfaces as 500 cleanup_unavailable and logs
        // cleanup_request_error.
        var signedOut = await Assert.ThrowsAsync<FendaniaApiException>(() => device.Api.CleanupAsync("hello"));
        Assert.Equal((401, "sign_in_required"), (signedOut.StatusCode, signedOut.ErrorCode));

        var email = await device.SignInAsync();
        (await StandIn.ServerAsync()).SetCleanupFault(email, CleanupFault.ServerError);
        var error = await Assert.ThrowsAsync<FendaniaApiException>(() => device.Api.TranslateAsync("hello", "French", useHedge: true));
        Assert.Equal((500, "cleanup_unavailable"), (error.StatusCode, error.ErrorCode));
        Assert.Contains("cleanup_request_error", device.Logger.ExportSupportSnapshot().Json);
    }

    [Fact]
    public async Task RedoCleanupReplacesTheCleanTextOfDictationRowsOnly()
    {
        using var device = await TestDevice.CreateAsync();
        var email = await device.SignInAsync();
        var history = new HistoryStore(device.Credentials);
        var dictionary = new DictionaryStore(device.Credentials);
        dictionary.Add("Fendania");
        var settings = new AppSettingsStore(device.Credentials);
        // Options come from a factory, so each run uses the current settings and dictionary.
        var reclean = new HistoryReclean(device.Api, history, () => CleanupOptions.Build(settings, dictionary));
        var running = new List<(string Id, bool Running)>();
        reclean.RunningChanged += (_, id) => running.Add((id, reclean.IsRunning(id)));
        history.Record(new HistoryEntry("d", 3, "uh try fendania", "uh try fendania", 900, Failure: "cleanup"), true);
        history.Record(new HistoryEntry("t", 2, "hola", "[English] Hello", 900, Translated: true, Original: "hola"), true);
        history.Record(new HistoryEntry("c", 1, "half", "", 900, Cancelled: true), true);

        // Ids match case-insensitively ("D" finds "d"). A success replaces Clean, clears Failure
        // and raises RunningChanged twice, reading running then not running.
        Assert.True(await reclean.RunAsync("D"));
        Assert.True(history.Get("d") is { Clean: "Try Fendania.", Failure: null });
        Assert.Equal(new[] { ("d", true), ("d", false) }, running);
        // Translated and cancelled rows are refused, and the translated row keeps its text.
        Assert.False(await reclean.RunAsync("t"));
        Assert.False(await reclean.RunAsync("c"));
        Assert.Equal("[English] Hello", history.Get("t")!.Clean);

        (await StandIn.ServerAsync()).SetCleanupFault(email, CleanupFault.ServerError);
        history.UpdateClean("d", email, "kept");
        // When the server fails, RunAsync returns false and the clean text set by UpdateClean is
        // left as it was.
        Assert.False(await reclean.RunAsync("d"));
        Assert.Equal("kept", history.Get("d")!.Clean);
    }
}
