/*
 * Tracks the signed-in owner's billing plan and the usage counted on this device, keeping all
 * mutable state behind one lock on _gate. AddUsage and AddRawWords add to pending counters, and
 * FlushUsageAsync posts them; RefreshAsync flushes pending words, reads v1/me, and stores the
 * parsed plan both in memory and in an account-scoped secret so the next start or owner switch can
 * reload it. Checkout, portal and redeem actions open a browser page and start an awaited-payment
 * window, which RefreshOnWindowReturnAsync then polls against until Pro appears. An epoch counter
 * lets ResetForOwnerChange invalidate refreshes and poll loops that are still in flight.
 */
using System.Net.Http;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using Fendania.Core.Diagnostics;
using Fendania.Core.Net;
using Fendania.Core.Storage;

namespace Fendania.Core.Billing;

public sealed class BillingService
{
    public const string AppleSubscriptionsUrl = "https://apps.apple.com/account/subscriptions";

    /// <summary>
    /// A non-forced RefreshAsync is skipped when the last refresh started no more than this long
    /// ago.
    /// </summary>
    private static readonly TimeSpan DefaultRefreshThrottle = TimeSpan.FromSeconds(60);
    /// <summary>
    /// RefreshOnWindowReturnAsync polls only when a checkout, portal or redeem action began less
    /// than this long before the window return.
    /// </summary>
    private static readonly TimeSpan AwaitingPaymentWindow = TimeSpan.FromMinutes(30);
    // The Pro payment webhook lands a moment after the buyer returns to the app, so the
    // post-return refresh polls a few times instead of trusting one immediate read.
    private static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Prefix of the secret name; ResolvePlanCacheKey appends a per-owner hash so each owner's
    /// cached plan lives under its own key.
    /// </summary>
    private const string PlanCacheSecretKey = "plan_info";

    private readonly FendaniaApiClient _apiClient;
    private readonly DpapiCredentialStore _credentials;
    private readonly DiagnosticLogger _logger;
    /// <summary>
    /// The clock, delay and browser opener are injectable; the constructor falls back to UtcNow,
    /// Task.Delay and the system browser.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Action<Uri> _openExternalUrl;
    private readonly TimeSpan _refreshThrottle;
    private readonly TimeSpan _pollInterval;
    /// <summary>
    /// The constructor clamps this to zero or more; zero means a window return does one forced
    /// refresh and no polling.
    /// </summary>
    private readonly int _maxPollAttempts;
    private readonly bool _isStorePackaged;

    /// <summary>
    /// Guards every mutable field below; no await happens while it is held, and events are raised
    /// only after it is released.
    /// </summary>
    private readonly object _gate = new();
    private PlanInfo? _plan;
    /// <summary>
    /// MinValue makes the first non-forced refresh pass the throttle check.
    /// </summary>
    private DateTimeOffset _lastRefreshUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Set by NotifyQuotaHit, otherwise recomputed from each stored plan's IsExhausted; an owner
    /// reset clears it.
    /// </summary>
    private bool _hitQuota;
    /// <summary>
    /// Set when a checkout, portal or redeem page is opened; cleared when a Pro plan is stored or
    /// the owner changes.
    /// </summary>
    private DateTimeOffset? _awaitingPaymentSinceUtc;
    /// <summary>
    /// Together with _rerunRequested this makes RefreshAsync single-flight: a forced call arriving
    /// while one runs queues exactly one more forced refresh instead of running in parallel.
    /// </summary>
    private bool _refreshRunning;
    private bool _rerunRequested;
    /// <summary>
    /// Incremented on each owner change; async work captures it and drops its results when the
    /// value no longer matches.
    /// </summary>
    private int _epoch;
    /// <summary>
    /// Token source for the current window-return poll loop; a newer window return or an owner
    /// change cancels and replaces it.
    /// </summary>
    private CancellationTokenSource? _pollCts;
    /// <summary>
    /// Usage counted since the last successful flush; it is moved out under the lock and added back
    /// if the post fails.
    /// </summary>
    private int _pendingAudioMs;
    private int _pendingDictations;
    private int _pendingCommands;
    private int _pendingWords;

