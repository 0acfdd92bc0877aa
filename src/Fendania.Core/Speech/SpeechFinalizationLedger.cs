namespace Fendania.Core.Speech;

/// <summary>Why a finalize was sent: the end of the utterance, or a finalize on the way.</summary>
public enum FinalizationKind
{
    End,
    Manual
}

/// <summary>
/// Finalize requests sent on the current connection and not yet answered by a final <c>&lt;fin&gt;</c>
/// token, oldest first. A connection carries at most <see cref="MaxPending"/> unanswered requests.
/// </summary>
public sealed class SpeechFinalizationLedger
{
    public const int MaxPending = 4;

    private readonly Queue<FinalizationKind> _pending = new();
    private readonly object _gate = new();

    /// <summary>True while a <see cref="FinalizationKind.Manual"/> request waits for its answer.</summary>
    public bool HasPendingManual
    {
        // Scans the whole queue, so a manual request behind an older end request still counts.
        get { lock (_gate) return _pending.Contains(FinalizationKind.Manual); }
    }

    /// <summary>Records a finalize about to be sent; false when <see cref="MaxPending"/> are already unanswered.</summary>
    public bool Request(FinalizationKind kind)
    {
        lock (_gate)
        {
            // A false return records nothing, so the count of unanswered requests stays at most
            // MaxPending.
            if (_pending.Count >= MaxPending)
            {
                return false;
            }
            _pending.Enqueue(kind);
            return true;
        }
    }

    /// <summary>A <c>&lt;fin&gt;</c> arrived: settles the oldest request. True when it settled an
    /// <see cref="FinalizationKind.End"/> request; false for a manual one or a <c>&lt;fin&gt;</c> nothing asked for.</summary>
    public bool Acknowledge()
    {
        lock (_gate)
        {
            // Settles strictly in the order requests were recorded. An empty queue returns false,
            // so an unrequested fin is ignored.
            return _pending.TryDequeue(out var kind) && kind == FinalizationKind.End;
        }
    }

    /// <summary>
    /// Drops every unanswered request. A fin after this settles nothing until new requests are
    /// recorded.
    /// </summary>
    public void Reset()
    {
        lock (_gate) _pending.Clear();
    }
}
