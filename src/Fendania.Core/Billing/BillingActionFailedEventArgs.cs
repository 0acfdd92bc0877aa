namespace Fendania.Core.Billing;

/// <summary>Raised when a billing action (open upgrade/portal/redeem page) fails, so the UI can show a
/// friendly localized message instead of failing silently.</summary>
public sealed class BillingActionFailedEventArgs : EventArgs
{
    /// <summary>
    /// Null when the failure has no exception, such as a missing or non-https URL.
    /// </summary>
    public Exception? Error { get; init; }
}
