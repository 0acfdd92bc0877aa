/*
 * Runs the email-code sign-in flow against the personal API and keeps the shared
 * `_apiClient.Credentials` in step with it. `SendCodeAsync` and `VerifyCodeAsync` go through
 * `ExecuteAuthCallAsync`, which turns API and network failures into `AuthException` kinds. A
 * successful verify stores the session through `AcceptPersonalSession`. If the verify response has
 * no account, `ResolvePersonalAccountAsync` reads the account from personalization metadata, and
 * it upgrades the token when the server's device ID differs from this device's. A binding token
 * made from the session token and device ID records which session is tied to this device, and
 * `LogoutAsync` clears that local state before telling the server.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Fendania.Core.Diagnostics;
using Fendania.Core.Net;
using Fendania.Core.Storage;

namespace Fendania.Core.Auth;

public sealed class AuthService
{
    private readonly FendaniaApiClient _apiClient;
    /// <summary>
    /// When no provider is given, `Environment.MachineName` is used; it feeds the device names sent
    /// in verify and upgrade calls.
    /// </summary>
    private readonly Func<string> _machineNameProvider;

    public AuthService(FendaniaApiClient apiClient, Func<string>? machineNameProvider = null)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _machineNameProvider = machineNameProvider ?? (() => Environment.MachineName);
    }

    /// <summary>
    /// Comma-joined and URL-escaped into the `supportedCategories` query of the metadata request in
    /// `ResolvePersonalAccountAsync`.
    /// </summary>
    public static readonly string[] SupportedPersonalCategories =
    {
        "words",
        "frequency",
        "associations",
        "corrections",
        "expression",
        "settings",
        "learningHistory"
    };

    /// <summary>
    /// Passed to start, verify, metadata and upgrade requests; the logout request passes no timeout
    /// of its own.
    /// </summary>
    private static readonly TimeSpan AuthRequestTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Delegates to `DeviceNameFormatter`, passing the fixed label "Windows PC" along with the raw
    /// name and installation ID; callers here pass the device ID as the installation ID.
    /// </summary>
    public static string FormattedDeviceName(string? rawComputerName, string? installationId, bool includeSuffix = false)
    {
        return DeviceNameFormatter.Format(rawComputerName, "Windows PC", installationId, includeSuffix);
    }

    /// <summary>
    /// The result is the lowercase hex SHA-256 of the UTF-8 token, a pipe, then the device ID, for
    /// example 64 hex characters followed by "|" and the device ID.
    /// </summary>
    public static string ComputePersonalBindingToken(string sessionToken, string deviceId)
    {
        ArgumentException.ThrowIfNullOrEmpty(sessionToken);
        ArgumentException.ThrowIfNullOrEmpty(deviceId);
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sessionToken))).ToLowerInvariant();
        return $"{hash}|{deviceId}";
    }

    /// <summary>
    /// True only when a session token exists and the stored binding matches one recomputed from
    /// that token and the current device ID; a changed token or device ID makes it false until the
    /// binding is written again.
    /// </summary>
    public bool IsPersonalBindingCurrent()
    {
        string? sessionToken = _apiClient.Credentials.SessionToken;
        if (string.IsNullOrEmpty(sessionToken))
        {
            return false;
        }

        string expected = ComputePersonalBindingToken(sessionToken, _apiClient.Credentials.DeviceId);
        return string.Equals(_apiClient.Credentials.PersonalBindingToken, expected, StringComparison.Ordinal);
    }

    /// <summary>
    /// Success is the only outcome of interest, so the response document is disposed unread;
    /// failures arrive as `AuthException` from `ExecuteAuthCallAsync`.
    /// </summary>
    public async Task SendCodeAsync(string email, string lang = "en", CancellationToken cancellationToken = default)
    {
        var body = new Dictionary<string, object?>
        {
            ["email"] = email,
            ["lang"] = lang
        };

        using var doc = await ExecuteAuthCallAsync("v1/auth/start", body, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns true if this is a new account (response carried "new": true).
    /// </summary>
    public async Task<bool> VerifyCodeAsync(
        string email,
        string code,
        IReadOnlyList<string>? replaceDeviceIds = null,
        CancellationToken cancellationToken = default)
    {
        string deviceId = _apiClient.Credentials.DeviceId;
        // The device ID doubles as the installation ID when formatting the name, the same way the
        // upgrade request builds it.
        string name = FormattedDeviceName(_machineNameProvider(), deviceId);
        var body = new Dictionary<string, object?>
        {
            ["email"] = email,
            ["code"] = code,
            ["consent"] = true,
            ["deviceId"] = deviceId,
            ["name"] = name,
            ["platform"] = "windows"
        };
        // Sent only when non-empty, typically after the user answers a `DeviceLimitExceeded`
        // challenge by picking devices to remove.
        if (replaceDeviceIds is not null && replaceDeviceIds.Count > 0)
        {
            body["replaceDeviceIds"] = replaceDeviceIds;
        }

        using var doc = await ExecuteAuthCallAsync("v1/auth/verify", body, cancellationToken).ConfigureAwait(false);
        var root = doc.RootElement;

        string? token = root.TryGetProperty("token", out var tokenProp) && tokenProp.ValueKind == JsonValueKind.String
            ? tokenProp.GetString()
            : null;
        // A missing or non-string token is logged as a bad response with status 200 and reported
        // as `Unavailable`, and no credentials are written.
        if (string.IsNullOrEmpty(token))
        {
            LogAuthFailure("bad_response", (int)HttpStatusCode.OK);
            throw new AuthException(AuthErrorKind.Unavailable);
        }

        string? emailString = root.TryGetProperty("email", out var emailProp) && emailProp.ValueKind == JsonValueKind.String
            ? emailProp.GetString()
            : null;
        string? account = root.TryGetProperty("account", out var accountProp) && accountProp.ValueKind == JsonValueKind.String
            ? accountProp.GetString()
            : null;

        // The email echoed by the server takes precedence over the one the user typed.
        AcceptPersonalSession(token, emailString ?? email, account);
        _apiClient.Credentials.InviteCode = null;
        // With no account in the response, the account is looked up now; a failure here is ignored
        // because the session is already stored, and the owner stays `LocalOwner` until a later
        // resolve succeeds.
        if (string.IsNullOrWhiteSpace(account))
        {
            try
            {
                await ResolvePersonalAccountAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Verification has already established the session.
            }
        }

        // Only a literal JSON `true` counts as new; a missing field, `false` or `"true"` gives
        // false.
        bool isNew = root.TryGetProperty("new", out var newProp) && newProp.ValueKind == JsonValueKind.True;
        return isNew;
    }

    /// <summary>
    /// The account is trimmed and lowercased, so " Foo@X " becomes "foo@x"; a blank account becomes
    /// null and the active owner falls back to `DpapiCredentialStore.LocalOwner`.
    /// </summary>
    public void AcceptPersonalSession(string token, string email, string? account)
    {
        ArgumentException.ThrowIfNullOrEmpty(token);
        var cleanAccount = string.IsNullOrWhiteSpace(account) ? null : account.Trim().ToLowerInvariant();
        // The binding is computed from the new token before anything is stored, so it matches what
        // `IsPersonalBindingCurrent` will recompute.
        string binding = ComputePersonalBindingToken(token, _apiClient.Credentials.DeviceId);
        var credentials = _apiClient.Credentials;
        credentials.ReplacePreserving("session", token);
        credentials.Email = email;
        credentials.AccountId = cleanAccount;
        credentials.PersonalBindingToken = binding;
        credentials.ActiveOwner = cleanAccount ?? DpapiCredentialStore.LocalOwner;
    }

    public async Task ResolvePersonalAccountAsync(CancellationToken cancellationToken = default)
    {
        // The token is captured once and used for every request here; after each await it is
        // compared with the live token, and a difference (a logout or new sign-in meanwhile) makes
        // the method return without writing stale results.
        var captured = _apiClient.Credentials.SessionToken;
        if (string.IsNullOrEmpty(captured))
        {
            return;
        }
        try
        {
            var supportedCategories = Uri.EscapeDataString(string.Join(',', SupportedPersonalCategories));
            using var metaDoc = await _apiClient.SendPersonalJsonAsync(
                $"v1/personalization?supportedCategories={supportedCategories}",
                HttpMethod.Get,
                sessionToken: captured,
                timeout: AuthRequestTimeout,
                allowAuthRetry: true,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            if (!string.Equals(_apiClient.Credentials.SessionToken, captured, StringComparison.Ordinal))
            {
                return;
            }

            var root = metaDoc.RootElement;
            var account = root.TryGetProperty("account", out var accountProp) && accountProp.ValueKind == JsonValueKind.String
                ? accountProp.GetString()
                : null;
            // A missing account throws, which the outer catch logs and rethrows.
            if (string.IsNullOrWhiteSpace(account))
            {
                throw new InvalidOperationException("Missing canonical account in personalization metadata.");
            }

            var expectedAccount = account.Trim().ToLowerInvariant();
            var serverDeviceId = root.TryGetProperty("deviceId", out var deviceProp) && deviceProp.ValueKind == JsonValueKind.String
                ? deviceProp.GetString()
                : null;
            var deviceId = _apiClient.Credentials.DeviceId;
            var effectiveToken = captured;
            // A missing or different server device ID triggers an upgrade that asks the server to
            // bind the session to this device.
            if (!string.Equals(serverDeviceId, deviceId, StringComparison.Ordinal))
            {
                var upgradeBody = JsonSerializer.Serialize(new Dictionary<string, object?>
                {
                    ["deviceId"] = deviceId,
                    ["name"] = FormattedDeviceName(_machineNameProvider(), deviceId),
                    ["platform"] = "windows"
                });
                using var upgradeDoc = await _apiClient.SendPersonalJsonAsync(
                    "v1/auth/upgrade",
                    HttpMethod.Post,
                    upgradeBody,
                    sessionToken: captured,
                    timeout: AuthRequestTimeout,
                    allowAuthRetry: true,
                    cancellationToken: cancellationToken).ConfigureAwait(false);
                if (!string.Equals(_apiClient.Credentials.SessionToken, captured, StringComparison.Ordinal))
                {
                    return;
                }

                var upgradeRoot = upgradeDoc.RootElement;
                var upgradedToken = upgradeRoot.TryGetProperty("token", out var upgradedProp) && upgradedProp.ValueKind == JsonValueKind.String
                    ? upgradedProp.GetString()
                    : null;
                var upgradedEmail = upgradeRoot.TryGetProperty("email", out var upgradedEmailProp) && upgradedEmailProp.ValueKind == JsonValueKind.String
                    ? upgradedEmailProp.GetString()
                    : null;
                var upgradedDeviceId = upgradeRoot.TryGetProperty("deviceId", out var upgradedDeviceProp) && upgradedDeviceProp.ValueKind == JsonValueKind.String
                    ? upgradedDeviceProp.GetString()
                    : null;
                // The upgrade is accepted only if the token starts with "v2.", the normalized
                // email equals the metadata account and the device ID is echoed back; otherwise it
                // throws and no credentials are changed.
                if (string.IsNullOrEmpty(upgradedToken) || !upgradedToken.StartsWith("v2.", StringComparison.Ordinal)
                    || !string.Equals(upgradedEmail?.Trim().ToLowerInvariant(), expectedAccount, StringComparison.Ordinal)
                    || !string.Equals(upgradedDeviceId, deviceId, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("Upgrade response validation failed.");
                }
                _apiClient.Credentials.ReplacePreserving("session", upgradedToken);
                _apiClient.Credentials.Email = upgradedEmail;
                effectiveToken = upgradedToken;
            }

            // The binding uses the upgraded token when there was one, so
            // `IsPersonalBindingCurrent` stays true after an upgrade.
            _apiClient.Credentials.AccountId = expectedAccount;
            _apiClient.Credentials.PersonalBindingToken = ComputePersonalBindingToken(effectiveToken, deviceId);
            _apiClient.Credentials.ActiveOwner = expectedAccount;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Every failure except cancellation is logged as a binding failure and then rethrown
            // unchanged.
            _apiClient.Logger.Event("personal_binding_failed", null, DiagnosticLogger.ErrorFields(ex));
            throw;
        }
    }

    /// <summary>
    /// The token is captured before clearing so the logout request can still authenticate; with no
    /// token, no request is made.
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        // Local state is cleared first; a failing logout call (offline, 401, etc.)
        // is not reported to the caller.
        string? captured = _apiClient.Credentials.SessionToken;
        _apiClient.Credentials.ClearPersonalSession();
        _apiClient.Credentials.InviteCode = null;
        if (string.IsNullOrEmpty(captured))
        {
            return;
        }

        try
        {
            using var _ = await _apiClient.SendPersonalJsonAsync(
                "v1/auth/logout",
                HttpMethod.Post,
                "{}",
                sessionToken: captured,
                allowAuthRetry: false,
                cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Swallow — the local cleanup already happened.
        }
    }

    /// <summary>
    /// Failures are mapped as follows. A 409 `device_limit_exceeded` becomes `DeviceLimitExceeded`,
    /// or `Unavailable` when its body cannot be parsed. A 429 becomes `TooSoon`. Known error codes
    /// map to their own kinds, and any other API error becomes `Unavailable`. Non-API failures
    /// become `Offline` or `Unavailable`, and cancellation passes through unchanged.
    /// </summary>
    private async Task<JsonDocument> ExecuteAuthCallAsync(
        string path,
        Dictionary<string, object?> body,
        CancellationToken cancellationToken)
    {
        string json = JsonSerializer.Serialize(body);
        try
        {
            // AllowMissingSession: the session token is not set yet during /auth/start or
            // /auth/verify, so the contract gap must be allowed. These calls are explicitly
            // anonymous-by-design until verify returns and we assign the session token.
            return await _apiClient.SendPersonalJsonAsync(
                path,
                HttpMethod.Post,
                json,
                sessionToken: null,
                installationId: null,
                timeout: AuthRequestTimeout,
                allowAuthRetry: true,
                allowMissingSession: true,
                cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (FendaniaApiException ex)
        {
            // Disposes the error body once it has been mapped; `DeviceLimitChallenge` copies its
            // strings into records, so the challenge outlives the document.
            using (ex.Details)
            {
                if (ex.StatusCode == 409 &&
                    string.Equals(ex.ErrorCode, "device_limit_exceeded", StringComparison.Ordinal))
                {
                    var challenge = ex.Details is not null
                        ? DeviceLimitChallenge.TryParse(ex.Details.RootElement)
                        : null;
                    if (challenge is not null)
                    {
                        throw new AuthException(AuthErrorKind.DeviceLimitExceeded, deviceLimit: challenge, innerException: ex);
                    }
                    LogAuthFailure("bad_response", ex.StatusCode);
                    throw new AuthException(AuthErrorKind.Unavailable, innerException: ex);
                }
                if (ex.StatusCode == 429)
                {
                    // The default is 60 seconds; `retry_in` replaces it only when it is a positive
                    // integer, so `retry_in` 45 gives 45 while 0 or -5 gives 60.
                    int retry = 60;
                    if (ex.Details is not null)
                    {
                        var root = ex.Details.RootElement;
                        if (root.TryGetProperty("retry_in", out var retryProp) &&
                            retryProp.TryGetInt32(out var rawRetry) && rawRetry > 0)
                        {
                            retry = rawRetry;
                        }
                    }
                    throw new AuthException(AuthErrorKind.TooSoon, retryAfterSeconds: retry, innerException: ex);
                }
                switch (ex.ErrorCode)
                {
                    case "wrong code":
                        throw new AuthException(AuthErrorKind.WrongCode, innerException: ex);
                    case "expired":
                        throw new AuthException(AuthErrorKind.Expired, innerException: ex);
                    case "bad email":
                        throw new AuthException(AuthErrorKind.BadEmail, innerException: ex);
                    default:
                        LogAuthFailure("http", ex.StatusCode);
                        throw new AuthException(AuthErrorKind.Unavailable, innerException: ex);
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException && ex is not AuthException)
        {
            // The log records the failure as offline or network with status 0, since no HTTP
            // response was received.
            bool offline = IsLikelyOffline(ex);
            LogAuthFailure(offline ? "offline" : "network", 0);
            throw new AuthException(offline ? AuthErrorKind.Offline : AuthErrorKind.Unavailable, innerException: ex);
        }
    }

    /// <summary>
    /// Logs only the failure kind and HTTP status, never the email or code.
    /// </summary>
    private void LogAuthFailure(string kind, int status)
    {
        _apiClient.Logger.Event("auth_request_failed", null, new Dictionary<string, object?>
        {
            ["kind"] = kind,
            ["status"] = status
        });
    }

    /// <summary>
    /// Walks the whole `InnerException` chain, so a wrapped `SocketException` still counts; other
    /// socket errors such as a refused connection return false and map to `Unavailable`.
    /// </summary>
    private static bool IsLikelyOffline(Exception ex)
    {
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            if (e is SocketException sockEx && sockEx.SocketErrorCode is
                    SocketError.HostUnreachable or
                    SocketError.HostNotFound or
                    SocketError.NetworkUnreachable or
                    SocketError.NetworkDown)
            {
                return true;
            }
        }
        return false;
    }
}
