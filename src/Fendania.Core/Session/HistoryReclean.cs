/*
 * Re-runs the cleanup step on one stored history entry and writes the new clean text back.
 * RunAsync normalizes the id, checks the entry with CanReclean, sends the raw text to CleanupAsync
 * with the current options, then saves the result with UpdateClean. A locked set of running ids
 * stops two runs for the same id from overlapping. RunningChanged fires once when a run starts and
 * once when it ends. Failures, cancellation, an owner change or a deleted entry end the run with
 * false instead of an exception.
 */
using Fendania.Core.Net;
using Fendania.Core.Storage;

namespace Fendania.Core.Session;

public sealed class HistoryReclean
{
    /// <summary>
    /// Guards _running; IsRunning and RunAsync only read or change the set while holding it.
    /// </summary>
    private readonly object _gate = new();
    private readonly HashSet<string> _running = new(StringComparer.Ordinal);
    private readonly FendaniaApiClient _apiClient;
    private readonly HistoryStore _history;
    /// <summary>
    /// Called on every run, so each request uses the options current at that moment; yields null
    /// when no provider was given.
    /// </summary>
    private readonly Func<IReadOnlyDictionary<string, object?>?> _optionsProvider;

    public HistoryReclean(
        FendaniaApiClient apiClient,
        HistoryStore history,
        Func<IReadOnlyDictionary<string, object?>?>? optionsProvider = null)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _optionsProvider = optionsProvider ?? (() => null);
    }

    public event EventHandler<string>? RunningChanged;

    /// <summary>
    /// An entry qualifies only if it is not cancelled, has non-blank raw and clean text, is not
    /// translated, and its Failure is neither "recognition" nor "silence"; a null flag counts as
    /// not set.
    /// </summary>
    public static bool CanReclean(HistoryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return entry.Cancelled != true
            && !string.IsNullOrWhiteSpace(entry.Clean)
            && !string.IsNullOrWhiteSpace(entry.Raw)
            && entry.Translated != true
            && entry.Failure is not ("recognition" or "silence");
    }

    public bool IsRunning(string id)
    {
        // Uses the same normalization RunAsync applies before adding, so lookups match the stored
        // keys.
        var normalized = HistoryAudioStore.NormalizeId(id);
        lock (_gate)
        {
            return _running.Contains(normalized);
        }
    }

    public async Task<bool> RunAsync(string id, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }

        var normalized = HistoryAudioStore.NormalizeId(id);
        var entry = _history.Get(normalized);
        if (entry is null || !CanReclean(entry))
        {
            return false;
        }

        lock (_gate)
        {
            // Add returns false when this id is already running, so a second caller gets false
            // instead of sending a duplicate request.
            if (!_running.Add(normalized))
            {
                return false;
            }
        }

        // Raised outside the lock and after the id is added, so handlers see IsRunning return
        // true.
        RunningChanged?.Invoke(this, normalized);
        try
        {
            // Captured before the await so an owner switch during the call can be detected and the
            // result dropped.
            var owner = _history.Owner;
            string clean;
            try
            {
                var result = await _apiClient.CleanupAsync(
                        entry.Raw,
                        _optionsProvider(),
                        cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
                clean = result.Text;
            }
            catch (Exception)
            {
                return false;
            }

            // Drops a result that no longer applies: the call was cancelled, the owner switched,
            // the entry was deleted meanwhile, or the cleanup came back blank.
            if (cancellationToken.IsCancellationRequested
                || !string.Equals(_history.Owner, owner, StringComparison.Ordinal)
                || _history.Get(normalized) is null
                || string.IsNullOrWhiteSpace(clean))
            {
                return false;
            }

            try
            {
                return _history.UpdateClean(normalized, owner, clean);
            }
            catch (Exception)
            {
                return false;
            }
        }
        finally
        {
            // Runs on every exit after the id was added, early returns included, so no id stays
            // marked as running.
            lock (_gate)
            {
                _running.Remove(normalized);
            }

            RunningChanged?.Invoke(this, normalized);
        }
    }
}
