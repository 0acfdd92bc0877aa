/*
 * Exercises HistoryStore through UtteranceHistory.Record and through its own Record, Query, audio
 * and deletion calls, each test on a fresh TestDevice whose credentials seal what is stored. A
 * clock delegate passed to the constructor sets the store's idea of now, so a test can check
 * retention by reassigning a captured variable. The tests check newest-first order, search and
 * filters, and per-owner separation. They also check that audio is sealed on disk but read and
 * exported as a WAV, and that a store whose file was tampered with refuses all use and leaves the
 * file as it found it.
 */
using System.Text.Json.Nodes;
using Fendania.Core.Speech;
using Fendania.Core.Storage;

namespace Fendania.Core.Tests.History;

public class HistoryStoreTests
{
    /// <summary>
    /// Fixed clock shared by the tests, so record dates, retention cut-offs and the export file
    /// name do not depend on when the test runs.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 3, 12, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds a completed, not cancelled outcome with the given raw and final text, a fixed engine
    /// name and optional PCM audio.
    /// </summary>
    private static DictationOutcome Dictated(string raw, string final, byte[]? pcm = null) =>
        new(false, false, final, raw, "stand-in-cleanup", false, pcm);

    [Fact]
    public async Task AnUtteranceIsRecordedWithItsAudioAsAppCoordinatorRecordsIt()
    {
        using var device = await TestDevice.CreateAsync();
        var history = new HistoryStore(device.Credentials, () => Now);
        // 32,000 bytes of PCM, which WavSeconds counts as exactly one second once the bytes are
        // wrapped in a WAV.
        var pcm = Enumerable.Range(0, 32_000).Select(i => (byte)i).ToArray();
        var logged = new List<string>();

        var entry = UtteranceHistory.Record(history, Dictated("hello world", "Hello world.", pcm), 1000, true, 0, false,
            Now.ToUnixTimeMilliseconds(), logSink: logged.Add)!;
        // Recorded 1 ms after the first entry, so the newest-first query lists it first; PCM is
        // passed, yet a cancelled outcome keeps no audio.
        var cancelled = UtteranceHistory.Record(history, new DictationOutcome(true, false, "", "half a", null, false, pcm), 500, true, 0, false,
            Now.ToUnixTimeMilliseconds() + 1)!;

        Assert.Empty(logged);
        Assert.Equal(new[] { cancelled.Id, entry.Id }, history.Query().Select(e => e.Id));
        Assert.True(entry is { Raw: "hello world", Clean: "Hello world.", Translated: false, Original: null, Shared: false });
        Assert.True(cancelled is { Cancelled: true, Raw: "half a", Clean: "" });
        Assert.False(history.HasAudio(cancelled.Id));
        // The clean text is empty here, and the copy text is the raw text.
        Assert.Equal("half a", HistoryStore.GetCopyText(cancelled));

        var wav = history.ReadAudio(entry.Id)!;
        Assert.Equal(1.0, DesktopHistoryRules.WavSeconds(wav.Length));
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
        // The WAV is a 44-byte header followed by the PCM bytes unchanged.
        Assert.Equal(pcm, wav[44..]);
        var export = Path.Combine(device.Root, DesktopHistoryRules.DownloadName(entry.DateMs, TimeZoneInfo.Utc));
        Assert.True(history.ExportAudio(entry.Id, export));
        Assert.Equal(wav, File.ReadAllBytes(export));
        // Only the first entry's audio is on disk, and it is sealed rather than kept as a plain
        // WAV, so its bytes hold no RIFF marker.
        var atRest = Directory.GetFiles(device.Root, "*.sealed", SearchOption.AllDirectories).Single();
        Assert.DoesNotContain("RIFF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(atRest)));

        // Deleting the entry removes its audio as well.
        Assert.True(history.DeleteEntry(entry.Id));
        Assert.False(history.HasAudio(entry.Id));
    }

    [Fact]
    public async Task NothingIsRecordedForEmptyOutcomesWithHistoryOffOrPastRetention()
    {
        using var device = await TestDevice.CreateAsync();
        // The clock delegate reads this local, so reassigning it later moves the store's now
        // without building a new store.
        var now = Now;
        var history = new HistoryStore(device.Credentials, () => now);
        var nowMs = Now.ToUnixTimeMilliseconds();

        // Refused with null: empty texts, a cancelled outcome whose raw text is only whitespace,
        // history switched off, and an entry 8 days old under a 7-day retention.
        Assert.Null(UtteranceHistory.Record(history, Dictated("", ""), 100, true, 0, false, nowMs));
        Assert.Null(UtteranceHistory.Record(history, new DictationOutcome(true, false, "", " ", null, false), 100, true, 0, false, nowMs));
        Assert.Null(UtteranceHistory.Record(history, Dictated("hi", "Hi."), 100, saveHistory: false, 0, false, nowMs));
        Assert.Null(UtteranceHistory.Record(history, Dictated("old", "Old."), 100, true, 7, false, nowMs - 8 * 86_400_000L));
        Assert.Empty(history.Query());

        // An entry 6 days old under a 7-day retention is kept. Once the clock is 2 days ahead, the
        // same entry is 8 days old, and the query with retentionDays 7 drops it.
        UtteranceHistory.Record(history, Dictated("kept", "Kept."), 100, true, 7, false, nowMs - 6 * 86_400_000L);
        Assert.Single(history.Query(retentionDays: 7));
        now = Now.AddDays(2);
        Assert.Empty(history.Query(retentionDays: 7));
    }

    [Fact]
    public async Task TheHistoryPageSearchesFiltersAndKeepsEachOwnersRowsApart()
    {
        using var device = await TestDevice.CreateAsync();
        var history = new HistoryStore(device.Credentials, () => Now);
        var ms = Now.ToUnixTimeMilliseconds();
        // Dates are 3, 2 and 1 ms before now, so newest-first order is c, b, a.
        history.Record(new HistoryEntry("a", ms - 3, "order pizza", "Order pizza.", 900), true);
        history.Record(new HistoryEntry("b", ms - 2, "bonjour", "[English] Hello", 900, Translated: true, Original: "bonjour"), true);
        history.Record(new HistoryEntry("c", ms - 1, "call mom", "Call Mom.", 900), true);

        Assert.Equal(new[] { "c", "b", "a" }, history.Query().Select(e => e.Id));
        // Search ignores letter case and covers a translation's original text. "pizza." matches
        // only through the clean text, because the raw text has no period.
        Assert.Equal(new[] { "b" }, history.Query("BONJOUR").Select(e => e.Id));
        Assert.Equal(new[] { "a" }, history.Query("pizza.").Select(e => e.Id));
        Assert.Equal(new[] { "c", "a" }, history.Query(filter: HistoryFilter.Dictation).Select(e => e.Id));
        // A search and a filter combine: "hello" is found in the clean text of the one
        // translation.
        Assert.Equal(new[] { "b" }, history.Query("hello", HistoryFilter.Translation).Select(e => e.Id));

        // Ids match regardless of case, and a later Record with a deleted id is refused with null.
        Assert.True(history.DeleteEntry("A"));
        Assert.Null(history.Record(new HistoryEntry("a", ms, "again", "Again.", 1), true));

        // A second store on the same credentials reads the persisted rows, so the deletion is kept
        // on disk.
        var reopened = new HistoryStore(device.Credentials, () => Now);
        Assert.Equal(new[] { "c", "b" }, reopened.Query().Select(e => e.Id));
        // Rows belong to an owner. Another owner sees none, and switching back to "local" brings
        // the rows back before ClearAll empties them on disk.
        reopened.ReloadForOwner("someone@example.com");
        Assert.Empty(reopened.Query());
        reopened.ReloadForOwner("local");
        reopened.ClearAll();
        Assert.Empty(new HistoryStore(device.Credentials).Query());
        // An id removed by ClearAll is refused as well.
        Assert.Null(reopened.Record(new HistoryEntry("c", ms, "again", "Again.", 1), true));
    }

    [Fact]
    public async Task ARecordMovedToAnotherIdFailsTheStoreAndTheFileIsKept()
    {
        using var device = await TestDevice.CreateAsync();
        var history = new HistoryStore(device.Credentials, () => Now);
        history.Record(new HistoryEntry("x", 1, "one", "One.", 1), true);
        history.Record(new HistoryEntry("y", 2, "two", "Two.", 1), true);
        var path = Directory.GetFiles(device.Root, "history.json", SearchOption.AllDirectories).Single();
        var doc = JsonNode.Parse(File.ReadAllText(path))!;
        var records = doc["records"]!.AsArray();
        (records[0]!["cipher"], records[1]!["cipher"]) = (records[1]!["cipher"]!.DeepClone(), records[0]!["cipher"]!.DeepClone());
        var tampered = doc.ToJsonString();
        File.WriteAllText(path, tampered);

        // Opening the file must catch the mismatch. The store marks itself failed, shows no rows
        // and rejects new records with the Unavailable kind, and it does not rewrite the file.
        var reopened = new HistoryStore(device.Credentials);
        Assert.True(reopened.StorageFailed);
        Assert.Empty(reopened.Query());
        var ex = Assert.Throws<HistoryStorageException>(() => reopened.Record(new HistoryEntry("z", 3, "three", "Three.", 1), true));
        Assert.Equal(HistoryStorageFailureKind.Unavailable, ex.Kind);
        Assert.Equal(tampered, File.ReadAllText(path));
    }
}
