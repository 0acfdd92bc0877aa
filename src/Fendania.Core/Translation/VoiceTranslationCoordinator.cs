/*
 * Runs one translation round for a finished transcript. The trimmed text goes to the translation
 * API with request hedging, and the result (or the raw transcript when the response text is blank)
 * goes either to an in-window preview callback or to injection into the target window. One history
 * entry is then written. Partial transcripts are tracked separately under a lock, broadcast
 * through InWindowPartialUpdated and cleared at the start of each round. StatusChanged reports
 * translating, idle, quota_exceeded, cancelled and fallback_raw, and a 402 or a cancellation of
 * the caller's token is rethrown after its status.
 */
using Fendania.Core.Diagnostics;
using Fendania.Core.Localization;
using Fendania.Core.Net;
using Fendania.Core.Sync;
using Fendania.Core.Storage;
using Fendania.Core.Text;

namespace Fendania.Core.Translation;

/// <summary>
/// 翻译轮协调器：对原始转写请求一次翻译，并把译文注入目标窗口或交给窗内预览；
/// 翻译失败则降级回退原始转写。
/// </summary>
public sealed class VoiceTranslationCoordinator
{
    private readonly FendaniaApiClient _apiClient;
    private readonly TextInjectionService _textInjector;
    private readonly IDetachedResultHost _detachedHost;
    private readonly HistoryStore _history;
    private readonly AppSettingsStore _settings;
    private readonly DictionaryStore _dictionary;
    private readonly DiagnosticLogger _logger;
    private readonly Func<DateTimeOffset> _clock;
    private readonly TimeSpan _hedgeDelay;
    /// <summary>
    /// Guards _latestPartial only; events are raised outside it.
    /// </summary>
    private readonly object _gate = new();
    private string _latestPartial = string.Empty;

