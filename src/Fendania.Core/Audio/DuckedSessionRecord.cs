namespace Fendania.Core.Audio
{
    /// <summary>
    /// A ducked audio session recorded while muted, identified by its session instance id plus the
    /// owning process.
    /// </summary>
    public sealed record DuckedSessionRecord(string SessionInstanceId, int ProcessId);
}
