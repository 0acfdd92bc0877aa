/*
 * Opens a URI with the system's default handler, unless a log-path environment variable is set, in
 * which case the absolute URI is appended as one line to that file and nothing is launched.
 */
using System.Diagnostics;

namespace Fendania.Core.Net;

public static class ExternalBrowserLauncher
{
    public static void Open(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        var urlLogPath = Environment.GetEnvironmentVariable("FENDANIA_OPEN_URL_LOG");
        if (string.IsNullOrWhiteSpace(urlLogPath))
        {
            // The second variable is read only when the first is unset or blank.
            urlLogPath = Environment.GetEnvironmentVariable("FENDANIA_TEST_OPEN_URL_LOG");
        }

        if (!string.IsNullOrWhiteSpace(urlLogPath))
        {
            var directory = Path.GetDirectoryName(urlLogPath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.AppendAllText(urlLogPath, uri.AbsoluteUri + Environment.NewLine);
            return;
        }

        // UseShellExecute lets the OS pick the registered handler for the URL.
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }
}
