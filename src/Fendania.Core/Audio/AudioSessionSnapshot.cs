namespace Fendania.Core.Audio;

/// <summary>
/// An enumerated render (output) audio session. Only the metadata the
/// cross-platform core needs to plan ducking: stable instance id, owning
/// process id, current mute state, and whether it is the Windows system-sounds
/// session. Core consumes these as pure data behind IAudioSessionController.
/// </summary>
public sealed record AudioSessionSnapshot(
    string SessionInstanceId,
    int ProcessId,
    bool IsMuted,
    bool IsSystemSounds);
