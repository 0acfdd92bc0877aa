/*
 * Deletes the signed-in account and reports the result as a DeleteAccountResult.
 * DeleteAccountAsync sends the acknowledgement with the personal session token. Only a reply of
 * deleted:true clears the local session, the invite code and, through the callback, the local
 * plan. A 409 with subscription_active becomes SubscriptionActive with the reported channels, a
 * 401 becomes SignInRequired, and any other failure propagates. FormatSubscriptionPlaces turns
 * those channels into store names for display.
 */
using System.Text.Json;
using Fendania.Core.Net;

namespace Fendania.Core.Auth
{
    /// <summary>
    /// Account deletion flow: POST { ack } to /v1/account/delete;
    /// deleted clears the local Personal session and invite code.
    /// </summary>
    public sealed class DeleteAccountFlow
    {
        private readonly FendaniaApiClient _apiClient;

        public DeleteAccountFlow(FendaniaApiClient apiClient)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        }

        public async Task<DeleteAccountResult> DeleteAccountAsync(
            bool ack,
            Action? clearLocalPlan = null,
            CancellationToken cancellationToken = default)
        {
            string? token = _apiClient.Credentials.SessionToken;
            // Without a token no request is made.
            if (string.IsNullOrEmpty(token))
            {
                return new DeleteAccountResult(DeleteAccountStatus.SignInRequired, Array.Empty<string>());
            }

            // For example, the body sent is {"ack":true} or {"ack":false}.
            string body = JsonSerializer.Serialize(new Dictionary<string, object?> { ["ack"] = ack });
            try
            {
                using JsonDocument document = await _apiClient.SendPersonalJsonAsync(
                    "v1/account/delete",
                    HttpMethod.Post,
                    jsonBody: body,
                    sessionToken: token,
                    timeout: TimeSpan.FromSeconds(60),
                    cancellationToken: cancellationToken).ConfigureAwait(false);

                JsonElement root = document.RootElement;
                // Only the JSON literal true counts. A missing field, false or "true" gives a 502
                // delete_unconfirmed, which neither catch filter below matches, so it reaches the
                // caller with nothing cleared.
                if (!root.TryGetProperty("deleted", out JsonElement deletedEl)
                    || deletedEl.ValueKind != JsonValueKind.True)
                {
                    throw new FendaniaApiException(502, "delete_unconfirmed");
                }

                // Local state is cleared only after the server has confirmed the deletion.
                _apiClient.Credentials.ClearPersonalSession();
                _apiClient.Credentials.InviteCode = null;
                clearLocalPlan?.Invoke();

                return new DeleteAccountResult(DeleteAccountStatus.Deleted, Array.Empty<string>());
            }
            catch (FendaniaApiException ex) when (ex.StatusCode == 409
                && string.Equals(ex.ErrorCode, "subscription_active", StringComparison.Ordinal))
            {
                List<string> channels = new();
                // The details document is disposed once the channels are read; a null document is
                // fine here.
                using (ex.Details)
                {
                    if (ex.Details is not null
                        && ex.Details.RootElement.TryGetProperty("channels", out JsonElement chEl)
                        && chEl.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement item in chEl.EnumerateArray())
                        {
                            if (item.ValueKind == JsonValueKind.String)
                            {
                                string? ch = item.GetString();
                                // Non-string and empty entries are skipped.
                                if (ch is { Length: > 0 }) channels.Add(ch);
                            }
                        }
                    }
                }

                return new DeleteAccountResult(DeleteAccountStatus.SubscriptionActive, channels);
            }
            catch (FendaniaApiException ex) when (ex.StatusCode == 401)
            {
                // The unused details are disposed before returning.
                ex.Details?.Dispose();
                return new DeleteAccountResult(DeleteAccountStatus.SignInRequired, Array.Empty<string>());
            }
        }

        public static string FormatSubscriptionPlaces(IReadOnlyList<string> channels)
        {
            if (channels.Count == 0) return "fendania.app";
            // Matching ignores case and duplicates are kept: ["Apple","stripe"] gives "App Store,
            // fendania.app", and ["play","google"] gives "Google Play, Google Play".
            return string.Join(", ", channels.Select(ch => ch.ToLowerInvariant() switch
            {
                "apple" => "App Store",
                "play" or "google" => "Google Play",
                _ => "fendania.app",
            }));
        }
    }
}
