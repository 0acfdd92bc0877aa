namespace Fendania.Core.Auth;

public sealed class AuthException : Exception
{
    /// <summary>
    /// The message names only the kind; the retry delay and device challenge are carried only in
    /// properties, so callers should read those rather than parse text.
    /// </summary>
    public AuthException(
        AuthErrorKind kind,
        int? retryAfterSeconds = null,
        DeviceLimitChallenge? deviceLimit = null,
        Exception? innerException = null)
        : base($"Auth error: {kind}", innerException)
    {
        Kind = kind;
        RetryAfterSeconds = retryAfterSeconds;
        DeviceLimit = deviceLimit;
    }

    public AuthErrorKind Kind { get; }
    /// <summary>
    /// Null unless the thrower supplied a delay.
    /// </summary>
    public int? RetryAfterSeconds { get; }

    /// <summary>
    /// Populated only for DeviceLimitExceeded. Retry auth verification with
    /// replaceDeviceIds once the user picks which paired devices to remove.
    /// </summary>
    public DeviceLimitChallenge? DeviceLimit { get; }
}
