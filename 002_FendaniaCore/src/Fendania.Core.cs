using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Fendania.Core.Net;

namespace Fendania.Core.Auth
{
    public readonly record struct SplashFrameState(
        double ElapsedSeconds,
        double StrokeProgress,
        double FillProgress,
        double EyeOpacity,
        double WordmarkOpacity,
        double WordmarkOffsetY,
        bool IsCompleted);

    /// <summary>
    /// 吉祥物 Draw-On 启动开场的纯数值时间轴：身体描边，随后渐入，字标上移淡入。
    /// </summary>
    public static class BirdSplashTimeline
    {
        public const double ViewBoxWidth = 246, ViewBoxHeight = 228;
        public const double TranslateX = 123, TranslateY = 118;
        public const double TotalDurationSeconds = 2.0;
        public const string BodyPathData =
            "M-86.6 50 Q-80 80 -86 110 Q-48 100 -40.7 91.4 A100 100 0 1 0 -86.6 50 Z";
        public const string BeakPathData = "M65.9 -67 L108.9 -76.3 L86.8 -36 Z";
        public const string WingPathData = "M16 22 C-4 0 -50 12 -74 44 C-40 62 2 62 16 22 Z";
        public const double EyeCenterX = 23.5, EyeCenterY = -44.1, EyeRadius = 12;
        public const string LightBackgroundHex = "#FFFDF7";
        public const string DarkBackgroundHex = "#111827";
        public const string LightStrokeHex = "#1B2A4A";
        public const string DarkStrokeHex = "#E8ECF4";
        public const string BodyFillHex = "#FFC93C";
        public const string WingFillHex = "#FFE7A3";
        public const string BeakFillHex = "#F07800";
        public const string Wordmark = "Fendania";
        public const string? Slogan = null;

        public static SplashFrameState Evaluate(double elapsedSeconds)
        {
            double s = Math.Clamp(elapsedSeconds, 0, TotalDurationSeconds);
            double body = EaseInOut(Math.Clamp(s / 1.2, 0, 1));
            double beak = EaseOut(Math.Clamp((s - 1.00) / 0.30, 0, 1));
            double eye = EaseOut(Math.Clamp((s - 1.10) / 0.50, 0, 1));
            double wordmarkRaw = Math.Clamp((s - 0.40) / 0.80, 0, 1);
            double wordmarkOpacity = EaseOut(wordmarkRaw);
            double wordmarkOffsetY = 14 * (1 - wordmarkOpacity);
            return new SplashFrameState(
                ElapsedSeconds: s,
                StrokeProgress: body,
                FillProgress: beak,
                EyeOpacity: eye,
                WordmarkOpacity: wordmarkOpacity,
                WordmarkOffsetY: wordmarkOffsetY,
                IsCompleted: elapsedSeconds >= TotalDurationSeconds);
        }

        private static double EaseOut(double x) => 1 - Math.Pow(1 - x, 2);

        private static double EaseInOut(double x) => x < 0.5 ? 2 * x * x : 1 - Math.Pow(-2 * x + 2, 2) / 2;
    }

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
            if (string.IsNullOrEmpty(token))
            {
                return new DeleteAccountResult(DeleteAccountStatus.SignInRequired, Array.Empty<string>());
            }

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
                if (!root.TryGetProperty("deleted", out JsonElement deletedEl)
                    || deletedEl.ValueKind != JsonValueKind.True)
                {
                    throw new FendaniaApiException(502, "delete_unconfirmed");
                }

                _apiClient.Credentials.ClearPersonalSession();
                _apiClient.Credentials.InviteCode = null;
                clearLocalPlan?.Invoke();

                return new DeleteAccountResult(DeleteAccountStatus.Deleted, Array.Empty<string>());
            }
            catch (FendaniaApiException ex) when (ex.StatusCode == 409
                && string.Equals(ex.ErrorCode, "subscription_active", StringComparison.Ordinal))
            {
                List<string> channels = new();
                using (JsonDocument? details = ex.Details)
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
                                if (ch is { Length: > 0 }) channels.Add(ch);
                            }
                        }
                    }
                }

                return new DeleteAccountResult(DeleteAccountStatus.SubscriptionActive, channels);
            }
            catch (FendaniaApiException ex) when (ex.StatusCode == 401)
            {
                ex.Details?.Dispose();
                return new DeleteAccountResult(DeleteAccountStatus.SignInRequired, Array.Empty<string>());
            }
        }

        public static string FormatSubscriptionPlaces(IReadOnlyList<string> channels)
        {
            if (channels.Count == 0) return "fendania.app";
            return string.Join(", ", channels.Select(ch => ch.ToLowerInvariant() switch
            {
                "apple" => "App Store",
                "play" or "google" => "Google Play",
                _ => "fendania.app",
            }));
        }
    }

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

            if (device.Current)
            {
                _apiClient.Credentials.ClearPersonalSession();
            }
        }
    }

    /// <summary>
    /// OTP resend cooldown, 60s by default.
    /// </summary>
    public sealed class OtpResendCooldown
    {
        private readonly Func<DateTimeOffset> _utcNowProvider;
        private readonly int _defaultCooldownSeconds;
        private DateTimeOffset? _availableAt;

        public OtpResendCooldown(
            Func<DateTimeOffset>? utcNowProvider = null,
            int defaultCooldownSeconds = 60)
        {
            if (defaultCooldownSeconds < 0) throw new ArgumentOutOfRangeException(nameof(defaultCooldownSeconds));
            _utcNowProvider = utcNowProvider ?? (() => DateTimeOffset.UtcNow);
            _defaultCooldownSeconds = defaultCooldownSeconds;
        }

        public int RemainingSeconds
        {
            get
            {
                if (_availableAt is null) return 0;
                TimeSpan remaining = _availableAt.Value - _utcNowProvider();
                if (remaining <= TimeSpan.Zero)
                {
                    _availableAt = null;
                    return 0;
                }

                return (int)Math.Ceiling(remaining.TotalSeconds);
            }
        }

        public bool CanResend => RemainingSeconds == 0;

        public void Start(int? seconds = null)
        {
            int cooldownSeconds = seconds ?? _defaultCooldownSeconds;
            _availableAt = cooldownSeconds <= 0
                ? null
                : _utcNowProvider().AddSeconds(cooldownSeconds);
        }

        /// <summary>
        /// Restarts the cooldown from the server's retry hint (at least one second).
        /// </summary>
        public void SyncServerWait(int retryAfterSeconds) => Start(Math.Max(1, retryAfterSeconds));

        public void Clear() => _availableAt = null;
    }
}

namespace Fendania.Core.Audio
{
    /// <summary>
    /// A ducked audio session recorded while muted, identified by its session instance id plus the
    /// owning process.
    /// </summary>
    public sealed record DuckedSessionRecord(string SessionInstanceId, int ProcessId);
}
