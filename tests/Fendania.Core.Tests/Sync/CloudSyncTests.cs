/*
 * Runs cloud sync end to end by signing two devices into one account on the shared test server and
 * driving their personalization and history sync clients in turn. Each test builds both sides
 * through Side.SignedInAsync and turns sync on for each with SetCloudSyncAsync. It then checks
 * what one side sees after the other pushes. Account-scoped secrets, read through Side.Secret,
 * show the keys, epoch and on/off flag the clients keep. The last test calls PersonalCrypto and
 * the history envelope directly, without the server, to show which inputs are bound into a sealed
 * payload.
 */
using System.Security.Cryptography;
using System.Text;
using Fendania.Core.Net;
using Fendania.Core.Storage;
using Fendania.Core.Sync;

namespace Fendania.Core.Tests.Sync;

/// <summary>
/// Every test makes a fresh email through TestDevice.NewEmail, so accounts on the one shared server
/// never collide between tests.
/// </summary>
public sealed class CloudSyncTests
{
    /// <summary>One device signed into the account with the history store and both sync clients MainWindow builds.</summary>
    private sealed record Side(TestDevice Device, HistoryStore History, PersonalizationSyncClient Personal, HistoryCloudSyncClient Cloud)
    {
        /// <summary>
        /// Meant for use after sign-in; the ! only silences the nullable warning and does not guard
        /// a signed-out device.
        /// </summary>
        public string Account => Device.Credentials.AccountId!;

        /// <summary>
        /// Secrets are stored under a prefix plus the account id, so Secret("sync.") reads the
        /// entry "sync." + Account; the result may be null when nothing was stored.
        /// </summary>
        public string? Secret(string prefix) => Device.Credentials.GetAccountScopedSecret(prefix + Account);

        /// <summary>
        /// The device is signed in before the HistoryStore and clients are built on its
        /// credentials, and both clients are handed the same HistoryStore instance.
        /// </summary>
        public static async Task<Side> SignedInAsync(string email)
        {
            var device = await TestDevice.CreateAsync();
            await device.SignInAsync(email);
            var history = new HistoryStore(device.Credentials);
            return new Side(device, history, new PersonalizationSyncClient(device.Api, history), new HistoryCloudSyncClient(device.Api, history));
        }
    }