    public BillingService(
        FendaniaApiClient apiClient,
        DpapiCredentialStore credentials,
        DiagnosticLogger logger,
        Func<DateTimeOffset>? clock = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Action<Uri>? openExternalUrl = null,
        TimeSpan? refreshThrottle = null,
        TimeSpan? pollInterval = null,
        int maxPollAttempts = 10,
        bool isStorePackaged = false)
    {
        _apiClient = apiClient;
        _credentials = credentials;
        _logger = logger;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _delay = delay ?? Task.Delay;
        _openExternalUrl = openExternalUrl ?? OpenInSystemBrowser;
        _refreshThrottle = refreshThrottle ?? DefaultRefreshThrottle;
        _pollInterval = pollInterval ?? DefaultPollInterval;
        _maxPollAttempts = Math.Max(0, maxPollAttempts);
        _isStorePackaged = isStorePackaged;
        // The cached plan is loaded synchronously, so CurrentPlan and IsExhausted have a value
        // before any network call.
        LoadCachedPlanForActiveOwner();
    }

    /// <summary>
    /// Raised outside the lock after a quota hit, an owner reset, an applied server plan, or a
    /// refresh that stored a new plan.
    /// </summary>
    public event EventHandler? PlanChanged;

    /// <summary>Raised when a billing action fails (e.g. opening the upgrade/portal page), after it is
    /// logged. Lets the UI show a friendly localized message with guidance instead of failing silently.</summary>
    public event EventHandler<BillingActionFailedEventArgs>? ActionFailed;

    /// <summary>
    /// Writes the log line first and then raises ActionFailed; error is null when the server
    /// answered but gave no usable https URL.
    /// </summary>
    private void NotifyActionFailed(Exception? error, string log)
    {
        _logger.Write(log);
        ActionFailed?.Invoke(this, new BillingActionFailedEventArgs { Error = error });
    }

    public PlanInfo? CurrentPlan
    {
        get
        {
            lock (_gate)
            {
                return _plan;
            }
        }
    }

    public bool HitQuota
    {
        get
        {
            lock (_gate)
            {
                return _hitQuota;
            }
        }
    }

    public DateTimeOffset? AwaitingPaymentSinceUtc
    {
        get
        {
            lock (_gate)
            {
                return _awaitingPaymentSinceUtc;
            }
        }
    }

    /// <summary>
    /// Redemption is offered only when the constructor was told the build is not store-packaged.
    /// </summary>
    public bool AllowsRedemption => !_isStorePackaged;

    /// <summary>Quota exceeded per the server plan snapshot (or the local quota-hit flag).</summary>
    public bool IsExhausted
    {
        get
        {
            lock (_gate)
            {
                // The plan is judged at the injected clock's current time, and the local flag wins
                // even when the snapshot says quota is left.
                return _hitQuota || (_plan is { } plan && plan.IsExhausted(_clock()));
            }
        }
    }

    /// <summary>True when usage has been counted but not yet flushed to the server.</summary>
    public bool HasPendingWords
    {
        get
        {
            lock (_gate)
            {
                return _pendingWords > 0;
            }
        }
    }

    /// <summary>Whether a new sentence may begin dictation: false once the quota is exhausted.</summary>
    public bool CanBeginSentence() => !IsExhausted;

    /// <summary>
    /// Sets the flag at once so CanBeginSentence turns false, notifies listeners, then starts a
    /// forced refresh without awaiting it; the next stored plan recomputes the flag from the server
    /// snapshot.
    /// </summary>
    public void NotifyQuotaHit()
    {
        _logger.Write("billing: quota_hit");
        lock (_gate)
        {
            _hitQuota = true;
        }
        PlanChanged?.Invoke(this, EventArgs.Empty);
        _ = RefreshAsync(force: true);
    }

