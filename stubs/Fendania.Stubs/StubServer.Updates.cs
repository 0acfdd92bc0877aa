// Stand-in for the Fendania API's Windows release feed (v1/app-update/windows) and for the installer
// host dl.fendania.app: signed-in devices get the release a test sets with SetWindowsRelease ("available":
// false while none is set), and dl/FendaniaSetup-{build}.exe serves its installer with byte ranges.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Fendania.Stubs;

public sealed partial class StubServer
{
    private JsonObject? _windowsRelease;
    private string? _windowsInstallerName;
    private byte[]? _windowsInstaller;

    /// <summary>
    /// Publishes a Windows release (a null <paramref name="versionName"/> clears it). The feed names the installer's
    /// SHA-256 and its address (default https://dl.fendania.app/FendaniaSetup-{build}.exe); builds below
    /// <paramref name="minBuild"/> must update.
    /// </summary>
    public void SetWindowsRelease(string? versionName, long build = 0, byte[]? installer = null, long? minBuild = null,
        string? url = null, params string[] notes)
    {
        var fileName = $"FendaniaSetup-{build}.exe";
        var release = versionName is null ? null : new JsonObject
        {
            ["available"] = true,
            ["versionName"] = versionName,
            ["build"] = build.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["url"] = url ?? "https://dl.fendania.app/" + fileName,
            ["sha256"] = installer is null ? null : Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant(),
            ["minBuild"] = minBuild,
            ["notes"] = new JsonArray(notes.Select(n => (JsonNode?)n).ToArray())
        };
        lock (_gate)
        {
            _windowsRelease = release;
            _windowsInstallerName = release is null ? null : fileName;
            _windowsInstaller = installer;
        }
    }

    partial void MapUpdates(WebApplication app)
    {
        app.MapGet("/v1/app-update/windows", (HttpRequest request) =>
        {
            if (AccountOf(request) is null)
            {
                return Error(401, "unauthorized");
            }
            lock (_gate)
            {
                return Results.Json(_windowsRelease ?? new JsonObject { ["available"] = false });
            }
        });

        app.MapGet("/dl/{file}", (string file) =>
        {
            lock (_gate)
            {
                return file == _windowsInstallerName && _windowsInstaller is { } installer
                    ? Results.File(installer, "application/octet-stream", enableRangeProcessing: true)
                    : Error(404, "not_found");
            }
        });
    }
}
