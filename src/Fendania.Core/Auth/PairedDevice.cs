namespace Fendania.Core.Auth;

/// <summary>
/// One device paired to the signed-in account, as listed in a
/// 409 device_limit_exceeded body from an auth call.
/// </summary>
public sealed record PairedDevice(
    string Id,
    string Name,
    string Platform,
    string? LastSeenAt,
    bool Current);
