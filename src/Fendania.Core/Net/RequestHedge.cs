/*
 * Races an idempotent async attempt against a delay, and if the attempt is still running when the
 * delay ends, starts a second attempt and takes whichever result is usable first. RaceAsync
 * creates one linked token source per leg plus one for the timer, so each can be cancelled alone
 * while the caller's token still cancels all of them. A leg that loses or is abandoned is
 * cancelled, reported through the optional hook, and has its exception read by
 * ObserveInBackground. When the caller cancels, CancelAllAndDrainAsync cancels both legs, waits
 * briefly for them, and the race throws an OperationCanceledException tied to the caller's token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Fendania.Core.Net;

/// <summary>Which leg of a hedged race produced the result.</summary>
public enum HedgeWinner
{
    Primary,
    Hedge,
}

public readonly record struct HedgeResult<T>(T Value, bool Hedged, HedgeWinner Winner);

/// <summary>Tail-latency hedge for idempotent requests.
/// A request that stalls past the delay is rescued by starting a second attempt; whichever finishes first wins,
/// and the loser is cancelled (and observed so its exception is not unobserved). A zero delay starts the hedge
/// right away. On caller cancellation both legs are cancelled and drained briefly.</summary>
public static class RequestHedge
{
    /// <summary>
    /// Initialising from the const is fine even though the const is declared below it, because a
    /// const is fixed at compile time; the default is 3 seconds.
    /// </summary>
    public static readonly TimeSpan DefaultDelay = TimeSpan.FromSeconds(DefaultDelaySeconds);
    public const double DefaultDelaySeconds = 3.0;

    /// <param name="delay">Wait this long before starting the hedge; negative values count as zero.</param>
    /// <param name="attempt">Invoked for the primary (<see cref="HedgeWinner.Primary"/>) and the optional
    /// hedge (<see cref="HedgeWinner.Hedge"/>). Each receives its own cancellation token.</param>
    /// <param name="cancel">Optional hook called with each leg that is abandoned.</param>
    public static async Task<HedgeResult<T>> RaceAsync<T>(
        TimeSpan delay,
        Func<HedgeWinner, CancellationToken, Task<T>> attempt,
        Action<HedgeWinner>? cancel = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(attempt);
        cancellationToken.ThrowIfCancellationRequested();
        // For example, a delay of -2 s becomes zero, so the timer finishes at once and the hedge
        // starts unless the primary has already completed.
        var effective = delay < TimeSpan.Zero ? TimeSpan.Zero : delay;

        using var primaryCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        using var hedgeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The timer has its own source so it can be stopped when the primary wins without touching
        // the hedge token.
        using var delayCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // The primary starts before any awaiting, so the delay is measured from when it begins.
        var primaryTask = attempt(HedgeWinner.Primary, primaryCts.Token);
        Task<T>? hedgeTask = null;

        try
        {
            var timerTask = Task.Delay(effective, delayCts.Token);
            var first = await Task.WhenAny(primaryTask, timerTask).ConfigureAwait(false);

            // Caller cancellation also completes the timer through the linked token, so this check
            // tells that case apart from the delay simply running out.
            if (cancellationToken.IsCancellationRequested)
            {
                await CancelAllAndDrainAsync(primaryCts, hedgeCts, primaryTask, hedgeTask, cancel).ConfigureAwait(false);
                throw new OperationCanceledException(cancellationToken);
            }

            if (ReferenceEquals(first, primaryTask))
            {
                await delayCts.CancelAsync().ConfigureAwait(false);
                // If the primary faulted before the delay ended, its exception propagates here and
                // no hedge is started.
                var value = await primaryTask.ConfigureAwait(false);
                // The hook is told the hedge is abandoned even though it never started.
                cancel?.Invoke(HedgeWinner.Hedge);
                return new HedgeResult<T>(value, false, HedgeWinner.Primary);
            }

            hedgeTask = attempt(HedgeWinner.Hedge, hedgeCts.Token);
            var firstFinished = await Task.WhenAny(primaryTask, hedgeTask).ConfigureAwait(false);

            if (cancellationToken.IsCancellationRequested)
            {
                await CancelAllAndDrainAsync(primaryCts, hedgeCts, primaryTask, hedgeTask, cancel).ConfigureAwait(false);
                throw new OperationCanceledException(cancellationToken);
            }

            // A faulted or cancelled leg that finishes first does not win; that case goes to the
            // fallback below.
            if (firstFinished.IsCompletedSuccessfully)
            {
                var winner = ReferenceEquals(firstFinished, primaryTask) ? HedgeWinner.Primary : HedgeWinner.Hedge;
                var loser = winner == HedgeWinner.Primary ? HedgeWinner.Hedge : HedgeWinner.Primary;
                var loserCts = loser == HedgeWinner.Primary ? primaryCts : hedgeCts;
                var loserTask = loser == HedgeWinner.Primary ? primaryTask : hedgeTask!;

                // Only the loser's source is cancelled; the winner's token stays uncancelled.
                await loserCts.CancelAsync().ConfigureAwait(false);
                cancel?.Invoke(loser);

                // The loser keeps running after this method returns, so its possible fault is
                // observed in the background.
                ObserveInBackground(loserTask);
                var value = await firstFinished.ConfigureAwait(false);
                return new HedgeResult<T>(value, true, winner);
            }

            // First completed without success. Wait for the other and prefer its success.
            var remainingWinner = ReferenceEquals(firstFinished, primaryTask) ? HedgeWinner.Hedge : HedgeWinner.Primary;
            // The null-forgiving operator holds because the hedge task was assigned before the
            // second WhenAny.
            var otherTask = ReferenceEquals(firstFinished, primaryTask) ? hedgeTask! : primaryTask;

            try
            {
                // The first leg to finish failed, so a success from the other leg is still
                // returned as a hedged result.
                var value = await otherTask.ConfigureAwait(false);
                if (cancellationToken.IsCancellationRequested)
                {
                    await CancelAllAndDrainAsync(primaryCts, hedgeCts, primaryTask, hedgeTask, cancel).ConfigureAwait(false);
                    throw new OperationCanceledException(cancellationToken);
                }

                var loser = remainingWinner == HedgeWinner.Primary ? HedgeWinner.Hedge : HedgeWinner.Primary;
                cancel?.Invoke(loser);
                return new HedgeResult<T>(value, true, remainingWinner);
            }
            catch (Exception ex) when (ex is not OperationCanceledException oce || oce.CancellationToken != cancellationToken)
            {
                // The filter lets this handler skip only cancellations tied to the caller's token.
                if (cancellationToken.IsCancellationRequested)
                {
                    await CancelAllAndDrainAsync(primaryCts, hedgeCts, primaryTask, hedgeTask, cancel).ConfigureAwait(false);
                    throw new OperationCanceledException(cancellationToken);
                }

                // Both legs have failed by this point, so awaiting the primary rethrows the
                // primary's exception rather than the hedge's.
                await primaryTask.ConfigureAwait(false);
                throw;
            }
        }
        catch (OperationCanceledException ex) when (cancellationToken.IsCancellationRequested && ex.CancellationToken != cancellationToken)
        {
            // Turns a cancellation raised by a linked token into one carrying the caller's token,
            // after stopping both legs.
            await CancelAllAndDrainAsync(primaryCts, hedgeCts, primaryTask, hedgeTask, cancel).ConfigureAwait(false);
            throw new OperationCanceledException(cancellationToken);
        }
    }

    private static async Task CancelAllAndDrainAsync<T>(
        CancellationTokenSource primaryCts,
        CancellationTokenSource hedgeCts,
        Task<T> primaryTask,
        Task<T>? hedgeTask,
        Action<HedgeWinner>? cancel)
    {
        // Failures while cancelling are swallowed so that the drain and the hook calls still run.
        try { await primaryCts.CancelAsync().ConfigureAwait(false); } catch { /* best-effort */ }
        try { await hedgeCts.CancelAsync().ConfigureAwait(false); } catch { /* best-effort */ }

        cancel?.Invoke(HedgeWinner.Primary);
        if (hedgeTask is not null) cancel?.Invoke(HedgeWinner.Hedge);

        ObserveInBackground(primaryTask);
        if (hedgeTask is not null) ObserveInBackground(hedgeTask);

        var tasks = hedgeTask is null
            ? new[] { (Task)primaryTask }
            : new[] { (Task)primaryTask, hedgeTask };

        try
        {
            // Waits at most 50 ms for both legs to settle; WhenAny does not throw when one of its
            // tasks faults, and the catch covers anything else.
            await Task.WhenAny(Task.WhenAll(tasks), Task.Delay(50)).ConfigureAwait(false);
        }
        catch
        {
            // Ignored - cancellation requests already issued.
        }
    }

    /// <summary>
    /// Reading Exception marks a faulted task as observed, so its fault is not reported as
    /// unobserved when the task is finalized.
    /// </summary>
    private static void ObserveInBackground(Task task)
    {
        if (task.IsCompleted)
        {
            _ = task.Exception;
            return;
        }

        // OnlyOnFaulted skips the continuation for successful and cancelled tasks.
        _ = task.ContinueWith(
            t => { _ = t.Exception; },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
    }
}
