/*
 * Checks that recovering after a crashed run unmutes only the sessions that run's ledger file
 * records as muted by it. Sessions the user muted, sessions that now belong to another process,
 * and sessions never touched all keep their state.
 */
using Fendania.Core.Audio;
using Fendania.Core.Tests.Speech;

namespace Fendania.Core.Tests.Audio;

public sealed class AudioDuckingTests
{
    [Fact]
    public void J22_RecoveryUnmutesOnlyWhatACrashedRunLeftMuted()
    {
        var root = TestDevice.NewRoot();
        var sessions = new FakeAudioSessions(
            new AudioSessionSnapshot("music", 4242, false, false),
            new AudioSessionSnapshot("video", 5151, false, false),
            new AudioSessionSnapshot("muted-by-user", 6161, true, false),
            new AudioSessionSnapshot("system", 7171, false, true),
            new AudioSessionSnapshot("self", 9999, false, false));
        var crashedRun = new AudioDuckingCoordinator(sessions, root, ownProcessId: 9999);
        // The first run is expected to mute two sessions and write them to its ledger file, which
        // the next run reads from the same root.
        Assert.Equal(2, crashedRun.DuckOtherApplications());
        Assert.True(File.Exists(crashedRun.LedgerPath));

        // The run dies without restoring; the video player quits and another process gets its session id.
        sessions["video"] = new AudioSessionSnapshot("video", 8181, true, false);
        // A new coordinator with a different own process id stands in for the restarted app.
        var nextRun = new AudioDuckingCoordinator(sessions, root, ownProcessId: 1234);

        // Only music comes back. The video slot now holds a session under process 8181, which is
        // muted and stays muted.
        Assert.Equal(1, nextRun.RecoverStrandedSessions());
        Assert.False(sessions["music"].IsMuted);
        Assert.True(sessions["video"].IsMuted && sessions["muted-by-user"].IsMuted);
        Assert.False(sessions["system"].IsMuted || sessions["self"].IsMuted);
        Assert.False(File.Exists(nextRun.LedgerPath));
        // The ledger is deleted after recovery, so a second recovery finds nothing to restore and
        // returns 0.
        Assert.Equal(0, nextRun.RecoverStrandedSessions());
        Directory.Delete(root, recursive: true);
    }
}
