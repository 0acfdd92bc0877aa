using System.Diagnostics;

namespace Fendania.Core.Net;

public static class ExternalBrowserLauncher
{
    public static void Open(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        var marker = Environment.GetEnvironmentVariable("FENDANIA_OPEN_URL_LOG");
        if (string.IsNullOrWhiteSpace(marker))
        {
            marker = Environment.GetEnvironmentVariable("FENDANIA_TEST_OPEN_URL_LOG");
        }

        if (!string.IsNullOrWhiteSpace(marker))
        {
            var directory = Path.GetDirectoryName(marker);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.AppendAllText(marker, uri.AbsoluteUri + Environment.NewLine);
            return;
        }

        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }
}
