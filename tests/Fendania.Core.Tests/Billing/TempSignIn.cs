// TEMPORARY: replaced by the lead's TestDevice.SignInAsync once merged.
using System.Text.Json;

namespace Fendania.Core.Tests;

public static class TempSignIn
{
    public static async Task<string> BillingSignInAsync(this TestDevice device, string? email = null)
    {
        email ??= TestDevice.NewEmail();
        var server = await StandIn.ServerAsync();
        using var _ = await device.Api.SendPersonalJsonAsync("v1/auth/start", HttpMethod.Post,
            JsonSerializer.Serialize(new { email }), allowMissingSession: true);
        using var doc = await device.Api.SendPersonalJsonAsync("v1/auth/verify", HttpMethod.Post,
            JsonSerializer.Serialize(new { email, code = server.LatestCode(email), deviceId = device.Credentials.DeviceId }), allowMissingSession: true);
        device.Credentials.ReplacePreserving("session", doc.RootElement.GetProperty("token").GetString());
        device.Credentials.AccountId = email;
        device.Credentials.ActiveOwner = email;
        return email;
    }
}
