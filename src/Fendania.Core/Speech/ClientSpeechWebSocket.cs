/*
 * Adapts a ClientWebSocket to ISpeechWebSocket: it connects with optional request headers, sends
 * each text or binary payload as one complete message, and reassembles fragmented incoming frames
 * into one payload per ReceiveAsync call. A single socket instance backs every call, so headers
 * and keep-alive take effect only when set before ConnectAsync. A close frame surfaces as a Close
 * result that carries the numeric close status.
 */
using System.Net.WebSockets;
using System.Text;

namespace Fendania.Core.Speech;

/// <summary>
/// Payload is empty for Close results, and CloseStatus is filled only when the socket reports a
/// close status.
/// </summary>
public readonly record struct SpeechWebSocketReceiveResult(
    SpeechWebSocketMessageType MessageType,
    byte[] Payload,
    int? CloseStatus = null);

/// <summary>ClientWebSocket adapter for <see cref="ISpeechWebSocket"/>.</summary>
public sealed class ClientSpeechWebSocket : ISpeechWebSocket
{
    private readonly ClientWebSocket _socket = new();

    public ClientSpeechWebSocket()
    {
        // Options must be set before ConnectAsync, so the 20-second protocol keep-alive is
        // configured at construction.
        _socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
    }

    public WebSocketState State => _socket.State;

    public Task ConnectAsync(Uri uri, IReadOnlyDictionary<string, string>? headers, CancellationToken cancellationToken)
    {
        if (headers is not null)
        {
            // Headers are applied to the shared options, so they must be passed on the first
            // ConnectAsync call.
            foreach (var (name, value) in headers)
                _socket.Options.SetRequestHeader(name, value);
        }

        return _socket.ConnectAsync(uri, cancellationToken);
    }

    public Task SendTextAsync(string text, CancellationToken cancellationToken)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // Text is UTF-8 encoded and sent as a single final frame.
        return _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, cancellationToken);
    }

    public Task SendBinaryAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
        => _socket.SendAsync(data, WebSocketMessageType.Binary, endOfMessage: true, cancellationToken).AsTask();

    public async Task<SpeechWebSocketReceiveResult> ReceiveAsync(CancellationToken cancellationToken)
    {
        // The 8 KB buffer is reused for each fragment. For example, a 20,000-byte message takes at
        // least three reads (8192 + 8192 + 3616), and each read is appended to the stream.
        var buffer = new byte[8192];
        using var ms = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken).ConfigureAwait(false);
            // A close frame ends the read at once, and any fragments already gathered are
            // discarded.
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return new SpeechWebSocketReceiveResult(
                    SpeechWebSocketMessageType.Close,
                    Array.Empty<byte>(),
                    _socket.CloseStatus is { } status ? (int)status : null);
            }

            if (result.Count > 0)
                ms.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);

        // The type of the last fragment decides the result type, and anything that is not text is
        // reported as binary.
        var type = result.MessageType == WebSocketMessageType.Text
            ? SpeechWebSocketMessageType.Text
            : SpeechWebSocketMessageType.Binary;
        return new SpeechWebSocketReceiveResult(type, ms.ToArray());
    }

    public async Task PingAsync(CancellationToken cancellationToken)
    {
        // An empty binary message serves as an application-level ping, and the call does nothing
        // unless the socket is open.
        if (_socket.State is WebSocketState.Open)
            await _socket.SendAsync(ReadOnlyMemory<byte>.Empty, WebSocketMessageType.Binary, true, cancellationToken)
                .ConfigureAwait(false);
    }

    public async Task CloseAsync(WebSocketCloseStatus closeStatus, string? statusDescription, CancellationToken cancellationToken)
    {
        // CloseOutputAsync sends the close frame without waiting for the peer's reply. In any
        // other state the call is a no-op, so repeated calls do not throw.
        if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            await _socket.CloseOutputAsync(closeStatus, statusDescription, cancellationToken).ConfigureAwait(false);
    }

    public ValueTask DisposeAsync()
    {
        _socket.Dispose();
        return ValueTask.CompletedTask;
    }
}