    public VoiceTranslationCoordinator(
        FendaniaApiClient apiClient,
        TextInjectionService textInjector,
        IDetachedResultHost detachedHost,
        HistoryStore history,
        AppSettingsStore settings,
        DiagnosticLogger logger,
        DictionaryStore dictionary = null,
        Func<DateTimeOffset> clock = null,
        TimeSpan? hedgeDelay = null)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _textInjector = textInjector ?? throw new ArgumentNullException(nameof(textInjector));
        _detachedHost = detachedHost ?? throw new ArgumentNullException(nameof(detachedHost));
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // This may stay null, in which case BuildTranslateOptions sends no custom terms.
        _dictionary = dictionary;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _hedgeDelay = hedgeDelay ?? RequestHedge.DefaultDelay;
    }

    public event EventHandler<string> InWindowPartialUpdated;

    public event EventHandler<string> StatusChanged;

    public string LatestPartial
    {
        get
        {
            lock (_gate)
            {
                return _latestPartial;
            }
        }
    }

    public void ObservePartialTranscript(string partialText)
    {
        var normalized = partialText ?? string.Empty;
        lock (_gate)
        {
            _latestPartial = normalized;
        }

        // Raised after the lock is released, so handlers run without holding _gate.
        InWindowPartialUpdated?.Invoke(this, normalized);
    }

    public void ResetPartial()
    {
        ObservePartialTranscript(string.Empty);
    }

    /// <summary>
    /// 完成一轮翻译。提供窗内预览回调时以最终译文回调、不注入；否则把译文注入目标窗口。
    /// </summary>
    public async Task<TranslationRoundResult> CompleteRoundAsync(
        string rawTranscript,
        int audioMs,
        nint targetHwnd,
        string targetLanguage = null,
        Action<string> inWindowPreviewCallback = null,
        string traceId = null,
        CancellationToken cancellationToken = default)
    {
        var trimmedRaw = (rawTranscript ?? string.Empty).Trim();
        // An explicit targetLanguage wins over the saved active target. Either one is normalized,
        // so an unknown value translates to English.
        var canonicalTarget = TranslationTargets.NormalizeCode(targetLanguage ?? _settings.Current.ActiveTranslateTarget);
        ResetPartial();

        // Blank input ends the round before any status event, API call or history entry, with a
        // null injection outcome.
        if (string.IsNullOrEmpty(trimmedRaw))
        {
            return new TranslationRoundResult(false, false, string.Empty, string.Empty, canonicalTarget, null);
        }

        StatusChanged?.Invoke(this, "translating");
        var options = BuildTranslateOptions();
        try
        {
            // 客户端仅保留最小结果防呆（空结果/本地异常则回退原始转写）。
            var translateResponse = await _apiClient.TranslateAsync(
                trimmedRaw,
                canonicalTarget,
                options,
                traceId,
                useHedge: true,
                hedgeDelay: _hedgeDelay,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            // A blank response counts as a soft failure: the raw transcript becomes the output,
            // UsedFallbackRawText is true and the history rule is told translation did not
            // succeed. The round still reports idle.
            var translatedText = string.IsNullOrWhiteSpace(translateResponse.Text)
                ? trimmedRaw
                : translateResponse.Text.Trim();
            var usedFallback = string.IsNullOrWhiteSpace(translateResponse.Text);

            var isTranslated = TranslationHistoryRule.IsTranslated(
                requested: true,
                skippedRaw: false,
                interrupted: false,
                succeeded: !string.IsNullOrWhiteSpace(translateResponse.Text));

            TextInjectionOutcome injection = null;
            // With a preview callback nothing is injected, and the result's InjectionOutcome stays
            // null.
            if (inWindowPreviewCallback is not null)
            {
                inWindowPreviewCallback(translatedText);
            }
            else
            {
                injection = await _textInjector.InjectAsync(
                    translatedText,
                    targetHwnd,
                    traceId: traceId,
                    ct: cancellationToken).ConfigureAwait(false);
            }

            // History stores the trimmed raw transcript both as the raw text and as the original.
            RecordHistory(trimmedRaw, translatedText, audioMs, isTranslated, trimmedRaw, failure: null);
            StatusChanged?.Invoke(this, "idle");
            return new TranslationRoundResult(isTranslated, usedFallback, translatedText, trimmedRaw, canonicalTarget, injection);
        }
        catch (FendaniaApiException ex) when (ex.StatusCode == 402)
        {
            // 402 额度/配额错误单独呈现：冒泡给主控专用提示入口，
            // 不按普通网络/服务错误对待、不显示原始转写。
            StatusChanged?.Invoke(this, "quota_exceeded");
            // Quota errors skip history and the fallback display entirely, and the caller receives
            // the exception.
            throw;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // 用户中途取消：不展示原始文本、不展示云端错误文案；只落一条取消历史。
            RecordHistory(trimmedRaw, clean: string.Empty, audioMs, translated: false, original: null, failure: "cancelled", cancelled: true);
            // The filter matches only cancellation of this round's token. An
            // OperationCanceledException raised for any other reason is handled by the general
            // catch as a translation failure.
            StatusChanged?.Invoke(this, "cancelled");
            throw;
        }
        catch (Exception ex)
        {
            // 翻译失败：回退原始转写。
            _logger.Event("cleanup_request_error", traceId, DiagnosticLogger.ErrorFields(ex));
            // Exceptions from injection or from the preview callback also reach this catch, so the
            // raw transcript is shown here even after a successful API call.
            if (inWindowPreviewCallback is not null)
            {
                inWindowPreviewCallback(trimmedRaw);
            }
            else
            {
                // Without a preview, the raw text is not injected but handed to the detached host
                // with reason "translate_failed".
                _detachedHost.ShowDetachedResult(trimmedRaw, "translate_failed");
            }

            var isTranslated = TranslationHistoryRule.IsTranslated(
                requested: true,
                skippedRaw: false,
                interrupted: false,
                succeeded: false);
            RecordHistory(trimmedRaw, trimmedRaw, audioMs, isTranslated, trimmedRaw, failure: "translate");

            StatusChanged?.Invoke(this, "fallback_raw");
            return new TranslationRoundResult(false, true, trimmedRaw, trimmedRaw, canonicalTarget, null);
        }
    }

    private Dictionary<string, object> BuildTranslateOptions()
    {
        var options = new Dictionary<string, object>(StringComparer.Ordinal);
        var terms = _dictionary?.ActiveTerms;
        // Empty or missing terms leave the map empty rather than sending an empty custom_terms
        // list.
        if (terms is not null && terms.Count > 0)
        {
            options["custom_terms"] = terms;
        }

        return options;
    }

    private void RecordHistory(string raw, string clean, int audioMs, bool translated, string original, string failure, bool cancelled = false)
    {
        var settings = _settings.Current;
        // Translated and cancelled flags are stored as true or null, never false. AudioMs is
        // clamped so that a negative duration is recorded as 0.
        var entry = new HistoryEntry(
            Id: Guid.NewGuid().ToString("D").ToLowerInvariant(),
            DateMs: _clock().ToUnixTimeMilliseconds(),
            Raw: raw,
            Clean: clean,
            AudioMs: Math.Max(0, audioMs),
            Flagged: false,
            Translated: translated ? true : null,
            Original: original,
            null,
            null,
            cancelled ? true : null,
            null,
            failure);
        // The current SaveHistory and HistoryDays settings are read at write time and passed with
        // every entry.
        _history.Record(entry, settings.SaveHistory, settings.HistoryDays);
    }
}
