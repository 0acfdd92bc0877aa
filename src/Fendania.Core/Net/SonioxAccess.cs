using System;

namespace Fendania.Core.Net;

/// <summary>The resolved Soniox WebSocket target, the key the client authenticates with, and who owns that key.
/// Direct access carries <see cref="Key"/>; gateway access may go through a relay
/// (<see cref="RelayUrl"/>, <see cref="RelayTicket"/>).</summary>
public sealed record SonioxAccess(
    string Key,
    Uri WebSocketUrl,
    bool Gateway,
    string? Owner,
    bool SessionEffects,
    Uri? RelayUrl = null,
    string? RelayTicket = null,
    bool PrewarmOnly = false)
{
    /// <summary>Soniox's own streaming endpoint.</summary>
    public static readonly Uri DirectUri = new Uri("wss://stt-rt.soniox.com/transcribe-websocket", UriKind.Absolute);

    /// <summary>Direct access with the caller's own Soniox key.</summary>
    public static SonioxAccess Direct(string apiKey)
    {
        // Direct access never uses the gateway or a relay and has no owner or session effects.
        // Every optional field is set explicitly, so this path does not rely on the record's
        // defaults.
        return new SonioxAccess(
            Key: apiKey,
            WebSocketUrl: DirectUri,
            Gateway: false,
            Owner: null,
            SessionEffects: false,
            RelayUrl: null,
            RelayTicket: null,
            PrewarmOnly: false);
    }
}
