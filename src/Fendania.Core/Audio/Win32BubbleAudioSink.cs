using System.Runtime.InteropServices;

namespace Fendania.Core.Audio;

/// <summary>
/// Production audio sink: hands bubble WAV bytes to winmm PlaySound as an
/// async memory play. The buffer is pinned until the next play; the
/// short bubble WAVs finish long before any replacement happens.
/// </summary>
internal sealed class Win32BubbleAudioSink : IBubbleAudioSink
{
    private const uint SndAsync = 0x0001;
    private const uint SndNoDefault = 0x0002;
    private const uint SndMemory = 0x0004;

    private readonly object _pinLock = new();
    private GCHandle _pinnedBuffer;

    [DllImport("winmm.dll", EntryPoint = "PlaySoundW", CharSet = CharSet.Unicode)]
    private static extern bool PlaySoundMemory(nint pszSound, nint hmod, uint fdwSound);

    public void PlayWav(byte[] wavBytes)
    {
        // winmm exists only on Windows; stay silent elsewhere.
        if (!OperatingSystem.IsWindows() || wavBytes.Length < 44)
        {
            return;
        }

        lock (_pinLock)
        {
            // Stop any cue still sounding, then re-pin and play asynchronously
            // so the caller returns before playback begins.
            PlaySoundMemory(0, 0, 0);
            if (_pinnedBuffer.IsAllocated)
            {
                _pinnedBuffer.Free();
            }

            _pinnedBuffer = GCHandle.Alloc(wavBytes, GCHandleType.Pinned);
            // SND_NODEFAULT keeps the system default sound from playing if winmm rejects the
            // bytes.
            PlaySoundMemory(_pinnedBuffer.AddrOfPinnedObject(), 0, SndAsync | SndMemory | SndNoDefault);
        }
    }
}
