using System.Globalization;

namespace Fendania.Core.Uploads;

/// <summary>
/// One upload stored in the user's account, with its download <see cref="Url"/>.
/// </summary>
public sealed record UploadFileItem(
    string Token,
    string Name,
    long Size,
    string Type,
    long ExpMs,
    long AtMs,
    string Url)
{
    /// <summary>Images show a thumbnail; everything else gets a type icon.</summary>
    public bool IsImage => Type.StartsWith("image/", StringComparison.OrdinalIgnoreCase);

    public bool IsVideo => Type.StartsWith("video/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Recomputed from Type on every read. FilterAndSort reads it for each filter test and sort
    /// key.
    /// </summary>
    public UploadFolder Folder => UploadClassifier.ClassifyFolder(this);

    public DateTimeOffset UploadedAtUtc => DateTimeOffset.FromUnixTimeMilliseconds(AtMs);
    public DateTimeOffset ExpiresAtUtc => DateTimeOffset.FromUnixTimeMilliseconds(ExpMs);

    /// <summary>
    /// Days until auto-delete, rounded UP so anything with <1 day left reads as 1
    /// ("expires today"), never 0. Caller passes "now" (UTC).
    /// </summary>
    public int DaysLeft(DateTimeOffset? nowUtc = null)
    {
        var now = nowUtc ?? DateTimeOffset.UtcNow;
        // Example: 25 hours left gives Ceiling(1.04) = 2. An already expired file gives zero or a
        // negative count, which Max lifts to 1.
        var days = (int)Math.Ceiling((ExpiresAtUtc - now).TotalDays);
        return Math.Max(1, days);
    }
}

/// <summary>
/// The upload list together with the account's storage quota and limits.
/// </summary>
public sealed record UploadIndex(
    string Plan,
    long Used,
    long Limit,
    long FileLimit,
    int KeepDays,
    int KeepMax,
    long PartSize,
    IReadOnlyList<UploadFileItem> Files)
{
    /// <summary>Free tier space: 100 MB.</summary>
    public const long DefaultFreeSpaceBytes = 100L * 1024 * 1024;

    /// <summary>Pro tier space: 5 GB.</summary>
    public const long DefaultProSpaceBytes = 5L * 1024 * 1024 * 1024;

    /// <summary>Single-shot upload threshold: 8 MB.</summary>
    public const long SingleShotMaxBytes = 8L * 1024 * 1024;

    /// <summary>Subscription (non-Free) accounts are treated as Pro for display.</summary>
    public bool IsPro => !string.Equals(Plan, "free", StringComparison.OrdinalIgnoreCase);

    /// <summary>Clamped [0,1] for a client's progress bar.</summary>
    public double UsageFraction => Limit <= 0 ? 0 : Math.Clamp((double)Used / Limit, 0, 1);
}

/// <summary>
/// The retention horizons (how long files survive before auto-deletion)
/// and their presentation.
/// </summary>
public static class UploadRetentionOptions
{
    /// <summary>Default horizon.</summary>
    public const int DefaultDays = 7;

    /// <summary>Supported horizons, ascending.</summary>
    public static readonly IReadOnlyList<int> SupportedDays = [1, 7, 30];

    /// <summary>
    /// Must list the same values as SupportedDays, because Normalize and FormatLabel rely on it.
    /// </summary>
    public static bool IsSupported(int days) => days is 1 or 7 or 30;

    /// <summary>Returns the given days when supported, otherwise DefaultDays.</summary>
    public static int Normalize(int days) => IsSupported(days) ? days : DefaultDays;

    /// <summary>
    /// Single-character code for a horizon: 'a' for one day, 'c' for thirty,
    /// 'b' for everything else.
    /// </summary>
    public static char PrefixCode(int days) => days switch
    {
        1 => 'a',
        30 => 'c',
        _ => 'b',
    };

    /// <summary>Localized "保留 7 天" / "Keep 7 days" for menus and picker banners.</summary>
    public static string FormatLabel(int days, Localization.UiLanguage lang) => Normalize(days) switch
    {
        1 => Localization.I18n.L(lang, "Keep 1 day", "保留 1 天"),
        30 => Localization.I18n.L(lang, "Keep 30 days", "保留 30 天"),
        _ => Localization.I18n.L(lang, "Keep 7 days", "保留 7 天"),
    };
}

/// <summary>
/// Sorts uploads into categories:
/// 图片 (image/*) · 视频 (video/*) · 音频 (audio/*) · 压缩包 (application/zip) ·
/// 文档 (text/*, PDF, JSON, and Office OpenXML) · 其他. The order of checks
/// matters: zip archives never count as "documents".
/// </summary>
public static class UploadClassifier
{
    public static UploadFolder ClassifyFolder(UploadFileItem file)
    {
        // A null or blank Type classifies as Other. Trimming and lower-casing make " Image/PNG "
        // an Image.
        var mime = (file.Type ?? string.Empty).Trim().ToLowerInvariant();
        if (mime.StartsWith("image/", StringComparison.Ordinal)) return UploadFolder.Image;
        if (mime.StartsWith("video/", StringComparison.Ordinal)) return UploadFolder.Video;
        if (mime.StartsWith("audio/", StringComparison.Ordinal)) return UploadFolder.Audio;
        // Only this exact type is an Archive. Other archive types, such as
        // application/x-7z-compressed, fall to Other.
        if (mime == "application/zip") return UploadFolder.Archive;
        // The OpenXML prefix covers the docx, xlsx and pptx types that GuessMimeType produces.
        // Older Office types such as application/msword are Other.
        if (mime.StartsWith("text/", StringComparison.Ordinal)
            || mime == "application/pdf"
            || mime == "application/json"
            || mime.StartsWith("application/vnd.openxmlformats-officedocument", StringComparison.Ordinal))
            return UploadFolder.Document;
        return UploadFolder.Other;
    }

    /// <summary>
    /// Filter then sort. <see cref="UploadSortMode.Type"/> breaks ties by name
    /// so a type group's order never reshuffles between renders.
    /// </summary>
    public static IReadOnlyList<UploadFileItem> FilterAndSort(
        IEnumerable<UploadFileItem> files,
        string? searchQuery = null,
        UploadFolder? folderFilter = null,
        UploadSortMode sortMode = UploadSortMode.Time)
    {
        // The folder filter runs before the search, and both run before sorting. The search trims
        // the query and matches any substring of Name, ignoring case. A blank query filters
        // nothing.
        IEnumerable<UploadFileItem> view = files;
        if (folderFilter is { } targetFolder)
            view = view.Where(f => f.Folder == targetFolder);
        if (!string.IsNullOrWhiteSpace(searchQuery))
        {
            var term = searchQuery.Trim();
            view = view.Where(f => f.Name.Contains(term, StringComparison.OrdinalIgnoreCase));
        }

        // Type orders by the enum value of Folder, so reordering UploadFolder reorders the groups.
        // Any mode other than Size or Type sorts newest first. LINQ ordering is stable, so files
        // with equal AtMs keep their input order.
        return sortMode switch
        {
            UploadSortMode.Size => view
                .OrderByDescending(f => f.Size)
                .ThenByDescending(f => f.AtMs)
                .ToList(),
            UploadSortMode.Type => view
                .OrderBy(f => f.Folder)
                .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            _ => view.OrderByDescending(f => f.AtMs).ToList(),
        };
    }

    /// <summary>
    /// Best-effort MIME guess from a filename extension. Falls back to
    /// application/octet-stream for anything unmapped.
    /// </summary>
    public static string GuessMimeType(string fileName)
    {
        // Only the last extension counts, and case is ignored. "Photo.JPG" gives image/jpeg, and
        // "a.tar.gz" gives "gz" and so application/octet-stream. A null name has no extension.
        var ext = Path.GetExtension(fileName ?? string.Empty)
            .TrimStart('.')
            .ToLowerInvariant();
        return ext switch
        {
            "jpg" or "jpeg" => "image/jpeg",
            "png" => "image/png",
            "gif" => "image/gif",
            "webp" => "image/webp",
            "heic" => "image/heic",
            "pdf" => "application/pdf",
            "txt" or "log" or "md" => "text/plain",
            "csv" => "text/csv",
            "json" => "application/json",
            "mp4" => "video/mp4",
            "mov" => "video/quicktime",
            "mp3" => "audio/mpeg",
            "m4a" => "audio/mp4",
            "zip" => "application/zip",
            "docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            "xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            "pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
            "htm" or "html" => "text/html",
            "svg" => "image/svg+xml",
            _ => "application/octet-stream",
        };
    }
}

/// <summary>
/// Human-friendly byte formatter using base-1024 units.
/// </summary>
public static class BinarySizeFormatter
{
    public static string FormatBytes(long bytes)
    {
        // Zero and negative sizes both read "0 KB".
        if (bytes <= 0) return "0 KB";
        const double gb = 1024.0 * 1024 * 1024;
        const double mb = 1024.0 * 1024;
        const double kb = 1024.0;
        // Invariant culture always uses "." as the decimal separator. GB shows up to two decimals
        // and MB one, so 1,572,864 bytes reads "1.5 MB".
        if (bytes >= gb) return string.Format(CultureInfo.InvariantCulture, "{0:0.##} GB", bytes / gb);
        if (bytes >= mb) return string.Format(CultureInfo.InvariantCulture, "{0:0.#} MB", bytes / mb);
        // Anything under 1 MB is whole KB with a floor of 1. So 100 bytes reads "1 KB", and
        // 1,048,575 bytes reads "1024 KB", since MB starts at exactly 1,048,576.
        return string.Format(CultureInfo.InvariantCulture, "{0:0} KB", Math.Max(1, Math.Round(bytes / kb)));
    }
}

/// <summary>
/// Two-phase progress for upload + processing.
/// 0-90 %: cumulative bytes ÷ total bytes. 90-98 %: blend keyed on elapsed
/// seconds since phase started. 98-100 %: completion.
/// </summary>
public static class UploadProgressCurve
{
    /// <summary>
    /// Bytes(1) and Waiting(0) both give 0.9, so the bar does not jump between phases.
    /// </summary>
    public const double BytesCap = 0.9;   // fraction of work attributed to PUT bytes
    public const double WaitCap = 0.98;   // fraction the waiting phase tops out at
    /// <summary>
    /// Waiting(1.5) = 0.9 + 0.08 × (1 − e^−1) ≈ 0.951. After 4.5 s it is about 0.976, and it never
    /// reaches WaitCap.
    /// </summary>
    public const double WaitTimeConstantSeconds = 1.5;

    /// <summary>Cumulative-bytes progress for the first phase, clamped to [0, 1].</summary>
    public static double Bytes(double fraction) => BytesCap * Math.Clamp(fraction, 0, 1);

    /// <summary>Time-based progress for the second phase; rises from 90% and asymptotes to 98%.</summary>
    public static double Waiting(double elapsedSeconds) =>
        BytesCap + (WaitCap - BytesCap) * (1 - Math.Exp(-Math.Max(0, elapsedSeconds) / WaitTimeConstantSeconds));
}

/// <summary>
/// Serializes picker sessions and invalidates requests when the owner changes.
/// </summary>
public sealed class UploadSessionGate
{
    /// <summary>
    /// One lock guards Owner and Generation together, so Accepts always compares a consistent pair.
    /// </summary>
    private readonly object _gate = new();

    public string? Owner { get; private set; }
    /// <summary>
    /// Increases on every owner change, including a change back to an earlier owner.
    /// </summary>
    public int Generation { get; private set; }

    /// <summary>Only the current owner may paint or reload.</summary>
    public bool Visible(string? currentToken)
    {
        // Two null tokens compare equal, so with nobody signed in a null owner is visible.
        lock (_gate)
            return string.Equals(Owner, currentToken, StringComparison.Ordinal);
    }

    /// <summary>Align the owner with the current account, advancing the epoch
    /// only when it changed. Returns whether the session needs a reload.</summary>
    public bool Sync(string? currentToken)
    {
        lock (_gate)
        {
            // Syncing to the same owner leaves Generation alone, so requests already captured stay
            // valid.
            if (string.Equals(Owner, currentToken, StringComparison.Ordinal))
                return false;
            Owner = currentToken;
            Generation++;
            return true;
        }
    }

    /// <summary>Capture the owner and epoch as of now.</summary>
    public (string? Owner, int Generation) Capture()
    {
        lock (_gate)
            return (Owner, Generation);
    }

    /// <summary>A request is writable only for its captured owner, its captured
    /// epoch, and the current owner all at once.</summary>
    public bool Accepts(string? requestToken, int epoch, string? currentToken)
    {
        // Example: a request captured for owner A at epoch 1 is refused after A → B → A.
        // Generation is then 3, even though A owns the session again.
        lock (_gate)
            return string.Equals(Owner, requestToken, StringComparison.Ordinal)
                && string.Equals(currentToken, requestToken, StringComparison.Ordinal)
                && Generation == epoch;
    }
}
