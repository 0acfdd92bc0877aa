/*
 * Tests UploadSpaceService against the test server. It covers uploading, listing, serving and
 * deleting files; refusing uploads past the space or per-file limit; holding retention to the
 * plan; and dropping the index when the account changes. Test files are written into the device
 * root with a fixed byte pattern. The QR encoding of an upload link is checked by decoding it and
 * by comparing its two copies of the format information.
 */
using System.Net;
using Fendania.Core.Net;
using Fendania.Core.Storage;
using Fendania.Core.Uploads;
using Fendania.Stubs;

namespace Fendania.Core.Tests.Uploads;

public sealed class UploadSpaceServiceTests
{
    [Fact]
    public async Task Uploads_are_listed_served_sorted_and_deleted()
    {
        using var device = await TestDevice.CreateAsync();
        await device.SignInAsync();
        var uploads = new UploadSpaceService(device.Api, device.Credentials, device.Logger);
        var notesPath = WriteFile(device, "notes.txt", 3_000);
        // The clip is 1,500,000 bytes larger than SingleShotMaxBytes; its progress must include a
        // value strictly between 0 and 1 and end at exactly 1.
        var clipPath = WriteFile(device, "clip.mp4", (int)UploadIndex.SingleShotMaxBytes + 1_500_000);
        var progress = new Steps();

        var notes = await uploads.UploadAsync(notesPath, 1);
        var clip = await uploads.UploadAsync(clipPath, UploadRetentionOptions.DefaultDays, progress);

        var index = uploads.Index!;
        // The index lists clip.mp4 before notes.txt, and Used is the sum of both file sizes.
        Assert.Equal(["clip.mp4", "notes.txt"], index.Files.Select(f => f.Name));
        Assert.Equal(3_000 + new FileInfo(clipPath).Length, index.Used);
        // A retention of 1 day and the default give 1 and 7 days left.
        Assert.Equal((1, 7), (notes.DaysLeft(), clip.DaysLeft()));
        Assert.Contains(progress.Values, v => v is > 0 and < 1);
        Assert.Equal(1, progress.Values[^1]);
        using var http = new HttpClient();
        Assert.Equal(File.ReadAllBytes(clipPath), await http.GetByteArrayAsync(clip.Url));
        Assert.Equal(notes.Url, DecodeQr(QrCodeMatrix.Encode(notes.Url)));
        // Both copies of the format information carry the same 15 bits: the first one around the top-left finder.
        var qr = QrCodeMatrix.Encode(notes.Url);
        var size = qr.GetLength(0);
        // The second copy is read along row 8 right to left over its last 8 columns, then down
        // column 8 over its last 7 rows; the first is read down column 8 skipping row 6, then
        // leftward along row 8 skipping column 6, where the timing patterns run.
        Assert.Equal(
            Enumerable.Range(0, 15).Select(i => i < 8 ? qr[8, size - 1 - i] : qr[size - 15 + i, 8]),
            Enumerable.Range(0, 15).Select(i => i < 6 ? qr[i, 8] : i < 8 ? qr[i + 1, 8] : i == 8 ? qr[8, 7] : qr[8, 14 - i]));

        // The folder filter picks the video, "NOTE" matches notes.txt regardless of case, and both
        // the Size and the Type sort put the clip first.
        Assert.Equal(["clip.mp4"], UploadClassifier.FilterAndSort(index.Files, folderFilter: UploadFolder.Video).Select(f => f.Name));
        Assert.Equal(["notes.txt"], UploadClassifier.FilterAndSort(index.Files, "NOTE").Select(f => f.Name));
        Assert.Equal(["clip.mp4", "notes.txt"], UploadClassifier.FilterAndSort(index.Files, sortMode: UploadSortMode.Size).Select(f => f.Name));
        Assert.Equal(["clip.mp4", "notes.txt"], UploadClassifier.FilterAndSort(index.Files, sortMode: UploadSortMode.Type).Select(f => f.Name));

        await uploads.DeleteAsync(notes.Token);
        Assert.Equal(["clip.mp4"], uploads.Index!.Files.Select(f => f.Name));
        // After the delete, the served link answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(notes.Url)).StatusCode);
    }

