/*
 * Checks WindowsAppUpdater against releases set on the shared test server. The tests cover whether
 * a build is offered, when it counts as up to date, mandatory or refused, how an unauthorized
 * check is reported, and how the installer download resumes and is verified. Each test builds a
 * fresh device, signs it in where the case needs it, and sets the one release it expects before
 * checking.
 */
using Fendania.Core.Updates;

namespace Fendania.Core.Tests.Updates;

/// <summary>One class: the stand-in has one Windows release at a time, so these run in sequence.</summary>
public sealed class WindowsAppUpdaterTests
{
    [Fact]
    public async Task Newer_build_is_offered_with_its_notes()
    {
        var server = await StandIn.ServerAsync();
        using var device = await TestDevice.CreateAsync();
        await device.SignInAsync();
        // The updater's own build is 120 and the release is 130, so an update is offered; no
        // minBuild is set, so it is not mandatory.
        server.SetWindowsRelease("1.3.0", 130, Installer(), notes: ["Faster cleanup", "Upload space"]);

        var result = await new WindowsAppUpdater(device.Api, device.Credentials, device.Logger, "120").CheckForUpdatesAsync();

        Assert.Equal(UpdateCheckStatus.UpdateAvailable, result.Status);
        Assert.Equal(("1.3.0", "130", false), (result.VersionName, result.Build, result.IsMandatory));
        Assert.Equal(["Faster cleanup", "Upload space"], result.Notes!);
        Assert.Equal("https://dl.fendania.app/FendaniaSetup-130.exe", result.DownloadUri!.AbsoluteUri);
        Assert.Equal(64, result.Sha256!.Length);
    }

    [Fact]
    public async Task Release_rules_decide_up_to_date_mandatory_and_untrusted()
    {
        var server = await StandIn.ServerAsync();
        using var device = await TestDevice.CreateAsync();
        await device.SignInAsync();
        var updater = new WindowsAppUpdater(device.Api, device.Credentials, device.Logger, "130");

        // With no release set, the check reports up to date.
        server.SetWindowsRelease(null);
        Assert.Equal(UpdateCheckStatus.UpToDate, (await updater.CheckForUpdatesAsync()).Status);

        // A release with the same build 130 as the updater's own is up to date, yet its version
        // name is still reported.
        server.SetWindowsRelease("1.3.0", 130);
        var same = await updater.CheckForUpdatesAsync();
        Assert.Equal((UpdateCheckStatus.UpToDate, "1.3.0"), (same.Status, same.VersionName));

        // A minBuild of 135 is above the current 130, which makes the 140 release mandatory;
        // MinBuild comes back as a string.
        server.SetWindowsRelease("1.4.0", 140, minBuild: 135);
        var mandatory = await updater.CheckForUpdatesAsync();
        Assert.Equal((UpdateCheckStatus.UpdateAvailable, true, "135"), (mandatory.Status, mandatory.IsMandatory, mandatory.MinBuild));

        // A download address on another host, or over plain http on the expected host, makes the
        // check fail with invalid_release.
        foreach (var url in new[] { "https://dl.fendania.example/FendaniaSetup-140.exe", "http://dl.fendania.app/FendaniaSetup-140.exe" })
        {
            server.SetWindowsRelease("1.4.0", 140, url: url);
            var untrusted = await updater.CheckForUpdatesAsync();
            Assert.Equal((UpdateCheckStatus.Failed, "invalid_release"), (untrusted.Status, untrusted.ErrorCode));
        }
    }

    [Fact]
    public async Task Unauthorized_check_asks_for_sign_in()
    {
        // A device that never signed in and one holding a session the server does not know both
        // get SignInRequired with "unauthorized".
        using var signedOut = await TestDevice.CreateAsync();
        var local = await new WindowsAppUpdater(signedOut.Api, signedOut.Credentials, signedOut.Logger, "120").CheckForUpdatesAsync();

        signedOut.Credentials.ReplacePreserving("session", "revoked-session");
        var revoked = await new WindowsAppUpdater(signedOut.Api, signedOut.Credentials, signedOut.Logger, "120").CheckForUpdatesAsync();

        Assert.All([local, revoked], r => Assert.Equal((UpdateCheckStatus.SignInRequired, "unauthorized"), (r.Status, r.ErrorCode)));
    }

    [Fact]
    public async Task Installer_download_resumes_and_is_verified()
    {
        var server = await StandIn.ServerAsync();
        using var device = await TestDevice.CreateAsync();
        await device.SignInAsync();
        var installer = Installer();
        server.SetWindowsRelease("1.3.0", 130, installer);
        var release = await new WindowsAppUpdater(device.Api, device.Credentials, device.Logger, "120").CheckForUpdatesAsync();
        // The download is pointed at the test server's dl/ path under the same file name, and
        // allowLoopbackForTest lets the downloader accept that loopback address.
        var loopback = new Uri(server.BaseUri, "dl/" + Path.GetFileName(release.DownloadUri!.AbsolutePath));
        var target = WindowsAppUpdater.GetInstallerCachePath(release.Build!, device.Root);
        Task<string> Download() =>
            WindowsAppUpdater.DownloadInstallerAsync(loopback, target, release.Sha256, allowLoopbackForTest: true);

        // A partial file with the right head: only the rest is fetched, and the whole passes the hash.
        File.WriteAllBytes(target + ".part", installer[..70_000]);
        // Getting back the exact bytes means the kept 70,000-byte head joined with the fetched
        // rest passes the hash, and the .part file is gone after success.
        Assert.Equal(installer, File.ReadAllBytes(await Download()));
        Assert.False(File.Exists(target + ".part"));

        // A partial file with a wrong head is kept by the resume, so the hash refuses the result.
        File.WriteAllBytes(target + ".part", [(byte)'M', (byte)'Z', .. new byte[69_998]]);
        // The head starts with MZ but the rest is zeros, so only the hash check catches it; the
        // .part file is removed after this failure too.
        Assert.Equal("hash_mismatch", (await Assert.ThrowsAsync<InvalidDataException>(Download)).Message);
        Assert.False(File.Exists(target + ".part"));

        // A file that is no Windows executable is refused by its header.
        var notExe = Installer();
        notExe[0] = (byte)'P';
        server.SetWindowsRelease("1.3.0", 130, notExe);
        // No hash is passed here and a fresh target path is used, so the refusal comes from the
        // header check alone.
        var bad = WindowsAppUpdater.DownloadInstallerAsync(loopback, target + "2", allowLoopbackForTest: true);
        Assert.Equal("invalid_pe_header", (await Assert.ThrowsAsync<InvalidDataException>(() => bad)).Message);
    }

    /// <summary>
    /// 200,000 random bytes starting with "MZ", the executable signature, so the header check
    /// accepts them and each call yields a different hash.
    /// </summary>
    private static byte[] Installer()
    {
        var bytes = new byte[200_000];
        Random.Shared.NextBytes(bytes);
        bytes[0] = (byte)'M';
        bytes[1] = (byte)'Z';
        return bytes;
    }
}
