using System.Text;
using System.Text.Json;
using Fendania.Core.Storage;

namespace Fendania.Core.Audio;

/// <summary>
/// Ducks other applications' render sessions on record and restores them on
/// release, stop, cancellation, and startup crash recovery, so that
/// other applications are muted while holding to talk.
/// </summary>
public sealed class AudioDuckingCoordinator
{
    private const string LedgerFileName = "ducked-sessions.json";

    private readonly IAudioSessionController _controller;
    private readonly string _ledgerPath;
    private readonly int _ownProcessId;
    private readonly object _gate = new();
    /// <summary>
    /// Holds only the ids that the last DuckOtherApplications call actually muted. Restore touches
    /// nothing else.
    /// </summary>
    private readonly List<string> _currentlyDuckedIds = new();

    public AudioDuckingCoordinator(
        IAudioSessionController controller,
        string? dataRootDirectory = null,
        int? ownProcessId = null)
    {
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        var root = DpapiCredentialStore.ResolveRootDirectory(dataRootDirectory);
        _ledgerPath = Path.Combine(root, LedgerFileName);
        // Sessions owned by this process id are never ducked.
        _ownProcessId = ownProcessId ?? Environment.ProcessId;
    }

    public string LedgerPath => _ledgerPath;

    /// <summary>
    /// Emergency recovery for a crash between mute-on and mute-off. Reads the
    /// ledger and unmutes only sessions that are still muted, still live, and
    /// still owned by the recorded process. Malformed ledgers are deleted
    /// without ever throwing. Returns the number of sessions unmuted.
    /// </summary>
    public int RecoverStrandedSessions()
    {
        lock (_gate)
        {
            if (!File.Exists(_ledgerPath))
            {
                return 0;
            }

            var records = new List<DuckedSessionRecord>();
            try
            {
                var envelope = JsonSerializer.Deserialize<LedgerEnvelope>(File.ReadAllText(_ledgerPath, Encoding.UTF8));
                if (envelope?.Sessions is { } sessions)
                {
                    records = sessions;
                }
            }
            catch
            {
                // Malformed or unreadable ledger: fall through to deletion
                // without guessing. Recovery must never throw at app startup.
            }

            var unmuted = 0;
            if (records.Count > 0)
            {
                // A snapshot taken now. Records whose session has since ended are skipped.
                var live = _controller.EnumerateRenderSessions().ToDictionary(s => s.SessionInstanceId, StringComparer.Ordinal);
                foreach (var record in records)
                {
                    // A record is acted on only if its session still exists, still belongs to the
                    // recorded process, and is still muted. A session the user unmuted or that
                    // changed owner is left alone.
                    if (string.IsNullOrWhiteSpace(record.SessionInstanceId)
                        || !live.TryGetValue(record.SessionInstanceId, out var snapshot)
                        || snapshot.ProcessId != record.ProcessId
                        || !snapshot.IsMuted)
                    {
                        continue;
                    }

                    if (_controller.TrySetSessionMute(record.SessionInstanceId, false))
                    {
                        unmuted++;
                    }
                }
            }

            // Deleted even when some unmutes failed, so recovery runs once per ledger and failures
            // are not retried.
            TryDeleteLedger();
            return unmuted;
        }
    }

    /// <summary>
    /// Mutes every ordinary unmuted render session owned by another process,
    /// skipping the system-sounds surface and our own process, and leaves a
    /// durable ledger of exactly what it muted. Returns the number of newly
    /// muted sessions.
    /// </summary>
    public int DuckOtherApplications()
    {
        lock (_gate)
        {
            // Starts a fresh set; only sessions muted by this call will be restored.
            _currentlyDuckedIds.Clear();
            var sessions = _controller.EnumerateRenderSessions();
            var candidates = new List<DuckedSessionRecord>();
            foreach (var session in sessions)
            {
                // Already muted sessions are excluded, so a later restore never unmutes what the
                // user muted.
                if (string.IsNullOrWhiteSpace(session.SessionInstanceId)
                    || session.ProcessId == _ownProcessId
                    || session.ProcessId == 0
                    || session.IsSystemSounds
                    || session.IsMuted)
                {
                    continue;
                }

                candidates.Add(new DuckedSessionRecord(session.SessionInstanceId, session.ProcessId));
            }

            if (candidates.Count == 0)
            {
                // Nothing to duck: make sure no stale ledger from a previous
                // crash is left behind.
                TryDeleteLedger();
                return 0;
            }

            // Write the recovery ledger durably BEFORE muting anything, then
            // track only what the mute step actually changed.
            WriteLedgerAtomic(candidates);

            var ducked = 0;
            foreach (var candidate in candidates)
            {
                if (_controller.TrySetSessionMute(candidate.SessionInstanceId, true))
                {
                    _currentlyDuckedIds.Add(candidate.SessionInstanceId);
                    ducked++;
                }
            }

            // No mute took effect, so the ledger has nothing to recover.
            if (ducked == 0)
            {
                TryDeleteLedger();
            }

            return ducked;
        }
    }

    /// <summary>
    /// Unmutes every session muted by the last DuckOtherApplications call,
    /// independent of recording done, stopped, or cancelled, and removes the
    /// ledger. Returns the number unmuted.
    /// </summary>
    public int RestoreDuckedApplications()
    {
        lock (_gate)
        {
            var restored = 0;
            // Sets unmuted without checking the current state. A session that is gone returns
            // false and is not counted.
            foreach (var sessionInstanceId in _currentlyDuckedIds)
            {
                if (_controller.TrySetSessionMute(sessionInstanceId, false))
                {
                    restored++;
                }
            }

            _currentlyDuckedIds.Clear();
            // The ledger is removed even when some unmutes failed.
            TryDeleteLedger();
            return restored;
        }
    }

    private void WriteLedgerAtomic(List<DuckedSessionRecord> records)
    {
        var directory = Path.GetDirectoryName(_ledgerPath)!;
        Directory.CreateDirectory(directory);
        var json = JsonSerializer.Serialize(new LedgerEnvelope(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), records));
        // The temp file sits in the same directory, so the move is a rename. A reader sees either
        // the old ledger or the whole new one.
        var temp = Path.Combine(directory, $".{LedgerFileName}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(temp, json, Encoding.UTF8);
            File.Move(temp, _ledgerPath, overwrite: true);
        }
        catch
        {
            TryDeleteFile(temp);
            throw;
        }
    }

    private void TryDeleteLedger()
    {
        TryDeleteFile(_ledgerPath);
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // The ledger is private recovery metadata; a failed delete must not
            // break record, stop, or cancel flows.
        }
    }

    /// <summary>
    /// This is the on-disk JSON shape. A renamed property makes existing ledgers read with no
    /// sessions, so they are deleted without recovery.
    /// </summary>
    private sealed record LedgerEnvelope(long RecordedAtUnixMs, List<DuckedSessionRecord> Sessions);
}