    [Fact]
    public async Task Uploads_past_the_space_or_file_limit_are_refused()
    {
        var server = await StandIn.ServerAsync();
        using var device = await TestDevice.CreateAsync();
        var email = await device.SignInAsync();
        // Space is set to 1 MiB, so the 2 MiB file fails with storage_full.
        server.SetUploadSpace(email, 1024 * 1024);
        var uploads = new UploadSpaceService(device.Api, device.Credentials, device.Logger);
        await uploads.RefreshIndexAsync();

        var full = await Assert.ThrowsAsync<FendaniaApiException>(() => uploads.UploadAsync(WriteFile(device, "scan.pdf", 2 * 1024 * 1024), 7));
        var huge = WriteFile(device, "backup.zip", 0);
        using (var stream = File.OpenWrite(huge))
        {
            // SetLength makes the file one byte over the free per-file limit without writing its
            // bytes one by one.
            stream.SetLength(StubServer.FreeUploadFileLimit + 1);
        }
        var tooLarge = await Assert.ThrowsAsync<FendaniaApiException>(() => uploads.UploadAsync(huge, 7));

        Assert.Equal((413, "storage_full"), (full.StatusCode, full.ErrorCode));
        Assert.Equal((413, "file_too_large"), (tooLarge.StatusCode, tooLarge.ErrorCode));
        // Neither refused upload counts toward Used.
        Assert.Equal((0L, 1024L * 1024), (uploads.Index!.Used, uploads.Index.Limit));

        // Pro keeps files up to 30 days; a free account's choice is held to its 7.
        var kept = await uploads.UploadAsync(WriteFile(device, "a.txt", 10), 30);
        server.SetPlanPro(email);
        var keptPro = await uploads.UploadAsync(WriteFile(device, "b.txt", 10), 30);
        Assert.Equal((7, 30, "pro", 30), (kept.DaysLeft(), keptPro.DaysLeft(), uploads.Index!.Plan, uploads.Index.KeepMax));
    }

    [Fact]
    public async Task Account_change_drops_the_old_owners_index()
    {
        using var device = await TestDevice.CreateAsync();
        await device.SignInAsync();
        var uploads = new UploadSpaceService(device.Api, device.Credentials, device.Logger);
        await uploads.UploadAsync(WriteFile(device, "photo.png", 500), 7);
        var changes = 0;
        uploads.IndexChanged += (_, _) => changes++;

        // Clearing the session and then calling HandleAccountChanged drops the index and raises
        // IndexChanged exactly once; a refresh while signed out gives null.
        device.Credentials.ClearPersonalSession();
        uploads.HandleAccountChanged();
        Assert.Null(uploads.Index);
        Assert.Equal(1, changes);
        Assert.Null(await uploads.RefreshIndexAsync());

        // Another account signs in: its index is not taken until the service is told of the change.
        await device.SignInAsync();
        // The refresh stays null after the new sign-in until HandleAccountChanged is called; after
        // that, the new account's index starts empty.
        Assert.Null(await uploads.RefreshIndexAsync());
        uploads.HandleAccountChanged();
        Assert.Empty((await uploads.RefreshIndexAsync())!.Files);
    }

    private static string WriteFile(TestDevice device, string name, int size)
    {
        var path = Path.Combine(device.Root, name);
        Directory.CreateDirectory(device.Root);
        // Byte i is i*31 cut to a byte, so the content depends only on the size.
        File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i * 31)).ToArray());
        return path;
    }

    private static string DecodeQr(bool[,] modules)
    {
        var size = modules.GetLength(0);
        // Rows are built as modules[y, x], so the first index of the matrix is the row.
        var rows = Enumerable.Range(0, size).Select(y => Enumerable.Range(0, size).Select(x => modules[y, x]).ToArray()).ToArray();
        return new ZXing.QrCode.Internal.Decoder().decode(rows, null).Text;
    }

    /// <summary>
    /// Keeps every reported progress value in order, so a test can check values in between and the
    /// last one.
    /// </summary>
    private sealed class Steps : IProgress<double>
    {
        public List<double> Values { get; } = [];
        public void Report(double value) => Values.Add(value);
    }
}
