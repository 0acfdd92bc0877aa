using System.Text.Json;
using Fendania.Core.Localization;
using Fendania.Core.Net;

namespace Fendania.Core.Privacy;

/// <summary>
/// The voice-text sharing consent: kept on the server and in <see cref="AppSettingsSnapshot.VoiceTextSharing"/>,
/// which UtteranceHistory records on each new history entry.
/// </summary>
public sealed class VoiceTextSharingService
{
    private readonly FendaniaApiClient _apiClient;
    private readonly AppSettingsStore _settings;

    public VoiceTextSharingService(FendaniaApiClient apiClient, AppSettingsStore settings)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    /// <summary>
    /// Sets the consent. Withdrawing takes effect locally at once; giving it waits for the server to record it.
    /// </summary>
    public async Task SetEnabledAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        // Withdrawal is saved before the request, so local sharing stops even if the server call
        // throws or is cancelled.
        if (!enabled)
        {
            _settings.Update(s => s.VoiceTextSharing = false);
        }

        var body = JsonSerializer.Serialize(new Dictionary<string, object?> { ["enabled"] = enabled });
        // The response is disposed unread; only the call completing matters.
        using var _ = await _apiClient
            .SendPersonalJsonAsync("v1/privacy/voice-text-sharing", HttpMethod.Post, body, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        // Consent is saved only after the call returns. If the call throws, the local setting
        // keeps its old value.
        if (enabled)
        {
            _settings.Update(s => s.VoiceTextSharing = true);
        }
    }
}
