/*
 * Computes a time budget for AI cleanup after key-up from the input length, subtracts the time
 * already elapsed since the stop, and runs a caller-supplied cleanup operation within what
 * remains. RunAsync first derives the remaining time. If none is left, it logs a fallback event
 * and returns the raw text without starting the operation. Otherwise it logs a budget event and
 * starts the operation and a timer on the thread pool. Both share one linked cancellation source,
 * one gate and one completion source. Whichever of completion, error, timeout or external
 * cancellation claims the gate first decides the result, and later arrivals are dropped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Fendania.Core.Diagnostics;

namespace Fendania.Core.Speech;

/// <summary>停止後の AI 整形に掛ける時間予算。</summary>
/// <remarks>
/// 予算は停止（キーアップ）起算であり、整形要求時点までの経過を差し引いた残時間で判断する。
///
/// 1. `remaining = 予算総量 − 停止から整形要求時点までの経過`
///    （`remaining ≤ 0` なら整形要求を出さない＝生テキスト fallback）。
/// 2. 整形処理には `remaining` をそのまま渡し、`remaining` 経過で打ち切る。
///
/// 処理完了・残時間超過・外部キャンセルのうち最初の一つだけが <see cref="OneShotGate"/> で勝ち、
/// 結果を決める。
/// </remarks>
public static class CleanupBudget
{
    /// <summary>入力長（UTF-16）に応じた予算総量（30 字以下 3 秒・100 字以下 4 秒・それ以上 5 秒）。</summary>
    public static TimeSpan TotalFor(int utf16Length)
        => TimeSpan.FromSeconds(utf16Length <= 30 ? 3 : utf16Length <= 100 ? 4 : 5);

    /// <summary>指定テキスト（清書入力文字列）の予算総量。</summary>
    public static TimeSpan TotalFor(string text) => TotalFor((text ?? string.Empty).Length);

    #region 経過時間からの残時間（停止起算）

    /// <summary>
    /// 停止起算の <c>elapsedSinceStop</c> から算出する残時間。負の経過は 0 として扱う。
    /// </summary>
    public static TimeSpan RemainingSinceStop(TimeSpan elapsedSinceStop, string text)
    {
        // A negative elapsed time is clamped, so the full budget remains: for 50 chars (4 s
        // total), an elapsed of −0.5 s gives 4 s, and 1.2 s gives 2.8 s.
        TimeSpan elapsed = elapsedSinceStop < TimeSpan.Zero ? TimeSpan.Zero : elapsedSinceStop;
        return TotalFor(text) - elapsed;
    }

    /// <summary>
    /// `cleanup_budget` イベントの fields（input_chars / budget_ms / stop_to_request_ms）。
    /// `stop_to_request_ms` はキーアップ起算の経過である。
    /// </summary>
    public static Dictionary<string, object?> BudgetFields(string text, TimeSpan stopToRequest)
    {
        int inputChars = text?.Length ?? 0;
        int budgetMs = (int)TotalFor(text).TotalMilliseconds;
        // Rounds to whole milliseconds and clamps to zero, so 1234.6 ms logs as 1235 and a
        // negative span logs as 0.
        int stopToRequestMs = Math.Max(0, (int)Math.Round(stopToRequest.TotalMilliseconds));
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["input_chars"] = inputChars,
            ["budget_ms"] = budgetMs,
            ["stop_to_request_ms"] = stopToRequestMs,
        };
    }

    /// <summary>
    /// `cleanup_budget_fallback` イベントの fields（input_chars / budget_ms /
    /// stop_to_fallback_ms）。stop_to_fallback_ms はキーアップ起算の経過。
    /// </summary>
    public static Dictionary<string, object?> FallbackFields(string text, TimeSpan stopToFallback)
    {
        int inputChars = text?.Length ?? 0;
        int budgetMs = (int)TotalFor(text).TotalMilliseconds;
        int stopToFallbackMs = Math.Max(0, (int)Math.Round(stopToFallback.TotalMilliseconds));
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["input_chars"] = inputChars,
            ["budget_ms"] = budgetMs,
            ["stop_to_fallback_ms"] = stopToFallbackMs,
        };
    }
    #endregion

    /// <summary>
    /// 整形処理（呼出し元指定）を残時間ハードキャップ込みで実行し、結果を返す。
    /// </summary>
    /// <remarks>
    /// - 残時間ゼロ：処理を起動せず `cleanup_budget_fallback` を記録し、
    ///   生テキストを `fallback_budget_exhausted` として返す。
    /// - それ以外は送信前に `cleanup_budget` を記録し、処理を ThreadPool で実行する。
    /// - 正常完了：処理の返したテキスト（空なら生テキスト）と engine を返す。
    /// - 処理の例外：生テキストを `fallback_error` として返す。
    /// - 残時間超過：処理をキャンセルし、生テキストを `fallback_timeout` として返す。
    /// - 外部キャンセル：観測イベントを書かずにキャンセルとして終わる。
    /// </remarks>
    public static async Task<CleanupGateResult> RunAsync(
        string? rawText,
        TimeSpan elapsedSinceStop,
        Func<TimeSpan, CancellationToken, Task<(string Text, string? Engine)>> operation,
        DiagnosticLogger? logger = null,
        string? traceId = null,
        CancellationToken cancellationToken = default)
    {
        string text = rawText ?? string.Empty;
        // The raw text is normalized to empty first, so a null input gets the 3 s tier and the
        // raw-text fallback returns an empty string.
        TimeSpan remaining = RemainingSinceStop(elapsedSinceStop, text);
        var sw = Stopwatch.StartNew();

        // For example, 40 chars give a 4 s budget, and 4.5 s already elapsed leaves −0.5 s, so the
        // operation is never started.
        if (remaining <= TimeSpan.Zero)
        {
            logger?.Event("cleanup_budget_fallback", traceId,
                FallbackFields(text, elapsedSinceStop));
            return new CleanupGateResult(text, true, "fallback_budget_exhausted", true);
        }

        logger?.Event("cleanup_budget", traceId,
            BudgetFields(text, elapsedSinceStop));

        // The gate is shared by the operation task and the timer task, so exactly one of them sets
        // the completion source.
        var gate = new OneShotGate();
        var tcs = new TaskCompletionSource<CleanupGateResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            // 整形処理は ThreadPool へ逃がす。
            _ = Task.Run(async () =>
            {
                try
                {
                    (string resultText, string? engine) =
                        await operation(remaining, linkedCts.Token).ConfigureAwait(false);
                    // If the timer has already claimed the gate, this result is discarded even
                    // though the operation finished.
                    if (gate.TryClaim())
                    {
                        // A null or empty result from the operation falls back to the raw text,
                        // but it still reports the engine and is not marked as a fallback.
                        string effective = string.IsNullOrEmpty(resultText) ? text : resultText;
                        tcs.TrySetResult(new CleanupGateResult(effective, false, engine, false));
                    }
                }
                catch (OperationCanceledException)
                    when (cancellationToken.IsCancellationRequested)
                {
                    // 外部キャンセル：観測イベントは書かない。
                    if (gate.TryClaim())
                    {
                        tcs.TrySetCanceled(cancellationToken);
                    }
                }
                catch
                {
                    // 処理が捕捉しなかった例外は生テキストで fallback。既に他が勝っていれば何もしない。
                    if (gate.TryClaim())
                    {
                        // This catch also receives the exception the operation throws when the
                        // timer cancels it, but the timer already holds the gate, so nothing is
                        // logged twice. The elapsed value in the fields stays measured from the
                        // stop.
                        logger?.Event("cleanup_budget_fallback", traceId,
                            FallbackFields(text, elapsedSinceStop + sw.Elapsed));
                        tcs.TrySetResult(new CleanupGateResult(
                            text, true, "fallback_error", false));
                    }
                }
            });

            // 残時間ハード：残時間経過で処理をキャンセルして打ち切る。
            _ = Task.Run(async () =>
            {
                try
                {
                    // The delay observes the linked token, so a caller cancellation ends it early.
                    await Task.Delay(remaining, linkedCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // 外部キャンセル以外による中断では何もしない。
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                }

                if (gate.TryClaim())
                {
                    // Cancelling the linked source tells the running operation to stop after the
                    // timeout or after an external cancellation.
                    try { linkedCts.Cancel(); } catch { }
                    if (cancellationToken.IsCancellationRequested)
                    {
                        tcs.TrySetCanceled(cancellationToken);
                    }
                    else
                    {
                        logger?.Event("cleanup_budget_fallback", traceId,
                            FallbackFields(text, elapsedSinceStop + sw.Elapsed));
                        tcs.TrySetResult(new CleanupGateResult(
                            text, true, "fallback_timeout", true));
                    }
                }
            });

            // The method waits only for whichever path claimed the gate first, not for the
            // operation itself to finish.
            return await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            linkedCts.Dispose();
        }
    }

    /// <summary>最初の CAS だけが勝つ one-shot ガード。</summary>
    public sealed class OneShotGate
    {
        /// <summary>
        /// 0 means unclaimed and 1 means claimed. The value is never reset, so each gate decides
        /// once.
        /// </summary>
        private int _claimed;

        /// <summary>最初の呼出しだけ true。</summary>
        public bool TryClaim() => Interlocked.CompareExchange(ref _claimed, 1, 0) == 0;
    }
}
