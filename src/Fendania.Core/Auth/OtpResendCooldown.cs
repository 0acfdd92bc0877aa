/*
 * Tracks when the next one-time code may be requested, using an injectable clock. Start sets a
 * deadline, SyncServerWait sets it from the server's wait hint, and Clear removes it.
 * RemainingSeconds, and CanResend through it, compare the deadline with the clock. The instance is
 * not synchronized.
 */
namespace Fendania.Core.Auth
{
    /// <summary>
    /// OTP resend cooldown, 60s by default.
    /// </summary>
    public sealed class OtpResendCooldown
    {
        private readonly Func<DateTimeOffset> _utcNowProvider;
        private readonly int _defaultCooldownSeconds;
        /// <summary>
        /// A null deadline means a resend is allowed now.
        /// </summary>
        private DateTimeOffset? _availableAt;

        public OtpResendCooldown(
            Func<DateTimeOffset>? utcNowProvider = null,
            int defaultCooldownSeconds = 60)
        {
            // A default of zero is allowed and means no cooldown.
            if (defaultCooldownSeconds < 0) throw new ArgumentOutOfRangeException(nameof(defaultCooldownSeconds));
            _utcNowProvider = utcNowProvider ?? (() => DateTimeOffset.UtcNow);
            _defaultCooldownSeconds = defaultCooldownSeconds;
        }

        public int RemainingSeconds
        {
            get
            {
                if (_availableAt is null) return 0;
                TimeSpan remaining = _availableAt.Value - _utcNowProvider();
                if (remaining <= TimeSpan.Zero)
                {
                    // Reading the property clears an expired deadline, so later reads return 0
                    // without a time check.
                    _availableAt = null;
                    return 0;
                }

                // Partial seconds round up: 0.2 s left reports 1, so the value reaches 0 only once
                // the wait is really over.
                return (int)Math.Ceiling(remaining.TotalSeconds);
            }
        }

        public bool CanResend => RemainingSeconds == 0;

        public void Start(int? seconds = null)
        {
            int cooldownSeconds = seconds ?? _defaultCooldownSeconds;
            // Zero or negative seconds clear the cooldown rather than set a past deadline.
            _availableAt = cooldownSeconds <= 0
                ? null
                : _utcNowProvider().AddSeconds(cooldownSeconds);
        }

        /// <summary>
        /// Restarts the cooldown from the server's retry hint (at least one second).
        /// </summary>
        public void SyncServerWait(int retryAfterSeconds) => Start(Math.Max(1, retryAfterSeconds));

        /// <summary>
        /// Enables an immediate resend.
        /// </summary>
        public void Clear() => _availableAt = null;
    }
}
