/*
 * Checks voice-text sharing consent and the support report against the server returned by
 * StandIn.ServerAsync. VoiceTextSharingService sets both the server flag and the AppSettingsStore
 * setting. UtteranceHistory.Record copies the setting read at record time into the entry's Shared
 * flag. Giving consent needs the server to accept it, while withdrawing it takes effect locally
 * even when the server call fails. The report carries version, build and event names but none of
 * the text written into the log.
 */
using Fendania.Core.Diagnostics;
using Fendania.Core.Localization;
using Fendania.Core.Net;
using Fendania.Core.Privacy;
using Fendania.Core.Speech;
using Fendania.Core.Storage;

namespace Fendania.Core.Tests.Privacy;

public sealed class PrivacyTests
{
    [Fact]
    public async Task Sharing_consent_reaches_the_server_and_the_setting_and_later_entries_carry_it()
    {
        using var device = await TestDevice.CreateAsync();
        await device.SignInAsync(TestDevice.NewEmail());
        var server = await StandIn.ServerAsync();
        var settings = new AppSettingsStore(device.Credentials);
        var history = new HistoryStore(device.Credentials);
        var sharing = new VoiceTextSharingService(device.Api, settings);
        var outcome = new DictationOutcome(false, false, "See you at noon.", "see you at noon", "llm", false);

        // The setting is read at each call, so the entry recorded before consent and the one after
        // it differ.
        var before = UtteranceHistory.Record(history, outcome, 900, true, 0, settings.Current.VoiceTextSharing);
        await sharing.SetEnabledAsync(true);
        var after = UtteranceHistory.Record(history, outcome, 900, true, 0, settings.Current.VoiceTextSharing);

        Assert.True(server.VoiceTextSharingOf(device.Credentials.AccountId!));
        Assert.True(settings.Current.VoiceTextSharing);
        // NotEqual(true) passes whether Shared is false or null on the earlier entry.
        Assert.NotEqual(true, before!.Shared);
        Assert.True(after!.Shared);

        await sharing.SetEnabledAsync(false);
        Assert.False(server.VoiceTextSharingOf(device.Credentials.AccountId!));
        Assert.False(settings.Current.VoiceTextSharing);
    }

    [Fact]
    public async Task Withdrawing_consent_holds_locally_when_the_server_cannot_record_it_and_giving_it_does_not()
    {
        using var device = await TestDevice.CreateAsync();
        var settings = new AppSettingsStore(device.Credentials);
        var sharing = new VoiceTextSharingService(device.Api, settings);

        // The device is not signed in, so the server call throws and consent is not stored
        // locally.
        await Assert.ThrowsAsync<FendaniaApiException>(() => sharing.SetEnabledAsync(true));
        Assert.False(settings.Current.VoiceTextSharing);

        // Consent is set locally only, so the failing withdrawal below still has something to
        // clear.
        settings.Update(s => s.VoiceTextSharing = true);
        await Assert.ThrowsAsync<FendaniaApiException>(() => sharing.SetEnabledAsync(false));
        Assert.False(settings.Current.VoiceTextSharing);
    }

    [Fact]
    public async Task Support_report_reaches_the_server_with_version_build_and_recent_events_but_no_user_text()
    {
        using var device = await TestDevice.CreateAsync();
        await device.SignInAsync(TestDevice.NewEmail());
        var server = await StandIn.ServerAsync();
        // The event's text and reason values and the free-form log line hold user text; the report
        // must keep the event name and drop that text.
        device.Logger.Event("cleanup_request_start", "trace-0001-abcd", new Dictionary<string, object?>
        {
            ["mode"] = "cleanup",
            ["text"] = "my secret words",
            ["reason"] = "sent by alice@example.com",
        });
        device.Logger.Write("pasted my secret words");

        var reportId = await new SupportService(device.Api, device.Logger).SendReportAsync();

        var report = Assert.Single(server.SupportReportsOf(device.Credentials.AccountId!));
        Assert.Equal(reportId, (string?)report["reportId"]);
        // The version and build are expected as these exact strings.
        Assert.Equal(("1.2.0", "120"), ((string?)report["version"], (string?)report["build"]));
        var json = report.ToJsonString();
        Assert.Contains("cleanup_request_start", json);
        Assert.DoesNotContain("secret", json);
        Assert.DoesNotContain("alice@example.com", json);
    }
}
