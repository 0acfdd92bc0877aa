// Structured diagnostics log: one JSON object per line in
// <root>\Logs\diagnostics\windows.jsonl with 3 archives (.jsonl.1 newest … .jsonl.3).
// Writing never throws and is serialized. Object keys are emitted in ordinal order and
// System.Text.Json.Utf8JsonWriter does the escaping. The support snapshot is bounded by
// row count and UTF-8 byte size.
using System.Text;
using System.Text.Json;

namespace Fendania.Core.Diagnostics;

/// <summary>ExportSupportSnapshot result: the JSON array, row count, UTF-8 byte size.</summary>
public readonly record struct JsonArraySnapshot(int Count, int ByteCount, string Json);

/// <summary>
/// _gate serializes writes and snapshot reads within one instance only; the uptime stopwatch is
/// shared by all instances.
/// </summary>
public sealed class DiagnosticLogger
{
    /// <summary>Default max file bytes before rotation (1 MiB).</summary>
    public const int DefaultMaxFileBytes = 1024 * 1024;

    /// <summary>Archive count (.jsonl.1 newest … .jsonl.3).</summary>
    public const int ArchiveCount = 3;

    // Support-snapshot selection constants.
    private const int RoundsPerMode = 3;
    private const int OtherRounds = 2;
    private const int LanguageRows = 6;
    private const int PinyinRows = 12;
    private const int LooseRows = 8;
    /// <summary>
    /// Lines longer than this are skipped on read; a file may exceed _maxFileBytes only when a
    /// single row is larger than the limit.
    /// </summary>
    private const int MaxReadLineChars = 4096;

    /// <summary>Monotonic process uptime.</summary>
    private static readonly System.Diagnostics.Stopwatch ProcessUptime = System.Diagnostics.Stopwatch.StartNew();

    private readonly string _logFilePath;
    private readonly string _version;
    private readonly string _build;
    private readonly int _maxFileBytes;
    private readonly Func<DateTimeOffset> _clock;
    private readonly object _gate = new object();
    /// <summary>
    /// A new id per logger instance, written into every row.
    /// </summary>
    private readonly string _sessionId = Guid.NewGuid().ToString("D");

    /// <param name="rootDirectory">App-data root; null resolves through DpapiCredentialStore.ResolveRootDirectory.</param>
    /// <param name="version">Reported as "version" (blank → "unknown").</param>
    /// <param name="build">Reported as "build" (validated; invalid → "1").</param>
    /// <param name="maxFileBytes">Rotation threshold (at least 256).</param>
    /// <param name="clock">Clock for row timestamps; defaults to DateTimeOffset.UtcNow at call time.</param>
    public DiagnosticLogger(
        string? rootDirectory = null,
        string version = "1.0.0",
        string build = "1",
        int maxFileBytes = DefaultMaxFileBytes,
        Func<DateTimeOffset>? clock = null)
    {
        string rootDir = Fendania.Core.Storage.DpapiCredentialStore.ResolveRootDirectory(rootDirectory);
        _logFilePath = Path.Combine(
            rootDir,
            "Logs",
            "diagnostics",
            "windows.jsonl");

        _version = string.IsNullOrWhiteSpace(version) ? "unknown" : version.Trim();
        // An invalid build falls back to "1", which is also the build the snapshot filters on by
        // default.
        _build = DiagnosticFields.IsValidBuild(build) ? build : "1";
        // Floored at 256 bytes.
        _maxFileBytes = Math.Max(256, maxFileBytes);
        _clock = clock ?? (() => DateTimeOffset.UtcNow);

        // Never throws.
        try
        {
            // A failure here is tolerated; WriteRawRow creates the directory again under the lock.
            Directory.CreateDirectory(Path.GetDirectoryName(_logFilePath)!);
        }
        catch
        {
            // Silent failure.
        }
    }

    /// <summary>The current windows.jsonl path.</summary>
    public string LogFilePath => _logFilePath;

    public string Version => _version;

    public string Build => _build;

    /// <summary>Appends one structured {"event":"diagnostic","message":<redacted>} row (silent on failure).</summary>
    public void Write(string message)
    {
        // Redaction happens before the row is built, so the raw message never reaches the file.
        string redacted = LogRedact.Message(message);
        WriteRawRow(row =>
        {
            row["event"] = "diagnostic";
            row["message"] = redacted;
        });
    }

