namespace Fendania.Core.Audio;

/// <summary>The render sessions of the default output device, as <see cref="AudioDuckingCoordinator"/> mutes and restores them.</summary>
public interface IAudioSessionController
{
    /// <summary>
    /// A snapshot at call time; mute states may change right after.
    /// </summary>
    IReadOnlyList<AudioSessionSnapshot> EnumerateRenderSessions();

    /// <summary>Sets the mute of the session with <paramref name="sessionInstanceId"/>; false when it is gone or refused.</summary>
    bool TrySetSessionMute(string sessionInstanceId, bool mute);
}
