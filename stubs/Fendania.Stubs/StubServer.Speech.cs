// Stand-in for the speech side of the Fendania API: the access endpoint (gateway key, WebSocket
// address, voice relay address and ticket) and the Soniox real-time protocol behind both the
// gateway and the relay. No recognizer runs here: the words are computed from the audio received,
// one word per voiced stretch ("la" per 200 ms of voice), so what is said decides what comes back.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fendania.Core.Audio;

namespace Fendania.Stubs;

public sealed partial class StubServer
{
    private static readonly TimeSpan RelayTicketLifetime = TimeSpan.FromMinutes(10);

    private readonly ConcurrentDictionary<string, string> _speechKeys = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string Ticket, DateTimeOffset Expires)> _relayTickets = new(StringComparer.Ordinal);
    private readonly Dictionary<string, SpeechFaults> _speechFaults = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<SpeechConnection>> _speechConnections = new(StringComparer.Ordinal);

    /// <summary>Test switch: the account's next speech connection is dropped (no close frame) once it received this much audio.</summary>
    public void DropSpeechConnection(string email, int afterAudioMs)
    {
        lock (_gate) FaultsOf(email.Trim().ToLowerInvariant()).DropAfterMs = afterAudioMs;
    }

    /// <summary>Test switch: the account's next speech connection is closed with <paramref name="code"/> after its config.</summary>
    public void CloseSpeechConnection(string email, int code)
    {
        lock (_gate) FaultsOf(email.Trim().ToLowerInvariant()).CloseCode = code;
    }

    /// <summary>Test switch: while set, finalize requests of the account are never answered.</summary>
    public void IgnoreSpeechFinalize(string email, bool ignore)
    {
        lock (_gate) FaultsOf(email.Trim().ToLowerInvariant()).IgnoreFinalize = ignore;
    }

    /// <summary>Audio (ms) each speech connection of the account received, oldest first; relay connections are marked.</summary>
    public IReadOnlyList<(int AudioMs, bool Relay)> SpeechConnectionsOf(string email)
    {
        lock (_gate)
        {
            return _speechConnections.TryGetValue(email.Trim().ToLowerInvariant(), out var list)
                ? list.Select(c => (c.Recognizer.AudioMs, c.Relay)).ToList()
                : [];
        }
    }

    partial void MapSpeech(WebApplication app)
    {
        app.MapPost("/v1/speech/access", async (HttpRequest request) =>
        {
            var body = await ReadJsonAsync(request).ConfigureAwait(false);
            if (AccountOf(request) is not { } account)
            {
                return Error(401, "unauthorized");
            }
            var prewarmOnly = body["prewarm_only"] is JsonValue p && p.TryGetValue<bool>(out var pw) && pw;
            var allowRelay = body["allow_relay"] is JsonValue r && r.TryGetValue<bool>(out var ar) && ar;
            var relayUrl = $"ws://{request.Host}/v1/speech/relay";
            string ticket;
            lock (_gate)
            {
                if (!_relayTickets.TryGetValue(account, out var current) || current.Expires <= DateTimeOffset.UtcNow)
                {
                    current = (NewSecret("rt_"), DateTimeOffset.UtcNow + RelayTicketLifetime);
                    _relayTickets[account] = current;
                }
                ticket = current.Ticket;
            }
            if (prewarmOnly)
            {
                return Results.Json(new { relay_url = relayUrl, relay_ticket = ticket, prewarm_only = true });
            }

            var key = NewSecret("sk_");
            _speechKeys[key] = account;
            return Results.Json(new
            {
                api_key = key,
                ws_url = $"ws://{request.Host}/v1/speech/stream",
                gateway = true,
                owner = account,
                session_effects = true,
                relay_url = allowRelay ? relayUrl : null,
                relay_ticket = allowRelay ? ticket : null
            });
        });

        app.Map("/v1/speech/stream", context => ServeSpeechAsync(context, relay: false));
        app.Map("/v1/speech/relay", context => ServeSpeechAsync(context, relay: true));
    }

    private async Task ServeSpeechAsync(HttpContext context, bool relay)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = 400;
            return;
        }
        var credential = BearerToken(context.Request);
        using var socket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
        var token = context.RequestAborted;

        // The gateway knows the account by its key; the relay by its ticket, and the key comes in the config.
        string? account = null;
        lock (_gate)
        {
            if (!relay && credential is not null && _speechKeys.TryGetValue(credential, out var keyOwner))
            {
                account = keyOwner;
            }
            else if (relay && credential is not null)
            {
                account = _relayTickets.FirstOrDefault(t => t.Value.Ticket == credential && t.Value.Expires > DateTimeOffset.UtcNow).Key;
            }
        }
        if (account is null)
        {
            await CloseSpeechAsync(socket, 4401, "unauthorized").ConfigureAwait(false);
            return;
        }

        JsonNode? config = null;
        while (config is null)
        {
            var (type, payload) = await ReceiveSpeechAsync(socket, token).ConfigureAwait(false);
            if (type != WebSocketMessageType.Text)
            {
                return;
            }
            var message = JsonNode.Parse(payload);
            if (message?["type"]?.GetValue<string>() != "keepalive")
            {
                config = message;
            }
        }
        if (relay && !(config?["api_key"]?.GetValue<string>() is { } configKey
            && _speechKeys.TryGetValue(configKey, out var configOwner) && configOwner == account))
        {
            await CloseSpeechAsync(socket, 4401, "unauthorized").ConfigureAwait(false);
            return;
        }

        SpeechFaults faults;
        var connection = new SpeechConnection(relay);
        lock (_gate)
        {
            faults = FaultsOf(account).TakeOneShot();
            if (!_speechConnections.TryGetValue(account, out var list))
            {
                _speechConnections[account] = list = [];
            }
            list.Add(connection);
        }
        if (faults.CloseCode is { } closeCode)
        {
            await CloseSpeechAsync(socket, closeCode, "closed by test").ConfigureAwait(false);
            return;
        }
        if (config?["sample_rate"]?.GetValue<int>() != PcmAudioFormat.SampleRate || config?["audio_format"]?.GetValue<string>() != "s16le")
        {
            await SendSpeechAsync(socket, new { error_type = "bad_request", error_message = "audio must be s16le at 16000 Hz" }, token).ConfigureAwait(false);
            await CloseSpeechAsync(socket, 1003, "bad config").ConfigureAwait(false);
            return;
        }

        var recognizer = connection.Recognizer;
        while (socket.State == WebSocketState.Open)
        {
            var (type, payload) = await ReceiveSpeechAsync(socket, token).ConfigureAwait(false);
            if (type == WebSocketMessageType.Close)
            {
                await CloseSpeechAsync(socket, 1000, "bye").ConfigureAwait(false);
                return;
            }
            if (type == WebSocketMessageType.Binary)
            {
                var newBlocks = recognizer.Add(payload);
                if (faults.DropAfterMs is { } dropAt && recognizer.AudioMs >= dropAt)
                {
                    socket.Abort();
                    return;
                }
                if (newBlocks)
                {
                    await SendSpeechAsync(socket, new { tokens = recognizer.Tokens(finalizeAll: false) }, token).ConfigureAwait(false);
                }
                continue;
            }

            var control = JsonNode.Parse(payload)?["type"]?.GetValue<string>();
            bool ignoreFinalize;
            lock (_gate) ignoreFinalize = FaultsOf(account).IgnoreFinalize;
            if (control == "finalize" && !ignoreFinalize)
            {
                var tokens = recognizer.Tokens(finalizeAll: true);
                tokens.Add(new SpeechToken("<fin>", recognizer.AudioMs, recognizer.AudioMs, true));
                await SendSpeechAsync(socket, new { tokens }, token).ConfigureAwait(false);
            }
        }
    }

    private SpeechFaults FaultsOf(string account)
    {
        if (!_speechFaults.TryGetValue(account, out var faults))
        {
            _speechFaults[account] = faults = new SpeechFaults();
        }
        return faults;
    }

    private static string NewSecret(string prefix) => prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private static async Task<(WebSocketMessageType Type, byte[] Payload)> ReceiveSpeechAsync(WebSocket socket, CancellationToken token)
    {
        var buffer = new byte[16384];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, token).ConfigureAwait(false);
            message.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);
        return (result.MessageType, message.ToArray());
    }

    private static Task SendSpeechAsync(WebSocket socket, object message, CancellationToken token) =>
        socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, token);

    private static async Task CloseSpeechAsync(WebSocket socket, int code, string reason)
    {
        try
        {
            await socket.CloseOutputAsync((WebSocketCloseStatus)code, reason, CancellationToken.None).ConfigureAwait(false);
        }
        catch (WebSocketException)
        {
        }
    }

    private sealed class SpeechFaults
    {
        public int? DropAfterMs { get; set; }
        public int? CloseCode { get; set; }
        public bool IgnoreFinalize { get; set; }

        /// <summary>The switches for one connection; the one-shot ones are cleared.</summary>
        public SpeechFaults TakeOneShot()
        {
            var taken = new SpeechFaults { DropAfterMs = DropAfterMs, CloseCode = CloseCode };
            DropAfterMs = null;
            CloseCode = null;
            return taken;
        }
    }

    private sealed record SpeechConnection(bool Relay)
    {
        public SpeechRecognizer Recognizer { get; } = new();
    }

    private sealed record SpeechToken(
        [property: System.Text.Json.Serialization.JsonPropertyName("text")] string Text,
        [property: System.Text.Json.Serialization.JsonPropertyName("start_ms")] int StartMs,
        [property: System.Text.Json.Serialization.JsonPropertyName("end_ms")] int EndMs,
        [property: System.Text.Json.Serialization.JsonPropertyName("is_final")] bool IsFinal);

    /// <summary>
    /// Splits the stream into 50 ms blocks, voiced when their RMS passes 0.024. Voiced blocks less than
    /// 250 ms apart form one word; a word followed by 500 ms of silence, or any word at a finalize, is final.
    /// </summary>
    private sealed class SpeechRecognizer
    {
        private const int BlockMs = 50;
        private const int JoinGapBlocks = 5;
        private const int FinalGapBlocks = 10;

        private readonly List<bool> _voiced = [];
        private readonly MemoryStream _partialBlock = new();
        private int _finalBlocks;

        public int AudioMs { get; private set; }

        /// <summary>Adds PCM16; true when at least one whole block was completed.</summary>
        public bool Add(byte[] pcm)
        {
            lock (_voiced)
            {
                var blockBytes = PcmAudioFormat.BytesForDurationMs(BlockMs);
                var before = _voiced.Count;
                _partialBlock.Write(pcm);
                var buffered = _partialBlock.ToArray();
                var offset = 0;
                for (; offset + blockBytes <= buffered.Length; offset += blockBytes)
                {
                    _voiced.Add(PcmAudioFormat.ComputeNormalizedRms(buffered.AsSpan(offset, blockBytes)) > 0.024);
                }
                _partialBlock.SetLength(0);
                _partialBlock.Write(buffered, offset, buffered.Length - offset);
                AudioMs += pcm.Length / PcmAudioFormat.BytesPerMillisecond;
                return _voiced.Count > before;
            }
        }

        /// <summary>The words not yet sent as final: the final ones first (sent once), then the interim ones.</summary>
        public List<SpeechToken> Tokens(bool finalizeAll)
        {
            lock (_voiced)
            {
                var tokens = new List<SpeechToken>();
                var index = _finalBlocks;
                while (index < _voiced.Count)
                {
                    if (!_voiced[index])
                    {
                        index++;
                        continue;
                    }
                    var start = index;
                    var end = index + 1;
                    for (var probe = end; probe < _voiced.Count && probe - end < JoinGapBlocks; probe++)
                    {
                        if (_voiced[probe])
                        {
                            end = probe + 1;
                        }
                    }
                    var isFinal = finalizeAll || _voiced.Count - end >= FinalGapBlocks;
                    var durationMs = (end - start) * BlockMs;
                    var word = string.Concat(Enumerable.Repeat("la", Math.Max(1, durationMs / 200)));
                    tokens.Add(new SpeechToken(start == 0 ? word : " " + word, start * BlockMs, end * BlockMs, isFinal));
                    if (isFinal)
                    {
                        _finalBlocks = end;
                    }
                    index = end;
                }
                if (finalizeAll)
                {
                    _finalBlocks = _voiced.Count;
                }
                return tokens;
            }
        }
    }
}
