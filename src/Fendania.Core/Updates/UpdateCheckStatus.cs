/*
 * Names the four outcomes that an update check can end with.
 */
namespace Fendania.Core.Updates;

public enum UpdateCheckStatus
{
    UpToDate,
    UpdateAvailable,
    SignInRequired,
    Failed
}