    /// <summary>
    /// Appends one structured diagnostic event. A blank event name is ignored and an
    /// invalid trace_id is dropped. Fields are passed through DiagnosticFields.Clean.
    /// </summary>
    public void Event(string eventName, string? traceId = null, IEnumerable<KeyValuePair<string, object?>>? fields = null)
    {
        if (string.IsNullOrWhiteSpace(eventName))
        {
            return;
        }
        Dictionary<string, object?> cleaned = DiagnosticFields.Clean(fields);

        WriteRawRow(row =>
        {
            // The name is trimmed but not checked against the key pattern.
            row["event"] = eventName.Trim();

            if (DiagnosticFields.IsValidTraceId(traceId))
            {
                row["trace_id"] = traceId;
            }

            // Clean has already removed reserved keys, so these fields cannot overwrite event,
            // trace_id, version, build or session_id.
            foreach (KeyValuePair<string, object?> pair in cleaned)
            {
                row[pair.Key] = pair.Value;
            }
        });
    }

    /// <summary>
    /// Exception helper: error_type is the exception type name sanitized to
    /// [letters, digits, '-', '.', '_'], truncated to 100 chars, or "Exception" when empty.
    /// The exception's Message is never read.
    /// </summary>
    public static Dictionary<string, object?> ErrorFields(Exception exception)
    {
        // Only the type name is used, without namespace; a generic name like "List`1" becomes
        // "List_1".
        string safeName = new string(
            exception.GetType().Name
                .Select(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '.' || ch == '_' ? ch : '_')
                .ToArray());
        if (safeName.Length > 100)
        {
            safeName = safeName[..100];
        }

        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["error_type"] = string.IsNullOrEmpty(safeName) ? "Exception" : safeName
        };
    }

    /// <summary>
    /// Builds the support snapshot: at most 96 rows / 24000 UTF-8 bytes of valid
    /// structured recent diagnostics for the expected build.
    /// </summary>
    public JsonArraySnapshot ExportSupportSnapshot(string? currentBuild = null)
    {
        // A caller-supplied build is used only when valid; otherwise this logger's own build.
        string expectedBuild = DiagnosticFields.IsValidBuild(currentBuild) ? currentBuild! : _build;
        var rows = new List<SnapshotRow>();

        lock (_gate)
        {
            // Oldest archive first, active file last.
            for (int offset = ArchiveCount; offset >= 0; offset--)
            {
                // Offsets 3, 2, 1, then 0, so rows are collected from the oldest archive to the
                // active file.
                string path = offset == 0 ? _logFilePath : $"{_logFilePath}.{offset}";
                if (!File.Exists(path))
                {
                    continue;
                }

                try
                {
                    var info = new FileInfo(path);
                    // Skips files larger than any file this logger writes in normal operation,
                    // bounding memory use.
                    if (info.Length > _maxFileBytes + MaxReadLineChars)
                    {
                        continue;
                    }

                    // ReadWrite sharing lets this open succeed while another handle has the file
                    // open for writing.
                    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var reader = new StreamReader(stream, Encoding.UTF8);
                    while (reader.ReadLine() is { } line)
                    {
                        if (line.Length == 0 || line.Length > MaxReadLineChars)
                        {
                            continue;
                        }
                        if (TryNormalizeSupportRow(line, expectedBuild, out SnapshotRow? normalized))
                        {
                            rows.Add(normalized!);
                        }
                    }
                }
                catch
                {
                    // Unreadable file is skipped silently.
                }
            }
        }

        // Selection and serialization run outside the lock on the rows already read.
        List<SnapshotRow> selected = SelectSupportRows(rows);
        string json = SerializeRowsArray(selected);
        return new JsonArraySnapshot(selected.Count, Encoding.UTF8.GetByteCount(json), json);
    }

    /// <summary>
    /// Shared raw-row writer: base fields (timestamp/timestamp_ms/uptime_ms/session_id/
    /// platform/version/build) then caller fields, serialized as one line with a rotation
    /// size check, append, and flush.
    /// </summary>
    private void WriteRawRow(Action<SortedDictionary<string, object?>> populate)
    {
        try
        {
            // Negative epoch values are clamped to 0 below, so timestamp_ms is never negative.
            DateTimeOffset now = _clock();
            var row = new SortedDictionary<string, object?>(StringComparer.Ordinal)
            {
                ["timestamp"] = now.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture),
                ["timestamp_ms"] = Math.Max(0, now.ToUnixTimeMilliseconds()),
                ["uptime_ms"] = Math.Max(0, ProcessUptime.ElapsedMilliseconds),
                ["session_id"] = _sessionId,
                ["platform"] = "windows",
                ["version"] = _version,
                ["build"] = _build
            };

            // Caller fields are applied after the base fields; a caller key with the same name
            // replaces the base value.
            populate(row);

            // Keys are emitted in ordinal order (see SerializeRowObject).
            string jsonString = SerializeRowObject(row) + "\n";
            byte[] data = Encoding.UTF8.GetBytes(jsonString);

            lock (_gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_logFilePath)!);

                long currentSize = File.Exists(_logFilePath) ? new FileInfo(_logFilePath).Length : 0;
                // Checks the projected size: 1,048,000 existing + 700 new = 1,048,700 > 1,048,576,
                // so the file rotates first and the row starts a fresh file.
                if (currentSize + data.Length > _maxFileBytes)
                {
                    RotateArchivesLocked();
                }

                using var stream = new FileStream(_logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                stream.Write(data, 0, data.Length);
                // Flushes to disk on every row so a crash loses at most the row being written.
                stream.Flush(true);
            }
        }
        catch (Exception writeFailure)
        {
            // Failures are noted in a sibling diagnostics-error.txt (error-type name only);
            // if that fails too, silent.
            try
            {
                string? directory = Path.GetDirectoryName(_logFilePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                    string errorFile = Path.Combine(directory, "diagnostics-error.txt");
                    // Only the exception type name is recorded, never its message.
                    File.AppendAllText(errorFile, writeFailure.GetType().Name + "\n");
                }
            }
            catch
            {
                // Never recurse.
            }
        }
    }

    /// <summary>
    /// Rotation: delete .jsonl.3, shift names up (.2→.3, .1→.2), then the active file
    /// becomes .jsonl.1. Missing files are ignored.
    /// </summary>
    private void RotateArchivesLocked()
    {
        // The oldest archive is deleted first, then names shift from the highest index down, so no
        // move lands on an archive that has not yet moved.
        string oldest = $"{_logFilePath}.{ArchiveCount}";
        if (File.Exists(oldest))
        {
            File.Delete(oldest);
        }

        for (int i = ArchiveCount - 1; i >= 1; i--)
        {
            string src = $"{_logFilePath}.{i}";
            string dst = $"{_logFilePath}.{i + 1}";
            if (File.Exists(src))
            {
                // overwrite: true also covers a target left behind by an earlier rotation that
                // stopped partway.
                File.Move(src, dst, overwrite: true);
            }
        }

        if (File.Exists(_logFilePath))
        {
            File.Move(_logFilePath, _logFilePath + ".1", overwrite: true);
        }
    }

    /// <summary>
    /// True only when the line parses to an object with a known support event, the
    /// expected build, and non-negative integer timestamp_ms/uptime_ms; the normalized
    /// row copies event/timestamp_ms/uptime_ms/build, a valid trace_id, and the remaining
    /// fields via DiagnosticFields.Clean. Any parse failure yields false.
    /// </summary>
    private static bool TryNormalizeSupportRow(string jsonLine, string expectedBuild, out SnapshotRow? row)
    {
        row = null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(jsonLine);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            JsonElement root = document.RootElement;

            if (!root.TryGetProperty("event", out JsonElement eventEl) || eventEl.ValueKind != JsonValueKind.String)
            {
                return false;
            }
            string? eventName = eventEl.GetString();
            if (string.IsNullOrEmpty(eventName) || !DiagnosticFields.SupportEvents.Contains(eventName))
            {
                return false;
            }

            // Only rows from exactly the expected build, by ordinal comparison, are exported.
            if (!root.TryGetProperty("build", out JsonElement buildEl)
                || buildEl.ValueKind != JsonValueKind.String
                || !string.Equals(buildEl.GetString(), expectedBuild, StringComparison.Ordinal))
            {
                return false;
            }

            // TryGetInt64 rejects fractional and out-of-range values, so such rows are dropped.
            if (!root.TryGetProperty("timestamp_ms", out JsonElement tsEl)
                || tsEl.ValueKind != JsonValueKind.Number
                || !tsEl.TryGetInt64(out long timestampMs)
                || timestampMs < 0)
            {
                return false;
            }

            if (!root.TryGetProperty("uptime_ms", out JsonElement upEl)
                || upEl.ValueKind != JsonValueKind.Number
                || !upEl.TryGetInt64(out long uptimeMs)
                || uptimeMs < 0)
            {
                return false;
            }

            var normalized = new SortedDictionary<string, object?>(StringComparer.Ordinal)
            {
                ["event"] = eventName,
                ["timestamp_ms"] = timestampMs,
                ["uptime_ms"] = uptimeMs,
                ["build"] = expectedBuild
            };

            string? traceId = null;
            if (root.TryGetProperty("trace_id", out JsonElement traceEl)
                && traceEl.ValueKind == JsonValueKind.String
                && DiagnosticFields.IsValidTraceId(traceEl.GetString()))
            {
                traceId = traceEl.GetString();
                normalized["trace_id"] = traceId;
            }

            // The remaining fields pass through Clean again, so content keys, invalid keys and
            // reserved keys are dropped and strings redacted again on export.
            var rest = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (JsonProperty property in root.EnumerateObject())
            {
                if (property.Name is "event" or "timestamp_ms" or "uptime_ms" or "build" or "trace_id")
                {
                    continue;
                }
                rest[property.Name] = ExtractScalar(property.Value);
            }
            foreach (var pair in DiagnosticFields.Clean(rest))
            {
                normalized[pair.Key] = pair.Value;
            }

            // Mode is taken only when it is a string; other kinds give null.
            string? mode = normalized.TryGetValue("mode", out object? m) && m is string s ? s : null;
            row = new SnapshotRow(eventName!, timestampMs, traceId, mode, normalized);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Scalar parse preserving type: True/False → bool; String → string; Number → long
    /// when integral, otherwise double; anything else → null.
    /// </summary>
    private static object? ExtractScalar(JsonElement element)
    {
        // Nested objects and arrays become null; Clean keeps their key with a null value.
        return element.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.TryGetInt64(out long lng)
                ? lng
                : element.TryGetDouble(out double dbl) ? (object?)dbl : null,
            _ => null
        };
    }

    /// <summary>
    /// Splits off the last 12 pinyin rows, then among the rest keeps the last 6
    /// speech_language rows, the last 8 untraced rows, and traced rows grouped by trace.
    /// A trace's mode comes from its cleanup_request_start row (default "cleanup"; unknown
    /// modes count as "other"). The last 3 traces per mode (2 for "other") are kept; while
    /// the result exceeds 96 rows / 24000 UTF-8 bytes, traces are dropped (translate last),
    /// then the oldest rows.
    /// </summary>
    private static List<SnapshotRow> SelectSupportRows(List<SnapshotRow> rows)
    {
        if (rows.Count == 0)
        {
            return new List<SnapshotRow>();
        }
        // Pinyin rows are capped on their own, whatever their trace id.
        List<SnapshotRow> pinyin = rows.Where(r => DiagnosticFields.PinyinEvents.Contains(r.Event)).TakeLast(PinyinRows).ToList();
        List<SnapshotRow> nonPinyin = rows.Where(r => !DiagnosticFields.PinyinEvents.Contains(r.Event)).ToList();
        List<SnapshotRow> language = nonPinyin.Where(r => r.Event == "speech_language").TakeLast(LanguageRows).ToList();
        // Traced rows can include speech_language rows, so those may arrive both here and through
        // language; Distinct removes the repeat.
        List<SnapshotRow> traced = nonPinyin.Where(r => !string.IsNullOrEmpty(r.TraceId)).ToList();
        List<SnapshotRow> loose = nonPinyin.Where(r => string.IsNullOrEmpty(r.TraceId) && r.Event != "speech_language").TakeLast(LooseRows).ToList();
        var modeByTrace = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (SnapshotRow row in traced)
        {
            // If a trace has several cleanup_request_start rows, the last one's mode wins.
            if (row.Event == "cleanup_request_start" && row.TraceId is { } tid)
            {
                modeByTrace[tid] = row.Mode ?? "cleanup";
            }
        }

        string ModeOf(string trace)
        {
            return modeByTrace.TryGetValue(trace, out string? m) && (m == "cleanup" || m == "translate" || m == "rewrite")
                ? m : "other";
        }

        // Traces are ordered by their latest row, oldest first, so TakeLast keeps the most recent.
        List<string> order = traced
            .GroupBy(r => r.TraceId!, StringComparer.Ordinal)
            .Select(g => (Trace: g.Key, At: g.Max(x => x.TimestampMs)))
            .OrderBy(x => x.At)
            .Select(x => x.Trace)
            .ToList();

        // Each check re-serializes the whole candidate list.
        bool Fits(List<SnapshotRow> candidate)
        {
            if (candidate.Count > 96)
            {
                return false;
            }
            string encoded = SerializeRowsArray(candidate);
            return Encoding.UTF8.GetByteCount(encoded) <= 24000;
        }

        var keptTraces = new HashSet<string>(StringComparer.Ordinal);
        // E.g. 5 cleanup traces and 4 "other" traces keep the last 3 cleanup and the last 2 other.
        foreach (string category in new[] { "cleanup", "translate", "rewrite", "other" })
        {
            int roundCount = category == "other" ? OtherRounds : RoundsPerMode;
            foreach (string trace in order.Where(t => ModeOf(t) == category).TakeLast(roundCount))
            {
                keptTraces.Add(trace);
            }
        }

        List<SnapshotRow> candidateRows = traced.Where(r => keptTraces.Contains(r.TraceId!))
            .Concat(language)
            .Concat(loose)
            .Concat(pinyin)
            .Distinct()
            .OrderBy(r => r.TimestampMs)
            .ToList();
        // OrderBy is stable: non-translate traces come first, oldest first, and translate traces
        // are dropped only after all others.
        var sortedTraces = order.Where(keptTraces.Contains).OrderBy(t => ModeOf(t) == "translate" ? 1 : 0).ToList();

        if (!Fits(candidateRows))
        {
            foreach (string trace in sortedTraces)
            {
                // Checked before each removal so trimming stops as soon as the result fits.
                if (Fits(candidateRows))
                {
                    break;
                }
                keptTraces.Remove(trace);
                candidateRows = traced.Where(r => keptTraces.Contains(r.TraceId!))
                    .Concat(language).Concat(loose).Concat(pinyin).Distinct().OrderBy(r => r.TimestampMs).ToList();
            }
            // Then the oldest rows of any kind go one at a time; the result may end up empty.
            while (!Fits(candidateRows) && candidateRows.Count > 0)
            {
                candidateRows.RemoveAt(0);
            }
        }

        return candidateRows;
    }

    /// <summary>Serializes the rows as one compact JSON array of objects.</summary>
    private static string SerializeRowsArray(List<SnapshotRow> rows)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartArray();
            foreach (SnapshotRow row in rows)
            {
                WriteRowObject(writer, row.Fields);
            }
            writer.WriteEndArray();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>Serializes one row (keys in ordinal order) to compact JSON.</summary>
    private static string SerializeRowObject(SortedDictionary<string, object?> row)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            WriteRowObject(writer, row);
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>Writes one sorted object's members per the value-type rules.</summary>
    private static void WriteRowObject(Utf8JsonWriter writer, SortedDictionary<string, object?> fields)
    {
        writer.WriteStartObject();
        foreach (KeyValuePair<string, object?> pair in fields)
        {
            writer.WritePropertyName(pair.Key);
            switch (pair.Value)
            {
                case string text:
                    writer.WriteStringValue(text);
                    break;
                case bool flag:
                    writer.WriteBooleanValue(flag);
                    break;
                case int i:
                    writer.WriteNumberValue(i);
                    break;
                case long l:
                    writer.WriteNumberValue(l);
                    break;
                case double d:
                    writer.WriteNumberValue(d);
                    break;
                default:
                    // Types without a case here, such as uint, ulong, short or byte passed through
                    // Clean, are written as their ToString text.
                    writer.WriteStringValue(pair.Value!.ToString()!);
                    break;
            }
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// One normalized support row: the fields the selection code reads
    /// (event/timestamp/trace/mode) plus the full field bag.
    /// </summary>
    private sealed class SnapshotRow
    {
        /// <summary>
        /// No equality override, so Distinct compares rows by reference, which works because each
        /// parsed line yields its own instance.
        /// </summary>
        public SnapshotRow(string @event, long timestampMs, string? traceId, string? mode, SortedDictionary<string, object?> fields)
        {
            Event = @event;
            TimestampMs = timestampMs;
            TraceId = traceId;
            Mode = mode;
            Fields = fields;
        }

        public string Event { get; }
        public long TimestampMs { get; }
        public string? TraceId { get; }
        public string? Mode { get; }
        public SortedDictionary<string, object?> Fields { get; }
    }
}
