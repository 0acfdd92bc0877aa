using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Fendania.Core.Speech
{
    /// <summary>
    /// Holds an INACTIVE relay connection so the dictation hot path attaches
    /// to an already-connected socket instead of paying the cold-start connect.
    ///
    /// - the slot lifetime is bounded: a socket older than
    ///   <see cref="MaxAge"/> is never handed out and its keepalive stops,
    /// - only one keepalive task runs per parked slot (started when the slot
    ///   is parked, cancelled by the consuming or discarding path).
    /// </summary>
    public sealed class RelayPreconnect : IAsyncDisposable
    {
        /// <summary>Hard cap on how long an unused warm socket may live.</summary>
        public static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(540);

        /// <summary>Keepalive cadence while a warm socket waits for its key.</summary>
        public static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(20);

        private readonly Func<ISpeechWebSocket> _socketFactory;
        private readonly Func<DateTimeOffset> _clock;
        private Slot? _slot;
        private bool _disposed;
        private readonly object _gate = new object();

        public RelayPreconnect(
            Func<ISpeechWebSocket>? socketFactory = null,
            Func<DateTimeOffset>? clock = null)
        {
            _socketFactory = socketFactory ?? (() => new ClientSpeechWebSocket());
            _clock = clock ?? (() => DateTimeOffset.UtcNow);
        }

        /// <summary>True while a live, fresh socket sits unused.</summary>
        public bool HasWarmSlot
        {
            get
            {
                lock (_gate)
                {
                    // Age counts from before the connect started, so time spent connecting also
                    // uses up MaxAge.
                    return _slot != null && !_slot.Dead && (_clock() - _slot.CreatedAt) < MaxAge;
                }
            }
        }

        /// <summary>
        /// Connects one inactive relay session and parks it, replacing any
        /// previous slot. Cheap no-op after disposal, for an invalid endpoint,
        /// or for a slot still within <see cref="MaxAge"/> for this url+ticket.
        /// </summary>
        public async Task PrepareAsync(
            Uri url,
            string ticket,
            CancellationToken cancellationToken = default)
        {
            // This returns before touching the slot, so an invalid endpoint leaves any existing
            // warm socket parked.
            if (_disposed || !VoiceRelayRoute.IsValidRelayEndpoint(url, ticket))
            {
                return;
            }

            Slot? stale;
            lock (_gate)
            {
                DateTimeOffset now = _clock();
                Slot? existing = _slot;
                if (existing != null
                    && !existing.Dead
                    && existing.Url == url
                    && string.Equals(existing.Ticket, ticket, StringComparison.Ordinal)
                    && (now - existing.CreatedAt) < MaxAge)
                {
                    // A parked socket with the same target is still current.
                    return;
                }

                // The old slot is detached under the lock but disposed outside it, because
                // disposal awaits the socket.
                stale = existing;
                _slot = null;
            }

            if (stale != null)
            {
                await DisposeSlotAsync(stale).ConfigureAwait(false);
            }

            ISpeechWebSocket socket = _socketFactory();
            // The linked source lets the caller's token abort both the connect and the later
            // keepalive. The slot owns this source and disposes it.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var slot = new Slot
            {
                Url = url,
                Ticket = ticket,
                Socket = socket,
                CreatedAt = _clock(),
                Cts = cts,
            };

            try
            {
                // The relay ticket is the bearer credential for the handshake.
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Authorization"] = "Bearer " + ticket
                };
                await socket.ConnectAsync(url, headers, cts.Token).ConfigureAwait(false);
                lock (_gate)
                {
                    if (_disposed)
                    {
                        // Disposed while connecting: never park this one.
                        slot.Dead = true;
                    }
                    else
                    {
                        // An overlapping prepare parked its socket first: release it.
                        if (_slot != null) _ = DisposeSlotAsync(_slot);
                        _slot = slot;
                        // Keepalive starts only after the slot is parked, so each parked slot has
                        // one loop. The loop is not awaited.
                        _ = RunPingLoopAsync(slot);
                        return;
                    }
                }
            }
            catch
            {
                // A failed or cancelled connect is not rethrown. The slot is marked dead and
                // disposed below, so preparing is best-effort.
                slot.Dead = true;
            }

            // Execution reaches here only when the socket was not parked.
            await DisposeSlotAsync(slot).ConfigureAwait(false);
        }

        /// <summary>
        /// Hands the current warm socket to a dictation. Returns null when the
        /// slot is missing, dead, stale, not open, or for a different url/ticket -
        /// the caller then connects cold as before. The slot is cleared either way.
        /// </summary>
        public ISpeechWebSocket? TakeWarmSocket(Uri url, string ticket)
        {
            Slot? slot;
            lock (_gate)
            {
                slot = _slot;
                if (slot == null)
                {
                    return null;
                }
                // The slot is cleared before it is checked, so a mismatched take also discards the
                // warm socket and a later PrepareAsync must connect again.
                _slot = null;
            }

            // The slot is already detached from _slot, so these checks run without the lock.
            DateTimeOffset now = _clock();
            if (slot.Dead
                || slot.Url != url
                || !string.Equals(slot.Ticket, ticket, StringComparison.Ordinal)
                || (now - slot.CreatedAt) >= MaxAge
                || slot.Socket.State != WebSocketState.Open)
            {
                _ = DisposeSlotAsync(slot);
                return null;
            }

            // Cancelling stops keepalives on a socket the caller now owns. The socket itself stays
            // open.
            slot.Cts.Cancel( /* free the keepalive task */ );
            slot.Cts.Dispose();
            return slot.Socket;
        }

        /// <summary>Discards the warm socket, if any, without using it.</summary>
        public async Task DropAsync()
        {
            Slot? stale;
            lock (_gate)
            {
                stale = _slot;
                _slot = null;
            }
            if (stale != null)
            {
                await DisposeSlotAsync(stale).ConfigureAwait(false);
            }
        }

        // Any exception ends the slot; the dictation path then never takes it.
        private async Task RunPingLoopAsync(Slot slot)
        {
            try
            {
                while (!slot.Cts.IsCancellationRequested && !slot.Dead)
                {
                    // The first keepalive goes out one PingInterval after parking, not
                    // immediately.
                    await Task.Delay(PingInterval, slot.Cts.Token).ConfigureAwait(false);
                    // The loop also ends once MaxAge has passed, so an untaken socket stops being
                    // pinged.
                    if (slot.Cts.IsCancellationRequested || (_clock() - slot.CreatedAt) >= MaxAge)
                    {
                        slot.Dead = true;
                        return;
                    }
                    await slot.Socket.SendTextAsync("{\"type\":\"keepalive\"}", slot.Cts.Token).ConfigureAwait(false);
                }
            }
            catch
            {
                slot.Dead = true;
            }
        }

        /// <summary>
        /// Order matters: the slot is marked dead first so HasWarmSlot and the ping loop see it,
        /// then the keepalive is cancelled, then the socket is disposed. Errors are swallowed so
        /// cleanup always finishes.
        /// </summary>
        private static async Task DisposeSlotAsync(Slot slot)
        {
            slot.Dead = true;
            try { slot.Cts.Cancel(); } catch { }
            slot.Cts.Dispose();
            try { await slot.Socket.DisposeAsync().ConfigureAwait(false); } catch { }
        }

        public async ValueTask DisposeAsync()
        {
            // The flag is set first so a PrepareAsync still connecting sees it and does not park
            // its socket.
            _disposed = true;
            await DropAsync().ConfigureAwait(false);
        }

        private sealed class Slot
        {
            public required Uri Url { get; init; }
            public required string Ticket { get; init; }
            public required ISpeechWebSocket Socket { get; init; }
            public required DateTimeOffset CreatedAt { get; init; }
            public required CancellationTokenSource Cts { get; init; }
            public bool Dead { get; set; }
        }
    }
}
