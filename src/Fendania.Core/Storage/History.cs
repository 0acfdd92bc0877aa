/*
 * Defines the JSON shapes for stored history: plain entries, change operations, and rows holding a
 * sealed base64 payload, all collected in one document with an owner. The JsonPropertyName strings
 * fix the serialized keys, so changing one changes the stored format, while renaming a C# property
 * does not.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Fendania.Core.Storage;

/// <summary>
/// Optional members default to false or null, so positional construction may leave them out, and
/// nullable bools let serialized data tell an unset value from false.
/// </summary>
public sealed record HistoryEntry(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("date")] long DateMs,
    [property: JsonPropertyName("raw")] string Raw,
    [property: JsonPropertyName("clean")] string Clean,
    [property: JsonPropertyName("audioMs")] int AudioMs,
    [property: JsonPropertyName("flagged")] bool Flagged = false,
    [property: JsonPropertyName("translated")] bool? Translated = null,
    [property: JsonPropertyName("original")] string? Original = null,
    [property: JsonPropertyName("shared")] bool? Shared = null,
    [property: JsonPropertyName("synthetic")] bool? Synthetic = null,
    [property: JsonPropertyName("cancelled")] bool? Cancelled = null,
    [property: JsonPropertyName("app")] string? App = null,
    [property: JsonPropertyName("failure")] string? Failure = null);

/// <summary>
/// Deleted and Pending are required positional flags with no defaults.
/// </summary>
public sealed record HistoryOperation(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("updated")] long UpdatedMs,
    [property: JsonPropertyName("date")] long DateMs,
    [property: JsonPropertyName("deleted")] bool Deleted,
    [property: JsonPropertyName("expiresAt")] long ExpiresAtMs,
    [property: JsonPropertyName("payload")] string Payload,
    [property: JsonPropertyName("pending")] bool Pending);

sealed class HistoryEncryptedRow
{
    [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
    [JsonPropertyName("date")] public long DateMs { get; set; }
    /// <summary>
    /// The C# name differs from its JSON key "cipher", and the value is held as base64 text.
    /// </summary>
    [JsonPropertyName("cipher")] public string SealedBase64 { get; set; } = string.Empty;
    [JsonPropertyName("updated")] public long UpdatedMs { get; set; }
    [JsonPropertyName("expiresAt")] public long ExpiresAtMs { get; set; }
}

sealed class HistoryDatabaseDocument
{
    /// <summary>
    /// Owner falls back to DpapiCredentialStore.LocalOwner when it is not supplied.
    /// </summary>
    [JsonPropertyName("owner")] public string Owner { get; set; } = DpapiCredentialStore.LocalOwner;
    /// <summary>
    /// Both lists start empty, so a document without these keys deserializes to empty lists rather
    /// than null.
    /// </summary>
    [JsonPropertyName("records")] public List<HistoryEncryptedRow> Records { get; set; } = [];
    [JsonPropertyName("operations")] public List<HistoryOperation> Operations { get; set; } = [];
}
