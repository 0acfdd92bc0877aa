using Fendania.Core.Auth;
using Fendania.Core.Diagnostics;
using Fendania.Core.Net;
using Fendania.Core.Storage;
using Fendania.Stubs;

namespace Fendania.Core.Tests;

/// <summary>One stand-in server for the whole run; FENDANIA_API_BASE_URL points the clients at it.</summary>
public static class StandIn
{
    /// <summary>
    /// Lazy starts one server for the whole run, even when tests ask for it at the same time.
    /// </summary>
    private static readonly Lazy<Task<StubServer>> Started = new(async () =>
    {
        var server = await StubServer.StartAsync();
        Environment.SetEnvironmentVariable("FENDANIA_API_BASE_URL", server.BaseUri.ToString());
        return server;
    });

    public static Task<StubServer> ServerAsync() => Started.Value;
}

/// <summary>A device as MainWindow builds one: credential store (DPAPI stand-in), logger and API client.</summary>
public sealed class TestDevice : IDisposable
{
    private TestDevice(string root)
    {
        Root = root;
        Credentials = new DpapiCredentialStore(root, new FileSecretProtector(root));
        Logger = new DiagnosticLogger(root, "1.2.0", "120");
        Api = new FendaniaApiClient(Credentials, Logger);
    }

    public string Root { get; }
    public DpapiCredentialStore Credentials { get; }
    public DiagnosticLogger Logger { get; }
    public FendaniaApiClient Api { get; }

    public static async Task<TestDevice> CreateAsync()
    {
        // The server is awaited first, so the variable is set before this device's API client is
        // built.
        await StandIn.ServerAsync();
        return new TestDevice(NewRoot());
    }

    /// <summary>Signs this device in through AuthService, reading the code from the stand-in's outbox.</summary>
    public async Task<string> SignInAsync(string? email = null)
    {
        var server = await StandIn.ServerAsync();
        email ??= NewEmail();
        var auth = new AuthService(Api);
        await auth.SendCodeAsync(email);
        await auth.VerifyCodeAsync(email, server.LatestCode(email)!);
        return email;
    }

    public static string NewRoot() => Path.Combine(Path.GetTempPath(), "fendania-tests", Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Every account is unique because all tests share one server.
    /// </summary>
    public static string NewEmail() => $"user{Guid.NewGuid():N}@example.com";

    public void Dispose()
    {
        // DirectoryNotFoundException derives from IOException, so a root that was never created is
        // also ignored.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
