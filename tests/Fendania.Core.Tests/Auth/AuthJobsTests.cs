using Fendania.Core.Auth;
using Fendania.Core.Net;

namespace Fendania.Core.Tests.Auth;

public sealed class AuthJobsTests
{
    [Fact]
    public async Task EmailCodeSignInBindsTheDeviceToTheAccount()
    {
        var server = await StandIn.ServerAsync();
        using var device = await TestDevice.CreateAsync();
        var auth = new AuthService(device.Api);
        var email = TestDevice.NewEmail();

        await auth.SendCodeAsync(email);
        var error = await Assert.ThrowsAsync<AuthException>(() => auth.SendCodeAsync(email));
        Assert.Equal(AuthErrorKind.TooSoon, error.Kind);
        Assert.InRange(error.RetryAfterSeconds!.Value, 1, server.CodeCooldownSeconds);

        var code = server.LatestCode(email)!;
        // Picks a code that cannot be the real one. It uses 000000, or 111111 when the real code
        // happens to be 000000.
        var wrong = code == "000000" ? "111111" : "000000";
        Assert.Equal(AuthErrorKind.WrongCode, (await Assert.ThrowsAsync<AuthException>(() => auth.VerifyCodeAsync(email, wrong))).Kind);
        // A rejected code leaves the device unbound.
        Assert.False(auth.IsPersonalBindingCurrent());

        Assert.True(await auth.VerifyCodeAsync(email, code));
        Assert.True(auth.IsPersonalBindingCurrent());
        Assert.Equal(email, device.Credentials.ActiveOwner);
        Assert.Equal(email, device.Credentials.AccountId);
    }

    [Fact]
    public async Task SignInErrorsHaveTheirKinds()
    {
        var server = await StandIn.ServerAsync();
        using var device = await TestDevice.CreateAsync();
        var auth = new AuthService(device.Api);
        var email = TestDevice.NewEmail();

        Assert.Equal(AuthErrorKind.BadEmail, (await Assert.ThrowsAsync<AuthException>(() => auth.SendCodeAsync("not-an-email"))).Kind);

        await auth.SendCodeAsync(email);
        // The code is made stale on the server, so verifying the correct code gives Expired rather
        // than WrongCode.
        server.ExpireCode(email);
        Assert.Equal(AuthErrorKind.Expired,
            (await Assert.ThrowsAsync<AuthException>(() => auth.VerifyCodeAsync(email, server.LatestCode(email)!))).Kind);

        var configured = Environment.GetEnvironmentVariable("FENDANIA_API_BASE_URL");
        try
        {
            Environment.SetEnvironmentVariable("FENDANIA_API_BASE_URL", "http://127.0.0.1:9/");
            // A fresh client is created while the variable is changed. The network failure is
            // expected to surface as AuthErrorKind.Unavailable, not as a raw exception.
            var unreachable = new AuthService(new FendaniaApiClient(device.Credentials, device.Logger));
            Assert.Equal(AuthErrorKind.Unavailable,
                (await Assert.ThrowsAsync<AuthException>(() => unreachable.SendCodeAsync(email))).Kind);
        }
        finally
        {
            Environment.SetEnvironmentVariable("FENDANIA_API_BASE_URL", configured);
        }

        var now = DateTimeOffset.UtcNow;
        // The cooldown takes its clock as a delegate over the local now, so the test moves time
        // forward by reassigning it.
        var cooldown = new OtpResendCooldown(() => now);
        cooldown.Start();
        now = now.AddSeconds(59.5);
        // At 59.5 seconds the leftover half second still counts as 1 remaining second. One more
        // second later a resend is allowed.
        Assert.Equal(1, cooldown.RemainingSeconds);
        now = now.AddSeconds(1);
        Assert.True(cooldown.CanResend);
    }

