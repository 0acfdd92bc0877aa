// TEMPORARY: replaced by the lead's TestDevice.SignInAsync once merged.
using Fendania.Core.Auth;

namespace Fendania.Core.Tests;

public static class TempSignIn
{
    public static async Task<string> SignInAsync(this TestDevice device, string? email = null)
    {
        email ??= TestDevice.NewEmail();
        var server = await StandIn.ServerAsync();
        var auth = new AuthService(device.Api);
        await auth.SendCodeAsync(email);
        await auth.VerifyCodeAsync(email, server.LatestCode(email)!);
        return email;
    }
}
