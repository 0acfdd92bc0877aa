/*
 * Holds the kinds of sign-in error and the three outcomes that DeleteAccountFlow reports.
 */
namespace Fendania.Core.Auth;

public enum AuthErrorKind
{
    Unavailable,
    Offline,
    TooSoon,
    WrongCode,
    Expired,
    BadEmail,
    DeviceLimitExceeded
}

public enum DeleteAccountStatus
{
    Deleted,
    SubscriptionActive,
    SignInRequired
}
