namespace Fendania.Core.Audio;

/// <summary>
/// A cross-platform-safe description of an input device. Backends expose stable
/// string device IDs (WASAPI endpoint id / AVFoundation uniqueID), so the core
/// can persist and display a choice without reaching into provider metadata.
/// </summary>
public sealed record MicDeviceInfo(
    string Id,
    string FriendlyName,
    bool IsDefault);