    [Fact]
    public async Task DeviceLimitChallengeReplacesAnOldDevice()
    {
        var server = await StandIn.ServerAsync();
        using var first = await TestDevice.CreateAsync();
        using var second = await TestDevice.CreateAsync();
        using var third = await TestDevice.CreateAsync();
        var email = await first.SignInAsync();
        await second.SignInAsync(email);

        var auth = new AuthService(third.Api);
        await auth.SendCodeAsync(email);
        var code = server.LatestCode(email)!;
        // With first and second already bound, verifying from a third device fails with
        // DeviceLimitExceeded. The error carries the bound devices to choose from.
        var error = await Assert.ThrowsAsync<AuthException>(() => auth.VerifyCodeAsync(email, code));
        Assert.Equal(AuthErrorKind.DeviceLimitExceeded, error.Kind);
        var challenge = error.DeviceLimit!;
        Assert.Equal(2, challenge.Devices.Count);
        // An empty choice and an id that is not in the list are both refused, and a listed id is
        // accepted.
        Assert.False(challenge.CanSubmit(Array.Empty<string>()));
        Assert.False(challenge.CanSubmit(new[] { "unknown-device" }));
        Assert.True(challenge.CanSubmit(new[] { first.Credentials.DeviceId }));

        // The same code is sent again with the device to replace, so the code stays usable after
        // the device-limit refusal.
        await auth.VerifyCodeAsync(email, code, new[] { first.Credentials.DeviceId });
        Assert.True(auth.IsPersonalBindingCurrent());
        Assert.DoesNotContain(first.Credentials.DeviceId, server.DeviceIds(email));
        // The replaced device's session is gone on the server, so its next authenticated call
        // fails with 401.
        var stale = await Assert.ThrowsAsync<FendaniaApiException>(() => new DevicePairingService(first.Api).ListDevicesAsync());
        Assert.Equal(401, stale.StatusCode);
    }

    [Fact]
    public async Task PairedDevicesListAndRemovingThisDeviceSignsOut()
    {
        using var first = await TestDevice.CreateAsync();
        using var second = await TestDevice.CreateAsync();
        var email = await first.SignInAsync();
        await second.SignInAsync(email);
        var pairing = new DevicePairingService(first.Api);

        var (devices, limit) = await pairing.ListDevicesAsync();
        // The limit of 2 matches the refusal of a third device in the test above.
        Assert.Equal(2, limit);
        Assert.Equal(2, devices.Count);
        var current = Assert.Single(devices, d => d.Current);
        Assert.Equal(first.Credentials.DeviceId, current.Id);

        // Removing the device marked Current signs this device out locally. Its session token is
        // cleared and the owner goes back to local.
        await pairing.RemoveDeviceAsync(current);
        Assert.Null(first.Credentials.SessionToken);
        Assert.Equal("local", first.Credentials.ActiveOwner);
        // The other device now sees only itself.
        Assert.Single((await new DevicePairingService(second.Api).ListDevicesAsync()).Devices);
    }

    [Fact]
    public async Task SignOutAndDeleteAccount()
    {
        var server = await StandIn.ServerAsync();
        using var device = await TestDevice.CreateAsync();
        var email = await device.SignInAsync();
        // Set so the test can check that deletion clears the invite code too.
        device.Credentials.InviteCode = "INVITE-1";

        var flow = new DeleteAccountFlow(device.Api);
        // Two active subscription channels make deletion refuse. The session is kept, and the
        // channels are formatted for the message in the order given.
        server.SetActiveSubscription(email, "apple", "stripe");
        var refused = await flow.DeleteAccountAsync(ack: true);
        Assert.Equal(DeleteAccountStatus.SubscriptionActive, refused.Status);
        Assert.Equal("App Store, fendania.app", DeleteAccountFlow.FormatSubscriptionPlaces(refused.ActiveChannels));
        Assert.NotNull(device.Credentials.SessionToken);

        // Calling with no channels clears the subscriptions, so the next deletion can go through.
        server.SetActiveSubscription(email);
        var planCleared = false;
        // The callback runs on successful deletion, and the flag shows it was called.
        var deleted = await flow.DeleteAccountAsync(ack: true, clearLocalPlan: () => planCleared = true);
        Assert.Equal(DeleteAccountStatus.Deleted, deleted.Status);
        Assert.True(planCleared);
        Assert.Null(device.Credentials.SessionToken);
        Assert.Null(device.Credentials.InviteCode);
        // With the session gone, a further attempt reports SignInRequired.
        Assert.Equal(DeleteAccountStatus.SignInRequired, (await flow.DeleteAccountAsync(ack: true)).Status);

        // Sign-out clears the session even when the server cannot be reached.
        await device.SignInAsync();
        var configured = Environment.GetEnvironmentVariable("FENDANIA_API_BASE_URL");
        try
        {
            Environment.SetEnvironmentVariable("FENDANIA_API_BASE_URL", "http://127.0.0.1:9/");
            // The request cannot reach a server, yet the local sign-out must still happen, as
            // checked below.
            await new AuthService(new FendaniaApiClient(device.Credentials, device.Logger)).LogoutAsync();
        }
        finally
        {
            Environment.SetEnvironmentVariable("FENDANIA_API_BASE_URL", configured);
        }
        Assert.Null(device.Credentials.SessionToken);
        Assert.Equal("local", device.Credentials.ActiveOwner);
    }
}
