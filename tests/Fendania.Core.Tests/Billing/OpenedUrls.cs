namespace Fendania.Core.Tests.Billing;

/// <summary>The pages ExternalBrowserLauncher opened in this run: FENDANIA_OPEN_URL_LOG points it at one file.</summary>
internal static class OpenedUrls
{
    private static readonly object Gate = new();

    private static string LogPath()
    {
        // The lock lets only the first caller choose the path, so the launcher and every test
        // share one file.
        lock (Gate)
        {
            var path = Environment.GetEnvironmentVariable("FENDANIA_OPEN_URL_LOG");
            if (string.IsNullOrWhiteSpace(path))
            {
                path = Path.Combine(TestDevice.NewRoot(), "opened-urls.log");
                Environment.SetEnvironmentVariable("FENDANIA_OPEN_URL_LOG", path);
            }
            return path;
        }
    }

    /// <summary>Call before the code under test opens a page.</summary>
    public static void Catch() => LogPath();

    /// <summary>
    /// A missing file means nothing was opened. Lines must match the whole AbsoluteUri.
    /// </summary>
    public static bool Contains(Uri? uri) =>
        uri is not null && File.Exists(LogPath()) && File.ReadAllLines(LogPath()).Contains(uri.AbsoluteUri);
}
