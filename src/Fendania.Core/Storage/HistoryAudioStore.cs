/*
 * Keeps one sealed file per history id, named by the normalized id plus ".wav.sealed". Save seals
 * through a temporary file and moves it into place; Read opens with the same purpose and
 * normalized id, so bytes moved under another id's name do not open. PathOf admits only ASCII
 * letters, digits and hyphens, so an id cannot reach outside the folder. Wav turns raw capture PCM
 * into a playable file.
 */
using System.Buffers.Binary;

namespace Fendania.Core.Storage;

/// <summary>
/// The recorded audio of history entries: one WAV per entry id, sealed at rest with the owner's
/// <see cref="HistoryLocalCipher"/> (purpose "audio", bound to the id).
/// </summary>
public sealed class HistoryAudioStore
{
    private const string Extension = ".wav.sealed";
    private const int SampleRate = 16_000;

    private readonly string _folder;
    private readonly HistoryLocalCipher _cipher;

    public HistoryAudioStore(string folder, HistoryLocalCipher cipher)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        _folder = folder;
        _cipher = cipher ?? throw new ArgumentNullException(nameof(cipher));
    }

    public static string NormalizeId(string id) => (id ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// An invalid id has no path, so it reports false instead of throwing.
    /// </summary>
    public bool Has(string id) => PathOf(id) is { } path && File.Exists(path);

    public void Save(string id, byte[] wav)
    {
        ArgumentNullException.ThrowIfNull(wav);
        // For example "AB-12" is stored as "ab-12.wav.sealed"; an id with any other character
        // throws here.
        var path = PathOf(id) ?? throw new ArgumentException("Invalid history id.", nameof(id));
        Directory.CreateDirectory(_folder);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // The normalized id is bound, so "AB-12" and "ab-12" seal and open alike.
            File.WriteAllBytes(temp, _cipher.Seal(wav, "audio", NormalizeId(id)));
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            // A failed write or move leaves no temporary file behind before the exception goes on.
            if (File.Exists(temp)) File.Delete(temp);
            throw;
        }
    }

    /// <summary>The WAV of <paramref name="id"/>, or null when there is none.</summary>
    public byte[]? Read(string id)
    {
        var path = PathOf(id);
        if (path is null || !File.Exists(path)) return null;
        // Open throws HistoryStorageException when the bytes do not open under this owner's key,
        // the "audio" purpose and this id.
        return _cipher.Open(File.ReadAllBytes(path), "audio", NormalizeId(id));
    }

    public void Delete(string id)
    {
        if (PathOf(id) is { } path && File.Exists(path)) File.Delete(path);
    }

    /// <summary>Deletes the audio of every id not in <paramref name="keepIds"/>.</summary>
    public void Prune(IReadOnlySet<string> keepIds)
    {
        ArgumentNullException.ThrowIfNull(keepIds);
        if (!Directory.Exists(_folder)) return;
        foreach (var path in Directory.EnumerateFiles(_folder, "*" + Extension))
        {
            // File names hold normalized ids, so an upper-case id in keepIds matches only if the
            // set's comparer ignores case; temporary files end in ".tmp" and are not enumerated.
            var id = Path.GetFileName(path)[..^Extension.Length];
            if (!keepIds.Contains(id)) File.Delete(path);
        }
    }

    /// <summary>16 kHz mono 16-bit PCM wrapped in the canonical 44-byte RIFF/WAVE header.</summary>
    public static byte[] Wav(ReadOnlySpan<byte> pcm16)
    {
        var wav = new byte[44 + pcm16.Length];
        var span = wav.AsSpan();
        "RIFF"u8.CopyTo(span);
        // The RIFF size is the file length minus 8: one second of audio, 32,000 bytes, gives
        // 32,036 here and a 32,044-byte file.
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], 36 + pcm16.Length);
        "WAVE"u8.CopyTo(span[8..]);
        "fmt "u8.CopyTo(span[12..]);
        // fmt chunk of 16 bytes: format 1 (PCM), 1 channel, 16,000 samples a second, 32,000 bytes
        // a second, 2-byte blocks, 16 bits a sample.
        BinaryPrimitives.WriteInt32LittleEndian(span[16..], 16);
        BinaryPrimitives.WriteInt16LittleEndian(span[20..], 1);
        BinaryPrimitives.WriteInt16LittleEndian(span[22..], 1);
        BinaryPrimitives.WriteInt32LittleEndian(span[24..], SampleRate);
        BinaryPrimitives.WriteInt32LittleEndian(span[28..], SampleRate * 2);
        BinaryPrimitives.WriteInt16LittleEndian(span[32..], 2);
        BinaryPrimitives.WriteInt16LittleEndian(span[34..], 16);
        "data"u8.CopyTo(span[36..]);
        BinaryPrimitives.WriteInt32LittleEndian(span[40..], pcm16.Length);
        pcm16.CopyTo(span[44..]);
        return wav;
    }

    private string? PathOf(string id)
    {
        var normalized = NormalizeId(id);
        // For example "../x" is rejected because '.' and '/' are not allowed.
        if (normalized.Length == 0 || normalized.Any(c => !(char.IsAsciiLetterOrDigit(c) || c == '-')))
        {
            return null;
        }
        return Path.Combine(_folder, normalized + Extension);
    }
}
