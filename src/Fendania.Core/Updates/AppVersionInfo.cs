/*
 * Resolves the app's version name and numeric build string by layering sources: AssemblyMetadata
 * entries keyed "FendaniaVersion" and "FendaniaBuild", then the informational version, then
 * environment overrides, then the built-in defaults. A build value is accepted only when
 * IsDigitsOnly passes. AppUpdateCheckResult is a separate record for an update-check outcome.
 */
using System.Reflection;

namespace Fendania.Core.Updates;

public sealed record AppVersionInfo(string VersionName, string Build)
{
    public const string DefaultVersion = "1.0.0";
    public const string DefaultBuild = "541";

    public static AppVersionInfo Resolve(Assembly? entryAssembly = null)
    {
        var assembly = entryAssembly ?? Assembly.GetEntryAssembly();
        string? parsedVersion = null;
        string? parsedBuild = null;

        if (assembly is not null)
        {
            var metadataAttributes = assembly.GetCustomAttributes<AssemblyMetadataAttribute>();
            foreach (var metadataAttribute in metadataAttributes)
            {
                // When several entries share a key, the last matching one wins; continue skips the
                // build-key test for a version entry.
                if (string.Equals(metadataAttribute.Key, "FendaniaVersion", StringComparison.Ordinal) &&
                    !string.IsNullOrWhiteSpace(metadataAttribute.Value))
                {
                    parsedVersion = metadataAttribute.Value.Trim();
                    continue;
                }

                if (string.Equals(metadataAttribute.Key, "FendaniaBuild", StringComparison.Ordinal) &&
                    IsDigitsOnly(metadataAttribute.Value))
                {
                    parsedBuild = metadataAttribute.Value!.Trim();
                }
            }

            // The informational version only fills whichever part is still missing; it never
            // replaces a metadata value.
            if (string.IsNullOrWhiteSpace(parsedVersion) || string.IsNullOrWhiteSpace(parsedBuild))
            {
                var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                if (!string.IsNullOrWhiteSpace(informational))
                {
                    // For "2.3.1+812" this gives version "2.3.1" and build "812"; "2.3.1+abc"
                    // keeps the version but fails the digit test; no '+' yields an empty build,
                    // which is rejected.
                    var plusIndex = informational.IndexOf('+');
                    var infoVersion = plusIndex >= 0 ? informational[..plusIndex].Trim() : informational.Trim();
                    var infoBuild = plusIndex >= 0 ? informational[(plusIndex + 1)..].Trim() : string.Empty;

                    if (string.IsNullOrWhiteSpace(parsedVersion) && !string.IsNullOrWhiteSpace(infoVersion))
                    {
                        parsedVersion = infoVersion;
                    }

                    if (string.IsNullOrWhiteSpace(parsedBuild) && IsDigitsOnly(infoBuild))
                    {
                        parsedBuild = infoBuild;
                    }
                }
            }
        }

        // Overrides run after assembly parsing, so they win even when metadata supplied values.
        var versionOverride = Environment.GetEnvironmentVariable("FENDANIA_VERSION_OVERRIDE");
        if (!string.IsNullOrWhiteSpace(versionOverride))
        {
            parsedVersion = versionOverride.Trim();
        }

        var buildOverride = Environment.GetEnvironmentVariable("FENDANIA_BUILD_OVERRIDE");
        if (IsDigitsOnly(buildOverride))
        {
            parsedBuild = buildOverride!.Trim();
        }

        return new AppVersionInfo(
            string.IsNullOrWhiteSpace(parsedVersion) ? DefaultVersion : parsedVersion,
            IsDigitsOnly(parsedBuild) ? parsedBuild! : DefaultBuild);
    }

    /// <summary>
    /// Null or whitespace returns false; surrounding whitespace is ignored, so " 42 " passes, while
    /// "-1" or "1.0" fail because only ASCII 0-9 count.
    /// </summary>
    public static bool IsDigitsOnly(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        foreach (var character in trimmed)
        {
            if (character is < '0' or > '9')
            {
                return false;
            }
        }

        return true;
    }
}

/// <summary>
/// Only Status is required; every other field defaults to null, or false for IsMandatory.
/// </summary>
public sealed record AppUpdateCheckResult(
    UpdateCheckStatus Status,
    string? VersionName = null,
    string? Build = null,
    Uri? DownloadUri = null,
    string? ErrorCode = null,
    string? Sha256 = null,
    IReadOnlyList<string>? Notes = null,
    bool IsMandatory = false,
    string? MinBuild = null);
