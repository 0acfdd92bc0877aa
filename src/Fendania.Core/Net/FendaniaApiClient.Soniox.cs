using System.Text.Json;

namespace Fendania.Core.Net;

public sealed partial class FendaniaApiClient
{
    /// <summary>
    /// Asks the server how this device reaches speech recognition: a key of its own (direct to Soniox),
    /// or a gateway key with its WebSocket address and, when <paramref name="allowRelay"/>, a voice relay
    /// address and ticket. With <paramref name="prewarmOnly"/> the answer is only the relay address and
    /// ticket, for parking a connection ahead of an utterance; it carries no key and opens no session.
    /// </summary>
    public async Task<SonioxAccess> FetchSonioxAccessAsync(
        bool prewarmOnly,
        string? traceId,
        bool allowRelay,
        string? installationId,
        CancellationToken cancellationToken)
    {
        var body = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["prewarm_only"] = prewarmOnly,
            ["allow_relay"] = allowRelay
        });
        var headers = traceId is null ? null : new Dictionary<string, string> { ["X-Fendania-Trace"] = traceId };
        using var answer = await SendPersonalJsonAsync("v1/speech/access", HttpMethod.Post, body, headers: headers,
            installationId: installationId, cancellationToken: cancellationToken).ConfigureAwait(false);
        var root = answer.RootElement;

        var key = Text(root, "api_key") ?? string.Empty;
        var wsUrl = Text(root, "ws_url");
        var relayUrl = Text(root, "relay_url");
        var relay = relayUrl is null ? null : new Uri(relayUrl, UriKind.Absolute);
        var ticket = Text(root, "relay_ticket");
        if (wsUrl is null && relay is null)
        {
            if (key.Length == 0)
            {
                throw new FendaniaApiException(502, "speech_access_invalid");
            }
            return SonioxAccess.Direct(key);
        }

        return new SonioxAccess(
            Key: key,
            WebSocketUrl: wsUrl is null ? SonioxAccess.DirectUri : new Uri(wsUrl, UriKind.Absolute),
            Gateway: true,
            Owner: Text(root, "owner"),
            SessionEffects: root.TryGetProperty("session_effects", out var effects) && effects.ValueKind == JsonValueKind.True,
            RelayUrl: relay,
            RelayTicket: ticket,
            PrewarmOnly: prewarmOnly);

        static string? Text(JsonElement element, string name) =>
            element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                && value.GetString() is { Length: > 0 } text ? text : null;
    }
}