    /// <summary>Drops all owner-scoped state: bumps the epoch (so in-flight responses from the old owner are
    /// ignored), zeroes pending usage and the cached plan, and loads the new owner's cache.</summary>
    public void ResetForOwnerChange()
    {
        // Everything is cleared in one locked step, so no reader sees a mix of old and new owner
        // state.
        lock (_gate)
        {
            // In-flight RefreshAsync calls and poll loops compare against this value and discard
            // their results.
            _epoch++;
            _pollCts?.Cancel();
            _pollCts?.Dispose();
            _pollCts = null;
            // Clearing the running flag lets the new owner's refresh start at once; the old
            // refresh's finally block sees the changed epoch and skips its rerun.
            _refreshRunning = false;
            _rerunRequested = false;
            // MinValue lets the next non-forced refresh through the throttle immediately.
            _lastRefreshUtc = DateTimeOffset.MinValue;
            _awaitingPaymentSinceUtc = null;
            _hitQuota = false;
            _pendingAudioMs = 0;
            _pendingDictations = 0;
            _pendingCommands = 0;
            _pendingWords = 0;
            _plan = null;
        }

        // The new owner's cache is loaded after the reset, then listeners are told once.
        LoadCachedPlanForActiveOwner();
        PlanChanged?.Invoke(this, EventArgs.Empty);
    }

    private void LoadCachedPlanForActiveOwner()
    {
        // A null plan from the cache leaves _hitQuota false.
        var cached = PlanInfo.FromJson(_credentials.GetAccountScopedSecret(ResolvePlanCacheKey()));
        lock (_gate)
        {
            _plan = cached;
            _hitQuota = cached?.IsExhausted(_clock()) ?? false;
        }
    }

