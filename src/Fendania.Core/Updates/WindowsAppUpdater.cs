/*
 * Asks the update endpoint whether a newer Windows build exists and turns the JSON reply into an
 * AppUpdateCheckResult. It can then download the installer into a per-user cache with resume and
 * checks on size, file header and an optional hash, and hand it to a hidden PowerShell process
 * that runs it silently and relaunches the app. Control runs from CheckForUpdatesAsync through
 * ParseAndValidateResponse, which relies on IsAllowedDownloadUrl, IsHexSha256 and ParseNotes. It
 * then goes through GetInstallerCachePath and DownloadInstallerAsync to
 * LaunchSilentUpgradeAndRestart. Only the check uses instance state; the later steps are static,
 * and the caller passes the URI, hash and paths from one step to the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Fendania.Core.Diagnostics;
using Fendania.Core.Net;
using Fendania.Core.Storage;

namespace Fendania.Core.Updates;

/// <summary>
/// Windows in-app update: check metadata, then download the installer to a user-writable installer directory.
/// </summary>
public sealed class WindowsAppUpdater
{
    /// <summary>
    /// Exact host match, ignoring case; a subdomain not listed here is rejected even when its
    /// parent domain is listed.
    /// </summary>
    private static readonly HashSet<string> AllowedHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "fendania.app",
        "www.fendania.app",
        "api.fendania.app",
        "dl.fendania.app"
    };

    /// <summary>
    /// Sent with the metadata request so intermediaries do not store the reply and answer later
    /// checks from an old copy.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> NoStoreHeaders =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Cache-Control"] = "no-store"
        };

    /// <summary>
    /// 512 MiB, or 536,870,912 bytes. It is applied to the leftover .part file, to the declared
    /// Content-Length and Content-Range total, and to the running byte count while downloading.
    /// </summary>
    public const long MaxInstallerBytes = 512L * 1024 * 1024;

    /// <summary>
    /// <paramref name="currentBuild"/> and <paramref name="openExternalUrl"/> are optional overrides; by default the build comes from AppVersionInfo and links open in the system browser.
    /// </summary>
    public WindowsAppUpdater(
        FendaniaApiClient apiClient,
        DpapiCredentialStore credentials,
        DiagnosticLogger logger,
        string? currentBuild = null,
        Action<Uri>? openExternalUrl = null)
    {
        // The three service dependencies are required; only the build and the URL opener have
        // fallbacks.
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // An override is used, trimmed, only when IsDigitsOnly accepts it; a null or non-numeric
        // override is silently replaced by the resolved app build rather than rejected.
        _currentBuild = AppVersionInfo.IsDigitsOnly(currentBuild)
            ? currentBuild!.Trim()
            : AppVersionInfo.Resolve().Build;
        _openExternalUrl = openExternalUrl ?? ExternalBrowserLauncher.Open;
    }

    private readonly FendaniaApiClient _apiClient;
    private readonly DpapiCredentialStore _credentials;
    private readonly DiagnosticLogger _logger;
    /// <summary>
    /// Compared as a number against the release build in ParseAndValidateResponse.
    /// </summary>
    private readonly string _currentBuild;
    private readonly Action<Uri> _openExternalUrl;

    /// <summary>
    /// Every failure except cancellation becomes a Failed or SignInRequired result instead of an
    /// exception. One app_update_check event is logged per call, except when the server answers
    /// 401.
    /// </summary>
    public async Task<AppUpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        // Signed out only when both the session token and the invite code are blank; the request
        // is then sent with neither auth mode allowed.
        var signedOut = string.IsNullOrWhiteSpace(_credentials.SessionToken)
            && string.IsNullOrWhiteSpace(_credentials.InviteCode);

        try
        {
            using var document = await _apiClient.SendPersonalJsonAsync(
                "v1/app-update/windows",
                HttpMethod.Get,
                headers: NoStoreHeaders,
                allowSessionTokenAuth: !signedOut,
                allowInviteAuth: !signedOut,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            // Returned as-is even when it is Failed with invalid_release. The logged outcome is
            // the lowercased status name, e.g. UpdateAvailable becomes "updateavailable".
            var parsed = ParseAndValidateResponse(document.RootElement, _currentBuild);
            _logger.Event(
                "app_update_check",
                Guid.NewGuid().ToString("D"),
                new Dictionary<string, object?>
                {
                    ["outcome"] = parsed.Status.ToString().ToLowerInvariant(),
                    ["error"] = parsed.ErrorCode ?? string.Empty
                });

            return parsed;
        }
        catch (FendaniaApiException error) when (error.StatusCode == 401)
        {
            // A 401 maps to SignInRequired and is not logged.
            return new AppUpdateCheckResult(UpdateCheckStatus.SignInRequired, ErrorCode: "unauthorized");
        }
        catch (FendaniaApiException error)
        {
            // The server's error code is preferred; otherwise one is built from the status, e.g.
            // 503 gives "http_503".
            var code = string.IsNullOrWhiteSpace(error.ErrorCode)
                ? $"http_{error.StatusCode}"
                : error.ErrorCode;
            _logger.Event(
                "app_update_check",
                Guid.NewGuid().ToString("D"),
                new Dictionary<string, object?>
                {
                    ["outcome"] = "failed",
                    ["error"] = code
                });

            return new AppUpdateCheckResult(UpdateCheckStatus.Failed, ErrorCode: code);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so callers see cancellation rather than a Failed result; this clause must
            // stay before catch (Exception), which would otherwise swallow it.
            throw;
        }
        catch (Exception)
        {
            // Any other exception, such as a network or JSON error, is reduced to request_failed,
            // and its details are not logged.
            _logger.Event(
                "app_update_check",
                Guid.NewGuid().ToString("D"),
                new Dictionary<string, object?>
                {
                    ["outcome"] = "failed",
                    ["error"] = "request_failed"
                });

            return new AppUpdateCheckResult(UpdateCheckStatus.Failed, ErrorCode: "request_failed");
        }
    }

    /// <summary>
    /// Opens the public website only for manual installer download after a newer build is reported.
    /// Does not perform file download or execution.
    /// </summary>
    public async Task<AppUpdateCheckResult> CheckAndOpenUpdateAsync(CancellationToken cancellationToken = default)
    {
        // The browser opens only for UpdateAvailable with a URI; the result is returned in every
        // case.
        var result = await CheckForUpdatesAsync(cancellationToken).ConfigureAwait(false);
        if (result.Status == UpdateCheckStatus.UpdateAvailable && result.DownloadUri is not null)
        {
            _openExternalUrl(result.DownloadUri);
        }
        return result;
    }

    /// <summary>
    /// Fields are checked in a fixed order, and the first problem returns Failed with
    /// invalid_release. When "available" is false the method returns UpToDate before any other
    /// field is checked, so {"available":false} alone is a valid reply.
    /// </summary>
    public static AppUpdateCheckResult ParseAndValidateResponse(JsonElement root, string currentBuild)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return new AppUpdateCheckResult(
                UpdateCheckStatus.Failed,
                ErrorCode: "invalid_release");
        }

        // "available" must be a JSON boolean; a missing property or a string such as "true" fails.
        if (!root.TryGetProperty("available", out var availableNode)
            || (availableNode.ValueKind is not JsonValueKind.True and not JsonValueKind.False))
        {
            return new AppUpdateCheckResult(
                UpdateCheckStatus.Failed,
                ErrorCode: "invalid_release");
        }

        if (availableNode.ValueKind == JsonValueKind.False)
        {
            return new AppUpdateCheckResult(UpdateCheckStatus.UpToDate);
        }

        if (!root.TryGetProperty("versionName", out var versionNameNode)
            || versionNameNode.ValueKind != JsonValueKind.String)
        {
            return new AppUpdateCheckResult(
                UpdateCheckStatus.Failed,
                ErrorCode: "invalid_release");
        }

        // A name that is empty or only whitespace fails after trimming.
        var versionName = versionNameNode.GetString()?.Trim();
        if (string.IsNullOrEmpty(versionName))
        {
            return new AppUpdateCheckResult(
                UpdateCheckStatus.Failed,
                ErrorCode: "invalid_release");
        }

        // The build may be a JSON string or an integer number, so 1234 and "1234" both give
        // "1234". A number such as 12.5 fails TryGetInt64 and gives null, which then fails the
        // checks below.
        string? releaseBuildRaw = null;
        if (root.TryGetProperty("build", out var buildNode))
        {
            releaseBuildRaw = buildNode.ValueKind switch
            {
                JsonValueKind.String => buildNode.GetString()?.Trim(),
                JsonValueKind.Number when buildNode.TryGetInt64(out var value) =>
                    value.ToString(CultureInfo.InvariantCulture),
                _ => null
            };
        }

        if (!AppVersionInfo.IsDigitsOnly(releaseBuildRaw))
        {
            return new AppUpdateCheckResult(
                UpdateCheckStatus.Failed,
                ErrorCode: "invalid_release");
        }

        // NumberStyles.None allows no sign, whitespace or separators, values beyond the long range
        // fail to parse, and zero is rejected, so a valid build is 1 to long.MaxValue.
        if (!long.TryParse(
                releaseBuildRaw,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var releaseBuild)
            || releaseBuild <= 0)
        {
            return new AppUpdateCheckResult(
                UpdateCheckStatus.Failed,
                ErrorCode: "invalid_release");
        }

        // The URL must be a string that passes IsAllowedDownloadUrl; the parsed Uri from that
        // check is what goes into the result.
        if (!root.TryGetProperty("url", out var urlNode) || urlNode.ValueKind != JsonValueKind.String)
        {
            return new AppUpdateCheckResult(
                UpdateCheckStatus.Failed,
                ErrorCode: "invalid_release");
        }

        if (!IsAllowedDownloadUrl(urlNode.GetString(), out var downloadUri))
        {
            return new AppUpdateCheckResult(
                UpdateCheckStatus.Failed,
                ErrorCode: "invalid_release");
        }

        // minBuild is optional: when it is absent or JSON null there is no minimum and minBuild
        // stays 0.
        string? minBuildRaw = null;
        long minBuild = 0;
        var hasMinBuild = root.TryGetProperty("minBuild", out var minBuildNode)
                          && minBuildNode.ValueKind != JsonValueKind.Null;
        if (hasMinBuild)
        {
            minBuildRaw = minBuildNode.ValueKind switch
            {
                JsonValueKind.String => minBuildNode.GetString()?.Trim(),
                JsonValueKind.Number when minBuildNode.TryGetInt64(out var value) => value.ToString(CultureInfo.InvariantCulture),
                _ => null
            };

            // Fails when the kind is neither string nor integer (raw null), and when a non-empty
            // value is not a positive integer. An empty or whitespace-only string is accepted as
            // no minimum: "" leaves minBuildRaw null and minBuild 0, while "0" gives
            // invalid_release.
            if (minBuildRaw is null
                || (minBuildRaw.Length > 0
                    && (!AppVersionInfo.IsDigitsOnly(minBuildRaw)
                        || !long.TryParse(
                            minBuildRaw,
                            NumberStyles.None,
                            CultureInfo.InvariantCulture,
                            out minBuild)
                        || minBuild <= 0)))
            {
                return new AppUpdateCheckResult(
                    UpdateCheckStatus.Failed,
                    ErrorCode: "invalid_release");
            }

            if (minBuildRaw.Length == 0)
            {
                minBuildRaw = null;
            }
        }

        // sha256 is optional. A non-string kind fails, an empty string means no hash, and any
        // other value must be 64 hex characters, which are stored lowercased.
        string? expectedSha256 = null;
        if (root.TryGetProperty("sha256", out var sha256Node) && sha256Node.ValueKind != JsonValueKind.Null)
        {
            if (sha256Node.ValueKind != JsonValueKind.String)
            {
                return new AppUpdateCheckResult(UpdateCheckStatus.Failed, ErrorCode: "invalid_release");
            }

            var rawSha256 = sha256Node.GetString()?.Trim();
            if (!string.IsNullOrEmpty(rawSha256))
            {
                if (!IsHexSha256(rawSha256))
                {
                    return new AppUpdateCheckResult(UpdateCheckStatus.Failed, ErrorCode: "invalid_release");
                }

                expectedSha256 = rawSha256.ToLowerInvariant();
            }
        }

        // Notes are best-effort and never make the response fail.
        var notes = ParseNotes(root);
        // An unparsable local build counts as 0, so any valid release, whose build is at least 1,
        // is reported as an update.
        var localBuild = AppVersionInfo.IsDigitsOnly(currentBuild)
            && long.TryParse(currentBuild.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var parsedLocal)
            ? parsedLocal
            : 0;

        // The update is mandatory when the local build is below minBuild; e.g. with local 100,
        // minBuild 120 and release 150 it is mandatory. With no minimum, minBuild is 0 and this is
        // false.
        var belowMinimumBuild = minBuild > localBuild;

        // A release that is not newer still counts as an update when the local build is below the
        // minimum: with local 100, release 100 and minBuild 101, the result is UpdateAvailable
        // with IsMandatory set.
        if (releaseBuild <= localBuild && !belowMinimumBuild)
        {
            return new AppUpdateCheckResult(UpdateCheckStatus.UpToDate, versionName, releaseBuildRaw);
        }

        return new AppUpdateCheckResult(
            UpdateCheckStatus.UpdateAvailable,
            versionName,
            releaseBuildRaw,
            downloadUri,
            Sha256: expectedSha256,
            Notes: notes,
            IsMandatory: belowMinimumBuild,
            MinBuild: minBuildRaw);
    }

    /// <summary>
    /// Keeps at most 8 trimmed, non-empty string entries. Non-string and blank items are skipped
    /// without counting toward the limit, and a missing or non-array "notes" gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> ParseNotes(JsonElement root)
    {
        if (!root.TryGetProperty("notes", out var notesNode) || notesNode.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }

        var result = new List<string>(capacity: 8);
        foreach (var item in notesNode.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            var value = item.GetString()?.Trim();
            if (string.IsNullOrEmpty(value))
            {
                continue;
            }

            result.Add(value);
            if (result.Count >= 8)
            {
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Inno Setup silent-install arguments (no UI, no reboot).
    /// </summary>
    public static IReadOnlyList<string> BuildSilentUpgradeArguments() =>
    [
        "/VERYSILENT",
        "/SUPPRESSMSGBOXES",
        "/NORESTART"
    ];

    /// <summary>
    /// Only the path suffix is checked, ignoring case. AbsolutePath excludes the query, so
    /// ".../setup.EXE?x=1" gives true.
    /// </summary>
    public static bool IsDirectExeInstaller(Uri? uri) =>
        uri is not null && uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Exactly 64 ASCII hex characters in either case; nothing is trimmed here, so callers trim
    /// first.
    /// </summary>
    private static bool IsHexSha256(string candidate)
    {
        if (candidate.Length != 64)
        {
            return false;
        }

        foreach (var ch in candidate)
        {
            var isDigit = ch is >= '0' and <= '9';
            var isLowerHex = ch is >= 'a' and <= 'f';
            var isUpperHex = ch is >= 'A' and <= 'F';
            if (!isDigit && !isLowerHex && !isUpperHex)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Accepts only absolute https URLs with no user info and a host in AllowedHosts. parsedUri is
    /// set only when the method returns true.
    /// </summary>
    public static bool IsAllowedDownloadUrl(string? rawUrl, out Uri? parsedUri)
    {
        parsedUri = null;
        if (string.IsNullOrWhiteSpace(rawUrl))
        {
            return false;
        }

        if (!Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }

        // The one special-cased download host may use the default port or 8443; every other host
        // must use the default port, which is 443 for https.
        var hasSafeAuthorityPort = string.Equals(uri.Host, "dl.fendania.app", StringComparison.OrdinalIgnoreCase)
            ? uri.IsDefaultPort || uri.Port == 8443
            : uri.IsDefaultPort;

        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || !hasSafeAuthorityPort
            || !string.IsNullOrEmpty(uri.UserInfo)
            || string.IsNullOrWhiteSpace(uri.Host))
        {
            return false;
        }

        if (!AllowedHosts.Contains(uri.Host))
        {
            return false;
        }

        parsedUri = uri;
        return true;
    }

    /// <summary>
    /// Builds the path FendaniaSetup-&lt;build&gt;.exe in an updates folder under baseDir, or under
    /// local app data when baseDir is null, creating the folder if needed. A non-numeric build
    /// gives "latest". Calling it also deletes other cached installers.
    /// </summary>
    public static string GetInstallerCachePath(string build, string? baseDir = null)
    {
        var safeBuild = AppVersionInfo.IsDigitsOnly(build)
            ? build.Trim()
            : "latest";

        var root = Path.Combine(
            baseDir ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Fendania",
            "updates");
        Directory.CreateDirectory(root);

        var selectedFileName = $"FendaniaSetup-{safeBuild}.exe";

        // Removes every FendaniaSetup-* file except the selected installer and its .part, so the
        // selected build can still resume while leftovers of other builds, including their .part
        // files, are removed.
        foreach (var stalePath in Directory.EnumerateFiles(root, "FendaniaSetup-*"))
        {
            var fileName = Path.GetFileName(stalePath);
            var isSelected = string.Equals(
                                 fileName,
                                 selectedFileName,
                                 StringComparison.OrdinalIgnoreCase)
                             || string.Equals(
                                 fileName,
                                 selectedFileName + ".part",
                                 StringComparison.OrdinalIgnoreCase);

            if (isSelected)
            {
                continue;
            }

            try
            {
                File.Delete(stalePath);
            }
            catch
            {
                // Disposable stale cache cannot replace the verified active install.
            }
        }

        return Path.Combine(root, selectedFileName);
    }

    /// <summary>
    /// Downloads the installer over HTTPS to a user cache (never Program Files).
    /// Uses Range resume when a partial file exists; verifies Windows PE MZ header after download.
    /// This method does not execute the file.
    /// </summary>
    public static async Task<string> DownloadInstallerAsync(
        Uri downloadUri,
        string destinationPath,
        string? expectedSha256 = null,
        HttpMessageInvoker? customInvoker = null,
        bool allowLoopbackForTest = false,
        IProgress<(long bytesReceived, long totalBytes)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The body is written to destination + ".part". At most two HTTP attempts are made, the
        // second only after a 416 on a resume. The file then goes through length, MZ header and
        // optional hash checks before it is moved over the destination. A size, header or hash
        // failure deletes the .part; other failures leave it for a later resume.
        ArgumentNullException.ThrowIfNull(downloadUri);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);

        // Uses the same allow-list as the metadata check; a loopback URI is accepted only when the
        // test flag is set.
        if (!IsAllowedDownloadUrl(downloadUri.ToString(), out _)
            && !(allowLoopbackForTest && downloadUri.IsLoopback))
        {
            throw new InvalidOperationException("Untrusted update download URL.");
        }

        // A hash that is null or only whitespace means none; a malformed hash throws before any
        // network traffic.
        string? normalizedSha256 = null;
        if (!string.IsNullOrWhiteSpace(expectedSha256))
        {
            var trimmed = expectedSha256.Trim();
            if (!IsHexSha256(trimmed))
            {
                throw new InvalidDataException("invalid_sha256");
            }

            normalizedSha256 = trimmed.ToLowerInvariant();
        }

        var destFull = Path.GetFullPath(destinationPath);
        var dir = Path.GetDirectoryName(destFull);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var partPath = destFull + ".part";
        // Only an invoker created here is disposed; one supplied by the caller stays open.
        var ownsInvoker = customInvoker is null;
        var invoker = customInvoker ?? new HttpMessageInvoker(
            new HttpClientHandler { AllowAutoRedirect = true },
            disposeHandler: true);

        try
        {
            // The loop repeats only through the 416 branch; every other path either breaks or
            // throws.
            var attemptsRemaining = 2;
            while (attemptsRemaining > 0)
            {
                // The resume offset is the current .part length; an oversized leftover is
                // discarded and the download starts again from zero.
                var existingLen = File.Exists(partPath) ? new FileInfo(partPath).Length : 0L;
                if (existingLen > MaxInstallerBytes)
                {
                    File.Delete(partPath);
                    existingLen = 0;
                }

                using var request = new HttpRequestMessage(HttpMethod.Get, downloadUri);
                request.Headers.TryAddWithoutValidation("Cache-Control", "no-store");
                // Range "bytes=N-" asks for the rest of the file from offset N.
                if (existingLen > 0)
                {
                    request.Headers.Range = new RangeHeaderValue(existingLen, null);
                }

                using var response = await invoker.SendAsync(request, cancellationToken).ConfigureAwait(false);

                // A 416 on a resume drops the .part, and the second attempt asks for the whole
                // file. On the last attempt a 416 falls through to the status check below and
                // throws.
                if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable
                    && existingLen > 0
                    && attemptsRemaining > 1)
                {
                    if (File.Exists(partPath))
                    {
                        File.Delete(partPath);
                    }
                    attemptsRemaining--;
                    continue;
                }

                // Only 200 and 206 are accepted.
                if (response.StatusCode != HttpStatusCode.OK
                    && response.StatusCode != HttpStatusCode.PartialContent)
                {
                    throw new HttpRequestException($"Unexpected download status {(int)response.StatusCode}");
                }

                var resuming = response.StatusCode == HttpStatusCode.PartialContent;
                long? expectedPayloadBytes;
                long? expectedFinalTotal;

                // A 206 must carry a Content-Range that starts exactly at existingLen. For
                // example, with 1000 bytes on disk, "bytes 1000-4999/5000" and no Content-Length
                // give a payload of 4000 and a total of 5000.
                if (resuming)
                {
                    var contentRange = response.Content.Headers.ContentRange;
                    if (contentRange is null
                        || !contentRange.HasRange
                        || contentRange.From != existingLen)
                    {
                        throw new InvalidDataException("incomplete_download");
                    }

                    expectedPayloadBytes = response.Content.Headers.ContentLength ??
                                           (contentRange.To is { } to ? to - existingLen + 1 : null);
                    expectedFinalTotal = contentRange.Length ??
                                         (expectedPayloadBytes is { } payload
                                             ? existingLen + payload
                                             : null);
                }
                else
                {
                    // A 200 means the server sent the whole file, so writing restarts at byte 0;
                    // FileMode.Create below truncates the .part.
                    existingLen = 0;
                    expectedPayloadBytes = response.Content.Headers.ContentLength;
                    expectedFinalTotal = expectedPayloadBytes;
                }

                // Declared sizes are checked before anything is written; an unknown size (null)
                // passes here and is caught by the running check in the read loop.
                if (expectedFinalTotal is > MaxInstallerBytes
                    || expectedPayloadBytes is > MaxInstallerBytes)
                {
                    if (File.Exists(partPath))
                    {
                        File.Delete(partPath);
                    }

                    throw new InvalidDataException("package_too_large");
                }

                long downloadedThisRequest = 0;
                long lastReportMs = Environment.TickCount64;

                // When resuming, the existing bytes are kept; the Seek and SetLength below put
                // writing at the resume offset and cut off anything past it.
                var fsMode = resuming ? FileMode.OpenOrCreate : FileMode.Create;
                await using (var fs = new FileStream(partPath, fsMode, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                {
                    if (resuming)
                    {
                        fs.Seek(existingLen, SeekOrigin.Begin);
                        fs.SetLength(existingLen);
                    }

                    await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await body.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        // The bytes on disk may never exceed the cap, even when no size was
                        // declared. The stream is closed first because it still holds the .part
                        // open when the file is deleted.
                        if (existingLen + downloadedThisRequest + read > MaxInstallerBytes)
                        {
                            fs.Close();
                            if (File.Exists(partPath))
                            {
                                File.Delete(partPath);
                            }
                            throw new InvalidDataException("package_too_large");
                        }

                        await fs.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                        downloadedThisRequest += read;

                        // Progress is throttled to one report per 150 ms, with 0 as the total
                        // while the size is unknown.
                        if (progress is not null)
                        {
                            var now = Environment.TickCount64;
                            if (now - lastReportMs >= 150)
                            {
                                lastReportMs = now;
                                progress.Report((existingLen + downloadedThisRequest, expectedFinalTotal ?? 0L));
                            }
                        }
                    }
                }

                // The received bytes must match both the declared payload and the declared total,
                // and an empty result fails. On a mismatch the .part is kept, so the next call
                // resumes from its length.
                var fileLen = existingLen + downloadedThisRequest;
                if (fileLen <= 0
                    || expectedPayloadBytes is { } expectedPayload
                        && downloadedThisRequest != expectedPayload
                    || expectedFinalTotal is { } expectedTotal
                        && fileLen != expectedTotal)
                {
                    throw new InvalidDataException("incomplete_download");
                }

                if (fileLen > MaxInstallerBytes)
                {
                    File.Delete(partPath);
                    throw new InvalidDataException("package_too_large");
                }

                // A final report is always sent, using fileLen as the total when none was
                // declared.
                progress?.Report((fileLen, expectedFinalTotal ?? fileLen));
                break;
            }

            // Reads the .part only after its write stream is closed. The first two bytes must be
            // "MZ", the DOS/PE executable signature; the optional SHA-256 then covers the whole
            // file and is compared ignoring case.
            await using (var verifyFs = new FileStream(partPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var headBuf = new byte[2];
                var headerBytesRead = await verifyFs.ReadAsync(headBuf, cancellationToken).ConfigureAwait(false);
                if (headerBytesRead < 2 || headBuf[0] != (byte)'M' || headBuf[1] != (byte)'Z')
                {
                    verifyFs.Close();
                    File.Delete(partPath);
                    throw new InvalidDataException("invalid_pe_header");
                }

                if (normalizedSha256 is not null)
                {
                    verifyFs.Position = 0;
                    var computedHash = await SHA256.HashDataAsync(verifyFs, cancellationToken).ConfigureAwait(false);
                    var matches = string.Equals(Convert.ToHexString(computedHash).ToLowerInvariant(),
                        normalizedSha256,
                        StringComparison.OrdinalIgnoreCase);

                    if (!matches)
                    {
                        verifyFs.Close();
                        File.Delete(partPath);
                        throw new InvalidDataException("hash_mismatch");
                    }
                }
            }

            // The .part becomes the installer only after every check passes, replacing any file
            // already at the destination.
            File.Move(partPath, destFull, overwrite: true);
            return destFull;
        }
        finally
        {
            if (ownsInvoker)
            {
                invoker.Dispose();
            }
        }
    }

    /// <summary>
    /// Runs the downloaded installer silently (no prompts, no auto reboot), waits for completion,
    /// then relaunches the newly installed app.
    /// </summary>
    public static void LaunchSilentUpgradeAndRestart(
        string installerPath,
        string installedAppExePath,
        Action requestAppExit)
    {
        // Starts a hidden PowerShell process that waits 500 ms, runs the installer with the silent
        // arguments, waits for it to finish, and relaunches the app. This method does not wait: it
        // calls requestAppExit right after starting PowerShell, so the current app can exit while
        // the installer runs.
        ArgumentException.ThrowIfNullOrWhiteSpace(installerPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(installedAppExePath);
        ArgumentNullException.ThrowIfNull(requestAppExit);

        if (!File.Exists(installerPath))
        {
            throw new FileNotFoundException("Installer executable not found.", installerPath);
        }

        // Only existence and the .exe extension are checked here; header and hash checks happen in
        // DownloadInstallerAsync.
        if (!string.Equals(Path.GetExtension(installerPath), ".exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Installer must be an .exe executable.");
        }

        // Each argument becomes a single-quoted PowerShell literal, and joining them with commas
        // forms an array for -ArgumentList: '/VERYSILENT','/SUPPRESSMSGBOXES','/NORESTART'.
        var installerArgsList = BuildSilentUpgradeArguments()
            .Select(arg => $"'{EscapeSingleQuotedPowerShell(arg)}'");

        var installerArgs = string.Join(",", installerArgsList);
        // Paths are made absolute so the child process does not depend on its working directory;
        // apostrophes are doubled for the single-quoted literals.
        var escapedInstaller = EscapeSingleQuotedPowerShell(Path.GetFullPath(installerPath));
        var escapedApp = EscapeSingleQuotedPowerShell(Path.GetFullPath(installedAppExePath));

        // Relaunch only if the silent setup exited 0 and the app executable still exists after install.
        var script = $"Start-Sleep -Milliseconds 500; " +
                     $"$p = Start-Process -FilePath '{escapedInstaller}' -ArgumentList {installerArgs} -Wait -PassThru; " +
                     $"if ($p -and $p.ExitCode -eq 0 -and (Test-Path '{escapedApp}')) {{ " +
                     $"Start-Process -FilePath '{escapedApp}' }}";

        // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces, so the
        // script needs no command-line quoting.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));

        var psi = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };

        // -NoProfile skips the user's profile scripts, and "-ExecutionPolicy Bypass" applies only
        // to this PowerShell process.
        psi.ArgumentList.Add("-NoProfile");
        psi.ArgumentList.Add("-ExecutionPolicy");
        psi.ArgumentList.Add("Bypass");
        psi.ArgumentList.Add("-EncodedCommand");
        psi.ArgumentList.Add(encoded);

        // The returned Process is not kept; PowerShell keeps running after this app exits.
        Process.Start(psi);
        requestAppExit();
    }

    /// <summary>
    /// Inside a single-quoted PowerShell string only the apostrophe is special, so it is doubled:
    /// C:\it's\setup.exe becomes C:\it''s\setup.exe.
    /// </summary>
    internal static string EscapeSingleQuotedPowerShell(string s) =>
        s.Replace("'", "''", StringComparison.Ordinal);
}
