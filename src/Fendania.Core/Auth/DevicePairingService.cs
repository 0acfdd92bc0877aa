/*
 * Lists and removes the devices paired to the personal account, using the shared API client.
 * ListDevicesAsync parses the reply into devices and a limit, skipping entries that
 * DeviceLimitChallenge.ParseDevice rejects. RemoveDeviceAsync deletes one device by id and, when
 * it is this device, clears the local session.
 */
using System.Text.Json;
using Fendania.Core.Net;

namespace Fendania.Core.Auth
{
    /// <summary>
    /// Personal device pairing (list / remove).
    /// </summary>
    public sealed class DevicePairingService
    {
        private readonly FendaniaApiClient _apiClient;

        public DevicePairingService(FendaniaApiClient apiClient)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        }

        public async Task<(IReadOnlyList<PairedDevice> Devices, int Limit)> ListDevicesAsync(
            CancellationToken cancellationToken = default)
        {
            using JsonDocument document = await _apiClient.SendPersonalJsonAsync(
                "v1/devices",
                HttpMethod.Get,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            JsonElement root = document.RootElement;
            // The limit falls back to 2 when it is missing, not an integer, or zero or less.
            int limit = root.TryGetProperty("limit", out JsonElement limitEl)
                && limitEl.TryGetInt32(out int parsedLimit)
                && parsedLimit > 0
                    ? parsedLimit
                    : 2;

            List<PairedDevice> devices = new();
            if (root.TryGetProperty("devices", out JsonElement devicesEl) && devicesEl.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in devicesEl.EnumerateArray())
                {
                    // Entries for which ParseDevice returns null are dropped rather than failing
                    // the whole list.
                    if (DeviceLimitChallenge.ParseDevice(item) is { } device)
                    {
                        devices.Add(device);
                    }
                }
            }

            return (devices, limit);
        }

        public async Task RemoveDeviceAsync(PairedDevice device, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(device);

            using JsonDocument _ = await _apiClient.SendPersonalJsonAsync(
                $"v1/devices/{Uri.EscapeDataString(device.Id)}",
                HttpMethod.Delete,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            // This runs only after the request succeeds; if it throws, the session is left as it
            // was.
            if (device.Current)
            {
                _apiClient.Credentials.ClearPersonalSession();
            }
        }
    }
}