    /// <summary>
    /// The owner is the trimmed, lower-cased account id, else the session token or invite code,
    /// else ActiveOwner, else the literal anon. It is SHA-256 hashed and the first 16 hex digits,
    /// lower-cased, are appended, giving plan_info_ followed by 16 hex characters.
    /// </summary>
    private string ResolvePlanCacheKey()
    {
        var owner = !string.IsNullOrWhiteSpace(_credentials.AccountId)
            ? _credentials.AccountId.Trim().ToLowerInvariant()
            : CurrentOwnerCredentialsKey() ?? _credentials.ActiveOwner ?? "anon";
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(owner)))[..16].ToLowerInvariant();
        return PlanCacheSecretKey + "_" + hash;
    }

    /// <summary>Records one finished dictation utterance (locally counted before send).</summary>
    public void AddUsage(int audioMs, bool isCommand)
    {
        lock (_gate)
        {
            // Negative durations count as zero.
            _pendingAudioMs += Math.Max(0, audioMs);
            // Each call counts one utterance, as either a command or a dictation.
            if (isCommand)
            {
                _pendingCommands++;
            }
            else
            {
                _pendingDictations++;
            }
        }
    }

    /// <summary>Counts words locally for fair-use measurement and cheap free-tier warning detection.</summary>
    public int AddRawWords(string text)
    {
        // Text with no words returns 0 without taking the lock; otherwise the count is added to
        // the pending total and returned.
        var words = WordCounter.CountWords(text);
        if (words <= 0)
        {
            return 0;
        }

        lock (_gate)
        {
            _pendingWords += words;
        }

        return words;
    }

    /// <summary>Sends queued usage counters. Called right before a refresh so quota / overage state is
    /// current when rendered. Never throws.</summary>
    public async Task FlushUsageAsync(CancellationToken cancellationToken = default)
    {
        // Without a session token or invite code there is no owner to post for, so the counters
        // stay queued.
        if (string.IsNullOrWhiteSpace(_credentials.SessionToken)
            && string.IsNullOrWhiteSpace(_credentials.InviteCode))
        {
            return;
        }

        int audioMs;
        int dictations;
        int commands;
        int words;
        // Counters are snapshotted and zeroed in one locked step, so usage added during the post
        // is kept for the next flush rather than lost or sent twice.
        lock (_gate)
        {
            audioMs = _pendingAudioMs;
            dictations = _pendingDictations;
            commands = _pendingCommands;
            words = _pendingWords;
            // Nothing counted means no request.
            if (audioMs == 0 && dictations == 0 && commands == 0 && words == 0)
            {
                return;
            }

            _pendingAudioMs = 0;
            _pendingDictations = 0;
            _pendingCommands = 0;
            _pendingWords = 0;
        }

        // The body carries audio_ms plus the dictation, command and word counts under their own
        // names.
        var body = JsonSerializer.Serialize(new
        {
            audio_ms = audioMs,
            dictations,
            commands,
            words
        });

        try
        {
            // The response document is disposed right away; only success or failure matters here.
            using var _ = await _apiClient
                .SendPersonalJsonAsync("v1/usage", HttpMethod.Post, body, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any failure, cancellation included, adds the snapshot back to whatever accumulated
            // meanwhile, so no usage is dropped; the error is only logged.
            lock (_gate)
            {
                _pendingAudioMs += audioMs;
                _pendingDictations += dictations;
                _pendingCommands += commands;
                _pendingWords += words;
            }

            _logger.Write("usage flush error: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Reads v1/me and stores the plan it yields. It returns early with no owner, while another
    /// refresh runs (a forced call then queues a rerun), or when not forced and within the
    /// throttle: with the 60-second default, a call 45 seconds after the last start returns at
    /// once, one at 61 seconds proceeds.
    /// </summary>
    public async Task RefreshAsync(bool force = false, CancellationToken cancellationToken = default)
    {
        var owner = CurrentOwnerCredentialsKey();
        if (owner is null)
        {
            return;
        }

        bool rerun;
        int capturedEpoch;
        lock (_gate)
        {
            if (_refreshRunning)
            {
                if (force)
                {
                    _rerunRequested = true;
                }

                return;
            }

            if (!force && _clock() - _lastRefreshUtc <= _refreshThrottle)
            {
                return;
            }

            _refreshRunning = true;
            // The timestamp is taken at the start, so a failed refresh still counts toward the
            // throttle.
            _lastRefreshUtc = _clock();
            // Captured for the staleness checks after the await.
            capturedEpoch = _epoch;
        }

        rerun = false;
        var changed = false;
        try
        {
            // Only pending words trigger the flush here; audio and utterance counters alone wait
            // for a later flush.
            if (HasPendingWords)
            {
                await FlushUsageAsync(cancellationToken).ConfigureAwait(false);
            }

            using var document = await _apiClient
                .SendPersonalJsonAsync("v1/me", HttpMethod.Get, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            // Parse may return null, in which case nothing is stored and no event is raised.
            var plan = PlanInfo.Parse(document.RootElement);

            lock (_gate)
            {
                // Discard stale data from a previous owner OR a since-logged-out owner.
                if (_epoch == capturedEpoch
                    && string.Equals(owner, CurrentOwnerCredentialsKey(), StringComparison.Ordinal)
                    && plan is not null)
            {
                // A Pro plan ends the awaited-payment window, which also stops any window-return
                // poll loop.
                if (plan.IsPro)
                {
                    _awaitingPaymentSinceUtc = null;
                }

                _plan = plan;
                _hitQuota = plan.IsExhausted(_clock());
                // The plan is cached under the current owner's key while the lock is still held.
                _credentials.SetAccountScopedSecret(ResolvePlanCacheKey(), plan.ToJson());
                changed = true;
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Failures other than cancellation are only logged; cancellation propagates after the
            // finally block runs.
            _logger.Write("plan refresh error: " + ex.GetType().Name);
        }
        finally
        {
            lock (_gate)
            {
                // Runs on every path, so a failed or cancelled refresh never leaves the service
                // marked as running.
                _refreshRunning = false;
                // A rerun queued during this refresh is honoured only if the owner did not change
                // meanwhile.
                rerun = _rerunRequested && _epoch == capturedEpoch;
                _rerunRequested = false;
            }
        }

        if (changed)
        {
            PlanChanged?.Invoke(this, EventArgs.Empty);
        }

        if (rerun && !cancellationToken.IsCancellationRequested)
        {
            // Forced, so the throttle timestamp this refresh just set does not skip the rerun.
            await RefreshAsync(force: true, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Free tier with ~1000 words left → force a fresh /v1/me read (so the "Upgrade" item
    /// appears once), otherwise a normal throttled refresh.</summary>
    public Task RefreshAfterUtteranceAsync(CancellationToken cancellationToken = default)
    {
        bool forceFresh;
        lock (_gate)
        {
            // Example: a free, enforced plan with Remaining 800 forces a refresh; Remaining 1200,
            // a non-free plan, or no plan takes the throttled path.
            forceFresh = _plan is { IsFree: true, Enforce: true, Remaining: < 1000 };
        }

        return RefreshAsync(force: forceFresh, cancellationToken);
    }

    /// <summary>Applies a plan snapshot that piggyback an authenticated /v1/session/status response —
    /// keeps the Fendania-hosted Pro state in sync without an extra round trip.</summary>
    public void ApplyServerPlan(JsonElement meRoot)
    {
        // Stores the parsed plan, counts as a refresh for the throttle, and writes the owner's
        // cache, all under the lock; a null parse changes nothing and raises no event.
        var plan = PlanInfo.Parse(meRoot);
        if (plan is null)
        {
            return;
        }

        lock (_gate)
        {
            _plan = plan;
            _hitQuota = plan.IsExhausted(_clock());
            _lastRefreshUtc = _clock();
            if (plan.IsPro)
            {
                _awaitingPaymentSinceUtc = null;
            }
            _credentials.SetAccountScopedSecret(ResolvePlanCacheKey(), plan.ToJson());
        }

        PlanChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Asks the server for a checkout URL and opens it in the browser.</summary>
    public async Task<Uri?> StartCheckoutAsync(CancellationToken cancellationToken = default)
    {
        _logger.Write("billing: upgrade_open");

        try
        {
            using var document = await _apiClient.SendPersonalJsonAsync(
                    "v1/checkout",
                    HttpMethod.Post,
                    "{}",
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // Only a string url property is accepted; anything else becomes null, which
            // Uri.TryCreate rejects.
            var uri = document.RootElement.TryGetProperty("url", out var urlElement)
                      && urlElement.ValueKind == JsonValueKind.String
                ? urlElement.GetString()
                : null;
            // Only absolute https URLs are opened; anything else is reported with a null error.
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var target)
                || !string.Equals(target.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                NotifyActionFailed(null, "checkout url failed: empty");
                return null;
            }

            lock (_gate)
            {
                // Starting the awaited-payment window before opening the browser lets the next
                // window return poll for Pro.
                _awaitingPaymentSinceUtc = _clock();
            }

            _openExternalUrl(target);
            return target;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            NotifyActionFailed(ex, "checkout url failed: " + ex.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Opens subscription management: the fixed subscriptions URL constant when the plan's Source
    /// matches the string below, ignoring case, otherwise a server-issued https portal URL.
    /// </summary>
    public async Task<Uri?> OpenBillingPortalAsync(CancellationToken cancellationToken = default)
    {
        // An Apple Pro subscription is managed by Apple — send it to Apple's own
        // subscription management instead of the server billing portal.
        string? source;
        lock (_gate)
        {
            source = _plan?.Source;
        }

        // That branch makes no request and starts no awaited-payment window.
        if (string.Equals(source, "apple", StringComparison.OrdinalIgnoreCase))
        {
            var appleUri = new Uri(AppleSubscriptionsUrl);
            _openExternalUrl(appleUri);
            return appleUri;
        }

        try
        {
            using var document = await _apiClient.SendPersonalJsonAsync(
                    "v1/billing/portal",
                    HttpMethod.Post,
                    "{}",
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            var uri = document.RootElement.TryGetProperty("url", out var urlElement)
                      && urlElement.ValueKind == JsonValueKind.String
                ? urlElement.GetString()
                : null;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var target)
                || !string.Equals(target.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                NotifyActionFailed(null, "portal url failed: empty");
                return null;
            }

            lock (_gate)
            {
                // Opening the portal also starts the awaited-payment window, so a plan change made
                // there is polled for on return.
                _awaitingPaymentSinceUtc = _clock();
            }

            _openExternalUrl(target);
            return target;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            NotifyActionFailed(ex, "portal url failed: " + ex.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Unlike checkout and portal, the awaited-payment window starts before the request, and a
    /// non-cancellation failure still opens a page: RedeemTarget.ResolveUrl receives the ticket URL
    /// or null plus the API base URI.
    /// </summary>
    public async Task<Uri?> OpenRedeemAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            _awaitingPaymentSinceUtc = _clock();
        }

        string? ticketUrl = null;
        try
        {
            using var document = await _apiClient.SendPersonalJsonAsync(
                    "v1/redeem/ticket",
                    HttpMethod.Post,
                    "{}",
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            if (document.RootElement.TryGetProperty("url", out var urlElement)
                && urlElement.ValueKind == JsonValueKind.String)
            {
                ticketUrl = urlElement.GetString();
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The failure is reported, then execution continues to the fallback target.
            NotifyActionFailed(ex, "redeem ticket failed: " + ex.GetType().Name);
        }

        var target = RedeemTarget.ResolveUrl(ticketUrl, _apiClient.BaseUri);

        _openExternalUrl(target);
        return target;
    }

    /// <summary>When Pro was awaiting payment and Pro still not active, poll a few times (the payment
    /// webhook may lag the return by a moment). Otherwise it is just one normal throttled read.</summary>
    public async Task RefreshOnWindowReturnAsync(CancellationToken cancellationToken = default)
    {
        CancellationTokenSource? cts;
        int epoch;
        bool awaitingPayment;
        lock (_gate)
        {
            // Polls only when a payment has been awaited for under 30 minutes and the plan is
            // missing or not Pro. Example: a checkout opened 10 minutes ago with a free plan
            // polls; one opened 40 minutes ago gets a single throttled refresh.
            awaitingPayment = _awaitingPaymentSinceUtc is { } since
                && _clock() - since < AwaitingPaymentWindow
                && _plan is null or { IsPro: false };
            epoch = _epoch;
            if (awaitingPayment)
            {
                // A previous poll loop is cancelled and replaced; its pending delay throws
                // OperationCanceledException, which ends it quietly.
                _pollCts?.Cancel();
                _pollCts?.Dispose();
                // Linked to the caller's token, so either can stop the loop.
                _pollCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts = _pollCts;
            }
            else
            {
                cts = null;
            }
        }

        // The first read is forced when polling, otherwise throttled.
        await RefreshAsync(force: awaitingPayment, cancellationToken).ConfigureAwait(false);
        if (!awaitingPayment || cts is null)
        {
            return;
        }

        var pollToken = cts.Token;
        try
        {
            // With the defaults this is up to 10 more forced refreshes 3 seconds apart, about 30
            // seconds after the first read.
            for (var attempt = 0; attempt < _maxPollAttempts; attempt++)
            {
                lock (_gate)
                {
                    // Stops once the owner changed, the awaited payment was cleared, or Pro is
                    // active.
                    if (_epoch != epoch
                        || _awaitingPaymentSinceUtc is null
                        || _plan is { IsPro: true })
                    {
                        return;
                    }
                }

                await _delay(_pollInterval, pollToken).ConfigureAwait(false);
                // Checked again after the delay because any of these can change while waiting.
                lock (_gate)
                {
                    if (_epoch != epoch
                        || _awaitingPaymentSinceUtc is null
                        || _plan is { IsPro: true })
                    {
                        return;
                    }
                }

                // Forced, so the previous attempt's throttle timestamp does not skip it; if a
                // refresh is already running, this only queues a rerun.
                await RefreshAsync(force: true, pollToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // New window-return polling replaces this one.
        }
    }

    private static void OpenInSystemBrowser(Uri uri) => ExternalBrowserLauncher.Open(uri);

    /// <summary>
    /// Identifies the owner by session token, else invite code; null means there is nobody to
    /// refresh for. RefreshAsync compares this value before and after its request to drop results
    /// for a switched or logged-out owner.
    /// </summary>
    private string? CurrentOwnerCredentialsKey()
    {
        if (!string.IsNullOrWhiteSpace(_credentials.SessionToken))
        {
            return _credentials.SessionToken;
        }

        if (!string.IsNullOrWhiteSpace(_credentials.InviteCode))
        {
            return _credentials.InviteCode;
        }

        return null;
    }
}
