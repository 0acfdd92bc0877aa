using System.Net.WebSockets;

namespace Fendania.Core.Speech;

/// <summary>Kind of one message received from a speech WebSocket.</summary>
public enum SpeechWebSocketMessageType
{
    Text,
    Binary,
    Close
}

/// <summary>
/// The WebSocket a <see cref="SonioxSession"/> and <see cref="RelayPreconnect"/> talk through;
/// <see cref="ClientSpeechWebSocket"/> is the production one.
/// </summary>
public interface ISpeechWebSocket : IAsyncDisposable
{
    WebSocketState State { get; }

    Task ConnectAsync(Uri uri, IReadOnlyDictionary<string, string>? headers, CancellationToken cancellationToken);

    /// <summary>
    /// This carries the JSON config, finalize and keepalive messages.
    /// </summary>
    Task SendTextAsync(string text, CancellationToken cancellationToken);

    Task SendBinaryAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken);

    /// <summary>Receives one whole message; a close frame comes back as <see cref="SpeechWebSocketMessageType.Close"/> with its code.</summary>
    Task<SpeechWebSocketReceiveResult> ReceiveAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Sessions call this with NormalClosure when they shut down. RelayPreconnect never closes a
    /// socket; it only disposes it.
    /// </summary>
    Task CloseAsync(WebSocketCloseStatus closeStatus, string? statusDescription, CancellationToken cancellationToken);
}
