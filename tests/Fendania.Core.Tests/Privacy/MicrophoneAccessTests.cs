/*
 * Checks MicrophoneAccess.IsAllowed over three switch values: missing values allow the microphone,
 * and any single switch reading deny, in any letter case, blocks it.
 */
using Fendania.Core.Privacy;

namespace Fendania.Core.Tests.Privacy;

public class MicrophoneAccessTests
{
    [Fact]
    public void AnyDenyingSwitchTurnsTheMicrophoneOff()
    {
        Assert.True(MicrophoneAccess.IsAllowed("Allow", null, "Allow"));
        Assert.True(MicrophoneAccess.IsAllowed(null, null, null));
        Assert.False(MicrophoneAccess.IsAllowed("Deny", "Allow", "Allow"));
        Assert.False(MicrophoneAccess.IsAllowed("Allow", "Allow", "deny"));
    }
}
