using NAudio.CoreAudioApi;

namespace Fendania.Core.Audio;

/// <summary>
/// <see cref="IAudioSessionController"/> over WASAPI (NAudio): the audio sessions of the default
/// render device, their owning process, mute state and the system-sounds flag.
/// </summary>
public sealed class WindowsAudioSessionDucker : IAudioSessionController
{
    public IReadOnlyList<AudioSessionSnapshot> EnumerateRenderSessions()
    {
        var snapshots = new List<AudioSessionSnapshot>();
        if (!OperatingSystem.IsWindows())
        {
            return snapshots;
        }

        try
        {
            // The visitor always returns false, so every session is visited.
            ForEachSession(session =>
            {
                snapshots.Add(new AudioSessionSnapshot(
                    session.GetSessionInstanceIdentifier,
                    (int)session.GetProcessID,
                    session.SimpleAudioVolume.Mute,
                    session.IsSystemSoundsSession));
                return false;
            });
        }
        catch (Exception)
        {
            // No render device or the audio service is gone: nothing to duck.
        }
        return snapshots;
    }

    public bool TrySetSessionMute(string sessionInstanceId, bool mute)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(sessionInstanceId))
        {
            return false;
        }

        try
        {
            // This is true only when a session with this exact id was found and its mute was set.
            // It is false when no session matches.
            return ForEachSession(session =>
            {
                if (!string.Equals(session.GetSessionInstanceIdentifier, sessionInstanceId, StringComparison.Ordinal))
                {
                    return false;
                }
                session.SimpleAudioVolume.Mute = mute;
                return true;
            });
        }
        catch (Exception)
        {
            // Any failure from the audio stack is reported as false, not thrown.
            return false;
        }
    }

    /// <summary>Visits the sessions of the default render device until <paramref name="visit"/> returns true.</summary>
    private static bool ForEachSession(Func<AudioSessionControl, bool> visit)
    {
        using var enumerator = new MMDeviceEnumerator();
        // The enumerator and device are created fresh on every call, so a change of default render
        // device is picked up.
        using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        var manager = device.AudioSessionManager;
        // Refreshes the session list so sessions created since the last call are included.
        manager.RefreshSessions();
        var sessions = manager.Sessions;
        for (var i = 0; i < sessions.Count; i++)
        {
            // Each session is disposed right after its visit, so a visitor must not keep a
            // reference to it.
            using var session = sessions[i];
            if (visit(session))
            {
                return true;
            }
        }
        return false;
    }
}
