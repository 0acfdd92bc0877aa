/*
 * Delete-account outcome: a status plus read-only list of active channels.
 */
namespace Fendania.Core.Auth;

public sealed record DeleteAccountResult(
    DeleteAccountStatus Status,
    IReadOnlyList<string> ActiveChannels);