    /// <summary>
    /// Builds a fresh entry with a random GUID id, the current Unix time in milliseconds, a
    /// lower-cased copy of the text and the text itself as Clean; 1200 is passed as is.
    /// </summary>
    private static HistoryEntry Entry(string clean) =>
        new(Guid.NewGuid().ToString("D"), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), clean.ToLowerInvariant(), clean, 1200);

    [Fact]
    public async Task History_travels_between_two_devices_sealed_and_a_server_side_change_is_refused()
    {
        var email = TestDevice.NewEmail();
        var a = await Side.SignedInAsync(email);
        var b = await Side.SignedInAsync(email);
        // The callback given to A records the state it is told, and it is asserted only after B
        // has also turned sync on.
        var synced = false;
        Assert.True(await a.Personal.SetCloudSyncAsync(true, on => synced = on));
        await b.Personal.SetCloudSyncAsync(true);
        Assert.True(synced);
        // Turning sync on leaves two 64-character keys, an epoch and the flag "1"; the history key
        // must be equal on both sides or B could not open what A seals.
        Assert.Equal(64, a.Secret("sync.")!.Length);
        Assert.Equal(64, a.Secret("history-sync.")!.Length);
        Assert.Equal(a.Secret("history-sync."), b.Secret("history-sync."));
        Assert.NotNull(a.Secret("sync-epoch."));
        Assert.Equal("1", a.Secret("cloud-sync."));

        var entry = a.History.Record(Entry("Meet at noon."), true)!;
        // A pushes and then B pulls; this order is what carries the entry across.
        await a.Cloud.SyncOnceAsync();
        await b.Cloud.SyncOnceAsync();
        Assert.Equal("Meet at noon.", b.History.Get(entry.Id)?.Clean);

        // A delete made on B travels the same way in the other direction.
        b.History.DeleteEntry(entry.Id);
        await b.Cloud.SyncOnceAsync();
        await a.Cloud.SyncOnceAsync();
        Assert.Null(a.History.Get(entry.Id));

        var altered = a.History.Record(Entry("Call the bank."), true)!;
        await a.Cloud.SyncOnceAsync();
        // The true result confirms that A's push reached the server before the envelope is
        // altered.
        var server = await StandIn.ServerAsync();
        Assert.True(server.TamperHistoryEnvelope(a.Account, altered.Id));
        // B's sync must throw on the altered envelope and leave that entry out of its store,
        // rather than apply changed data.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => b.Cloud.SyncOnceAsync());
        Assert.Null(b.History.Get(altered.Id));
    }

    [Fact]
    public async Task J16_Dictionary_terms_added_and_removed_on_one_device_reach_the_other()
    {
        var email = TestDevice.NewEmail();
        var a = await Side.SignedInAsync(email);
        var b = await Side.SignedInAsync(email);
        await a.Personal.SetCloudSyncAsync(true);
        await b.Personal.SetCloudSyncAsync(true);
        var wordsA = new DictionaryStore(a.Device.Credentials);
        var wordsB = new DictionaryStore(b.Device.Credentials);

        // The dictionary page changes the store and syncs the term; B syncs as AppCoordinator.OnSessionReady does.
        wordsA.Add("Fendania");
        await wordsA.SyncTermAsync(a.Personal, "Fendania", removed: false);
        await wordsB.SyncAsync(b.Personal, []);
        Assert.Equal(["Fendania"], wordsB.ActiveTerms);

        wordsA.Remove("Fendania");
        await wordsA.SyncTermAsync(a.Personal, "Fendania", removed: true);
        await wordsB.SyncAsync(b.Personal, []);
        Assert.Empty(wordsB.ActiveTerms);

        // A record already taken is not applied again over B's own later change.
        wordsB.Add("Fendania");
        // B pushes its own add after taking A's removal; the pull that follows must not apply the
        // older removal again, so the term stays active.
        await wordsB.SyncTermAsync(b.Personal, "Fendania", removed: false);
        await wordsB.SyncAsync(b.Personal, []);
        Assert.Equal(["Fendania"], wordsB.ActiveTerms);
    }

    [Fact]
    public async Task Clearing_cloud_data_pauses_sync_changes_the_epoch_and_replays_local_history()
    {
        var email = TestDevice.NewEmail();
        var a = await Side.SignedInAsync(email);
        var b = await Side.SignedInAsync(email);
        await a.Personal.SetCloudSyncAsync(true);
        await b.Personal.SetCloudSyncAsync(true);
        var entry = a.History.Record(Entry("Kept on this PC."), true)!;
        await a.Cloud.SyncOnceAsync();
        var oldEpoch = a.Secret("sync-epoch.");

        // Starts as null so the assertion proves the callback ran and reported false, not merely
        // that it never ran.
        bool? historySync = null;
        await a.Personal.ClearCloudDataAsync(on => historySync = on);
        Assert.False(historySync);
        // ClearCloudDataAsync both sets the flag to "0" and replaces the epoch.
        Assert.Equal("0", a.Secret("cloud-sync."));
        Assert.NotEqual(oldEpoch, a.Secret("sync-epoch."));

        // B still holds the old epoch: the server refuses it, and learning the new epoch pauses B's sync.
        var stale = await Assert.ThrowsAsync<FendaniaApiException>(() => b.Cloud.SyncOnceAsync());
        Assert.Equal((409, "sync_epoch_changed"), (stale.StatusCode, stale.ErrorCode));
        // With explicitEnable false this call is how B takes in the new epoch: its flag drops to
        // "0" and it gets no copy of A's entry.
        await b.Personal.EnsureManagedKeysAsync(b.Account, b.Device.Credentials.SessionToken!, explicitEnable: false);
        Assert.Equal("0", b.Secret("cloud-sync."));
        Assert.Null(b.History.Get(entry.Id));

        // Turning sync on again is explicit: nothing pauses, and A's local history goes up again.
        await a.Personal.SetCloudSyncAsync(true);
        await b.Personal.SetCloudSyncAsync(true);
        Assert.Equal("1", b.Secret("cloud-sync."));
        // After both sides enable sync again, A's sync pushes its local entry once more under the
        // new epoch, and B pulls it.
        await a.Cloud.SyncOnceAsync();
        await b.Cloud.SyncOnceAsync();
        Assert.Equal("Kept on this PC.", b.History.Get(entry.Id)?.Clean);
    }

    [Fact]
    public async Task Personalization_operations_travel_sealed_and_an_older_write_comes_back_as_a_conflict()
    {
        var email = TestDevice.NewEmail();
        var a = await Side.SignedInAsync(email);
        var b = await Side.SignedInAsync(email);
        await a.Personal.SetCloudSyncAsync(true);
        await b.Personal.SetCloudSyncAsync(true);

        // B seals first and A seals 5 ms later, so A's operation carries the later clock; A then
        // pushes first, so B's older write reaches the server second.
        var older = b.Personal.SealOperation("words", "Fendania", new() { ["term"] = "fendania" }, deleted: false);
        await Task.Delay(5);
        var newer = a.Personal.SealOperation("words", "Fendania", new() { ["term"] = "Fendania" }, deleted: false);
        await a.Personal.SyncOperationsAsync([newer]);
        await b.Personal.SyncOperationsAsync([older]);

        // B ends up with a single record that has A's casing, and B's own older operation appears
        // in Quarantined instead of being applied.
        var record = Assert.Single(b.Personal.Records);
        // The entity equals ComputeEntity on the lower-case term, although both operations were
        // sealed with "Fendania".
        Assert.Equal(PersonalCrypto.ComputeEntity("words", "fendania"), record.Entity);
        Assert.Equal("Fendania", record.Fields["term"].GetString());
        Assert.False(record.Deleted);
        Assert.Equal(older.Id, Assert.Single(b.Personal.Quarantined).Id);

        // Operations sealed one right after another carry increasing clocks, so the later one wins.
        var clocks = Enumerable.Range(0, 20).Select(_ => a.Personal.SealOperation("words", "Fendania", new(), deleted: true).Clock).ToList();
        // The sorted distinct list equals the original only when all 20 clocks differ and rise in
        // sealing order; a repeated or falling clock fails it.
        Assert.Equal(clocks.Distinct().Order(), clocks);
    }

    [Fact]
    public async Task J16_A_record_sealed_with_another_key_is_skipped_and_the_rest_of_the_sync_is_taken()
    {
        var email = TestDevice.NewEmail();
        var a = await Side.SignedInAsync(email);
        var b = await Side.SignedInAsync(email);
        await a.Personal.SetCloudSyncAsync(true);
        await b.Personal.SetCloudSyncAsync(true);
        var wordsB = new DictionaryStore(b.Device.Credentials);

        // A seals one term under a key the account no longer has, then one under its key.
        var key = a.Secret("sync.")!;
        // A's sync key is replaced with KeyBytesLength random bytes in lower-case hex, so the
        // first operation is sealed under a key B lacks; the real key is restored before the
        // second is sealed.
        a.Device.Credentials.SetAccountScopedSecret("sync." + a.Account, Convert.ToHexString(RandomNumberGenerator.GetBytes(PersonalCrypto.KeyBytesLength)).ToLowerInvariant());
        var unreadable = a.Personal.SealOperation("words", "Soniox", new() { ["term"] = "Soniox" }, deleted: false);
        a.Device.Credentials.SetAccountScopedSecret("sync." + a.Account, key);
        var readable = a.Personal.SealOperation("words", "Fendania", new() { ["term"] = "Fendania" }, deleted: false);
        await a.Personal.SyncOperationsAsync([unreadable, readable]);

        // B's pull must skip the unreadable record without throwing and still apply the readable
        // one.
        await wordsB.SyncAsync(b.Personal, []);
        Assert.Equal(["Fendania"], wordsB.ActiveTerms);
    }

    [Fact]
    public void Sealed_data_opens_only_with_its_key_and_every_bound_header_field()
    {
        var key = RandomNumberGenerator.GetBytes(PersonalCrypto.KeyBytesLength);
        // The key id is the SHA-256 hex of the key itself.
        var keyId = PersonalCrypto.Sha256Hex(key);
        // Every argument is bound into the seal, so changing only "upsert" to "delete" below is
        // enough to make opening fail.
        var aad = PersonalCrypto.BuildPersonalAad(keyId, "id", "words", "entity", "upsert", 1, 2, "device");
        var sealed_ = PersonalCrypto.SealCombined(Encoding.UTF8.GetBytes("term"), key, aad);
        Assert.Equal("term", Encoding.UTF8.GetString(PersonalCrypto.OpenCombined(sealed_, key, aad)));
        Assert.ThrowsAny<CryptographicException>(() => PersonalCrypto.OpenCombined(sealed_, RandomNumberGenerator.GetBytes(32), aad));
        Assert.ThrowsAny<CryptographicException>(() => PersonalCrypto.OpenCombined(sealed_, key,
            PersonalCrypto.BuildPersonalAad(keyId, "id", "words", "entity", "delete", 1, 2, "device")));

        var op = new HistoryOperation(Guid.NewGuid().ToString("D"), Guid.NewGuid().ToString("D"), 2000, 1000, false, 9000, string.Empty, true);
        var envelope = HistoryCloudSyncClient.SealEnvelope(op, Entry("Hello."), key, keyId);
        Assert.Equal("Hello.", HistoryCloudSyncClient.OpenEnvelope(envelope, key, keyId).Record?.Clean);
        // Each copy changes one envelope field kept in the clear, and opening each must fail,
        // which shows every one of those fields is bound into the authenticated data.
        foreach (var changed in new[]
                 {
                     envelope with { Id = Guid.NewGuid().ToString("D") },
                     envelope with { Version = Guid.NewGuid().ToString("D") },
                     envelope with { Updated = 2001 },
                     envelope with { Date = 1001 },
                     envelope with { ExpiresAt = 0 },
                 })
        {
            Assert.ThrowsAny<CryptographicException>(() => HistoryCloudSyncClient.OpenEnvelope(changed, key, keyId));
        }
        // With the right key but a different key id, opening fails as well.
        Assert.ThrowsAny<CryptographicException>(() => HistoryCloudSyncClient.OpenEnvelope(envelope, key, "other-key-id"));
    }
}
