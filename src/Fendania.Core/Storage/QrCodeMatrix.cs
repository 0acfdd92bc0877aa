/*
 * Turns a string's UTF-8 bytes into a QR symbol, returned as a square bool grid indexed [row,
 * column] where true is dark. Encode picks the smallest of four versions that fits, then packs and
 * pads the bytes and splits them into blocks. It appends Reed-Solomon bytes computed over the
 * GF(256) tables filled by the static constructor, and interleaves everything into one stream. For
 * each mask it draws the fixed patterns, lays the stream in a zigzag, masks free cells, writes
 * format bits and scores the grid, keeping the lowest score. The reserved grid keeps data and
 * masking off fixed cells.
 */
using System.Text;

namespace Fendania.Core.Storage;

public static class QrCodeMatrix
{
    /// <summary>
    /// Size is the side length in modules, 4 × Version + 17. TotalDataBytes must divide evenly by
    /// Blocks. AlignmentCenters are coordinates that are paired with each other to place alignment
    /// patterns.
    /// </summary>
    private readonly record struct VersionSpec(
        int Version,
        int Size,
        int TotalDataBytes,
        int EcBytesPerBlock,
        int Blocks,
        int[] AlignmentCenters);

    /// <summary>
    /// Ordered smallest first because SelectVersion returns the first entry that fits. Version 4
    /// splits its 64 data bytes into two 32-byte blocks with 18 EC bytes each, giving a 100-byte
    /// stream.
    /// </summary>
    private static readonly VersionSpec[] Specs =
    {
        new(1, 21, 16, 10, 1, Array.Empty<int>()),
        new(2, 25, 28, 16, 1, new[] { 6, 18 }),
        new(3, 29, 44, 26, 1, new[] { 6, 22 }),
        new(4, 33, 64, 18, 2, new[] { 6, 26 }),
    };

    // GF(256) generated with primitive polynomial 0x11D.
    private static readonly byte[] GfExp = new byte[512];
    /// <summary>
    /// GfLog[0] is never set, but GfMul returns before reading it for a zero operand.
    /// </summary>
    private static readonly byte[] GfLog = new byte[256];

    /// <summary>
    /// Fills both tables by repeated doubling, reducing by 0x11D whenever bit 8 appears, so the 255
    /// steps visit each nonzero byte once and GfLog inverts GfExp.
    /// </summary>
    static QrCodeMatrix()
    {
        int value = 1;
        for (int i = 0; i < 255; i++)
        {
            GfExp[i] = (byte)value;
            GfLog[value] = (byte)i;
            value <<= 1;
            if ((value & 0x100) != 0)
            {
                value ^= 0x11D;
            }
        }
        // The repeated second half lets GfMul index GfLog[a] + GfLog[b], at most 508, without
        // reducing modulo 255.
        for (int i = 255; i < 512; i++)
        {
            GfExp[i] = GfExp[i - 255];
        }
    }

    public static bool[,] Encode(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        // Throws ArgumentException past 62 UTF-8 bytes; an empty string encodes a zero-length
        // payload in version 1.
        VersionSpec spec = SelectVersion(bytes.Length);
        byte[] data = EncodeData(bytes, spec);
        byte[] stream = BuildInterleavedStream(data, spec);
        int size = spec.Size;
        int bestScore = int.MaxValue;
        bool[,]? bestModules = null;

        // Each mask rebuilds both grids because ApplyMask inverts modules in place.
        for (int mask = 0; mask < 8; mask++)
        {
            bool[,] modules = new bool[size, size];
            bool[,] reserved = new bool[size, size];
            PlaceFunctionPatterns(modules, reserved, spec);
            PlaceDataBits(modules, reserved, stream, size);
            ApplyMask(modules, reserved, size, mask);
            WriteFormatInfo(modules, size, mask);
            int score = PenaltyScore(modules, size);
            // Strict comparison keeps the lowest-numbered mask on ties; mask 0 always beats
            // int.MaxValue, so bestModules is set after the loop.
            if (score < bestScore)
            {
                bestScore = score;
                bestModules = modules;
            }
        }

        return bestModules!;
    }

    private static VersionSpec SelectVersion(int byteLength)
    {
        foreach (VersionSpec spec in Specs)
        {
            // Two bytes are held back for the 4-bit mode indicator, the 8-bit length and up to
            // four terminator bits, so the versions take at most 14, 26, 42 and 62 payload bytes.
            if (byteLength + 2 <= spec.TotalDataBytes)
            {
                return spec;
            }
        }
        throw new ArgumentException(
            $"Payload length {byteLength} exceeds supported QR Versions 1-4 (EC Level M).",
            nameof(byteLength));
    }

    /// <summary>
    /// Example: 13 bytes in version 1 give 4 + 8 + 104 = 116 bits, four terminator bits make 120,
    /// so 15 bytes are filled and one 0xEC pad byte completes the 16.
    /// </summary>
    private static byte[] EncodeData(byte[] bytes, VersionSpec spec)
    {
        int capacityBits = spec.TotalDataBytes * 8;
        var bits = new List<bool>(capacityBits);

        void AppendBits(int value, int count)
        {
            for (int i = count - 1; i >= 0; i--)
            {
                bits.Add(((value >> i) & 1) != 0);
            }
        }

        AppendBits(0b0100, 4);
        AppendBits(bytes.Length, 8);
        foreach (byte value in bytes)
        {
            AppendBits(value, 8);
        }
        // Shortened only when fewer than four bits of capacity remain; a 14-byte payload in
        // version 1 leaves exactly 128 - 124 = 4.
        int terminator = Math.Min(4, capacityBits - bits.Count);
        AppendBits(0, terminator);
        while (bits.Count % 8 != 0)
        {
            bits.Add(false);
        }

        byte[] data = new byte[spec.TotalDataBytes];
        for (int i = 0; i < bits.Count / 8; i++)
        {
            byte value = 0;
            for (int b = 0; b < 8; b++)
            {
                if (bits[i * 8 + b])
                {
                    value |= (byte)(1 << (7 - b));
                }
            }
            data[i] = value;
        }
        // Pad bytes alternate starting with 0xEC, and none are added when the bits already fill
        // the capacity.
        int index = bits.Count / 8;
        bool useEc = true;
        while (index < data.Length)
        {
            data[index++] = useEc ? (byte)0xEC : (byte)0x11;
            useEc = !useEc;
        }
        return data;
    }

    /// <summary>
    /// Each block's EC bytes come from the same generator. Output takes byte 0 of every block, then
    /// byte 1, and so on, first for data, then for EC. Version 4 therefore reads D0[0], D1[0],
    /// D0[1]… then E0[0], E1[0]…
    /// </summary>
    private static byte[] BuildInterleavedStream(byte[] data, VersionSpec spec)
    {
        int blocks = spec.Blocks;
        int dataPerBlock = spec.TotalDataBytes / blocks;
        int ecPerBlock = spec.EcBytesPerBlock;
        byte[] generator = ReedSolomonGenerator(ecPerBlock);
        var dataBlocks = new byte[blocks][];
        var ecBlocks = new byte[blocks][];
        for (int block = 0; block < blocks; block++)
        {
            dataBlocks[block] = new byte[dataPerBlock];
            Array.Copy(data, block * dataPerBlock, dataBlocks[block], 0, dataPerBlock);
            ecBlocks[block] = ComputeRemainder(dataBlocks[block], generator, ecPerBlock);
        }
        byte[] stream = new byte[spec.TotalDataBytes + (blocks * ecPerBlock)];
        int position = 0;
        for (int index = 0; index < dataPerBlock; index++)
        {
            for (int block = 0; block < blocks; block++)
            {
                stream[position++] = dataBlocks[block][index];
            }
        }
        for (int index = 0; index < ecPerBlock; index++)
        {
            for (int block = 0; block < blocks; block++)
            {
                stream[position++] = ecBlocks[block][index];
            }
        }
        return stream;
    }

    private static byte GfMul(byte a, byte b)
    {
        if (a == 0 || b == 0)
        {
            return 0;
        }
        return GfExp[GfLog[a] + GfLog[b]];
    }

    /// <summary>
    /// Builds the product of (x + r) for degree roots r = 1, 2, 4…, each double the last. The
    /// leading 1 is implied and not stored, so coefficients run from the next-highest power down to
    /// the constant. Each pass multiplies in one factor in place: times the root, plus the
    /// next-higher coefficient for the shift by x.
    /// </summary>
    private static byte[] ReedSolomonGenerator(int degree)
    {
        byte[] coefficients = new byte[degree];
        coefficients[degree - 1] = 1;
        int root = 1;
        for (int i = 0; i < degree; i++)
        {
            for (int j = 0; j < degree; j++)
            {
                coefficients[j] = GfMul(coefficients[j], (byte)root);
                if (j + 1 < degree)
                {
                    coefficients[j] ^= coefficients[j + 1];
                }
            }
            root = GfMul((byte)root, 2);
        }
        return coefficients;
    }

    /// <summary>
    /// Returns the remainder of the data polynomial times x^degree divided by the generator, giving
    /// one block's EC bytes. result works as a shift register: each byte combines with the outgoing
    /// top term to form factor, the register shifts left, and factor times the generator is XORed
    /// in.
    /// </summary>
    private static byte[] ComputeRemainder(byte[] data, byte[] gen, int degree)
    {
        byte[] result = new byte[degree];
        foreach (byte d in data)
        {
            byte factor = (byte)(d ^ result[0]);
            Array.Copy(result, 1, result, 0, degree - 1);
            result[degree - 1] = 0;
            for (int i = 0; i < degree; i++)
            {
                result[i] ^= GfMul(gen[i], factor);
            }
        }
        return result;
    }

    /// <summary>
    /// Draws finders, timing, alignment patterns and the always-dark module, marking each cell
    /// reserved. Format cells are reserved here but left undrawn, since WriteFormatInfo fills them
    /// after masking.
    /// </summary>
    private static void PlaceFunctionPatterns(bool[,] modules, bool[,] reserved, VersionSpec spec)
    {
        int size = spec.Size;
        void SetModule(int y, int x, bool dark)
        {
            // Clipping lets DrawFinder paint its light border unconditionally, and the parts that
            // fall off the grid are dropped.
            if (y < 0 || y >= size || x < 0 || x >= size)
            {
                return;
            }
            modules[y, x] = dark;
            reserved[y, x] = true;
        }
        void DrawFinder(int top, int left)
        {
            for (int dy = -1; dy <= 7; dy++)
            {
                for (int dx = -1; dx <= 7; dx++)
                {
                    // Inside the 7×7 square this gives a dark outer ring, a light ring and a dark
                    // 3×3 centre; offsets -1 and 7 stay light as separators.
                    bool dark = dy >= 0 && dy <= 6 && dx >= 0 && dx <= 6
                        && (dy is 0 or 6 || dx is 0 or 6 || (dy is >= 2 and <= 4 && dx is >= 2 and <= 4));
                    SetModule(top + dy, left + dx, dark);
                }
            }
        }
        DrawFinder(0, 0);
        DrawFinder(0, size - 7);
        DrawFinder(size - 7, 0);

        // Dark on even indices; cells below index 8 lie inside the finders.
        for (int i = 8; i < size - 8; i++)
        {
            bool dark = i % 2 == 0;
            SetModule(6, i, dark);
            SetModule(i, 6, dark);
        }

        int[] centers = spec.AlignmentCenters;
        foreach (int cy in centers)
        {
            foreach (int cx in centers)
            {
                // Skips centre pairs overlapping a finder; for version 2 (centres 6 and 18, size
                // 25) only (18, 18) is drawn.
                if ((cy == 6 && cx == 6) || (cy == 6 && cx == size - 7) || (cy == size - 7 && cx == 6))
                {
                    continue;
                }
                for (int dy = -2; dy <= 2; dy++)
                {
                    for (int dx = -2; dx <= 2; dx++)
                    {
                        // Dark at Chebyshev distance 2 and 0, light at distance 1.
                        bool dark = Math.Max(Math.Abs(dy), Math.Abs(dx)) != 1;
                        SetModule(cy + dy, cx + dx, dark);
                    }
                }
            }
        }

        // 4 × Version + 9 equals size - 8, so this is row size - 8 in column 8.
        SetModule((4 * spec.Version) + 9, 8, true);

        // Index 6 is skipped because (8, 6) and (6, 8) are timing cells, already reserved by the
        // timing loop.
        for (int i = 0; i <= 8; i++)
        {
            if (i != 6)
            {
                reserved[8, i] = true;
                reserved[i, 8] = true;
            }
        }
        for (int i = 0; i < 8; i++)
        {
            reserved[8, size - 1 - i] = true;
        }
        for (int i = 0; i < 7; i++)
        {
            reserved[size - 1 - i, 8] = true;
        }
    }

    /// <summary>
    /// Bits go most significant first into two-column strips from the right edge, alternating
    /// upward and downward, right column before left in each row. Reserved cells consume no bit,
    /// and cells left after the stream ends become light.
    /// </summary>
    private static void PlaceDataBits(bool[,] modules, bool[,] reserved, byte[] stream, int size)
    {
        int index = 0;
        int totalBits = stream.Length * 8;
        bool upward = true;
        for (int right = size - 1; right >= 1; right -= 2)
        {
            // Column 6 holds vertical timing, so from there strips shift one column left and the
            // last covers columns 1 and 0.
            if (right == 6)
            {
                right = 5;
            }
            for (int vertical = 0; vertical < size; vertical++)
            {
                int row = upward ? size - 1 - vertical : vertical;
                for (int pair = 0; pair < 2; pair++)
                {
                    int column = right - pair;
                    if (reserved[row, column])
                    {
                        continue;
                    }
                    bool dark = false;
                    if (index < totalBits)
                    {
                        dark = ((stream[index >> 3] >> (7 - (index & 7))) & 1) != 0;
                        index++;
                    }
                    modules[row, column] = dark;
                }
            }
            upward = !upward;
        }
    }

    /// <summary>
    /// Any mask value above 7 falls through to the mask 7 formula.
    /// </summary>
    private static void ApplyMask(bool[,] modules, bool[,] reserved, int size, int mask)
    {
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                if (reserved[y, x])
                {
                    continue;
                }
                bool invert = mask switch
                {
                    0 => (y + x) % 2 == 0,
                    1 => y % 2 == 0,
                    2 => x % 3 == 0,
                    3 => (y + x) % 3 == 0,
                    4 => ((y / 2) + (x / 3)) % 2 == 0,
                    5 => (y * x % 2) + (y * x % 3) == 0,
                    6 => ((y * x % 2) + (y * x % 3)) % 2 == 0,
                    _ => (((y + x) % 2) + (y * x % 3)) % 2 == 0,
                };
                if (invert)
                {
                    modules[y, x] = !modules[y, x];
                }
            }
        }
    }

    /// <summary>
    /// The 15-bit word is 5 data bits (zero EC-level bits plus the 3-bit mask) over a 10-bit
    /// remainder, all XORed with 0x5412. For mask 0 both parts are zero, so the word is 0x5412
    /// itself.
    /// </summary>
    private static void WriteFormatInfo(bool[,] modules, int size, int mask)
    {
        int data = (0 << 3) | mask;
        int value = data;
        for (int i = 0; i < 10; i++)
        {
            // Each step XORs the 11-bit 0x537 in when the old bit 9 was set, which clears the bit
            // shifted into position 10, so value stays within 10 bits.
            value = (value << 1) ^ (((value >> 9) & 1) * 0x537);
        }
        int bits = ((data << 10) | value) ^ 0x5412;
        // First copy: bits 0–5 in column 8, rows 0–5; bits 6–8 at (7, 8), (8, 8), (8, 7), stepping
        // over timing cells; bits 9–14 along row 8, columns 5 down to 0.
        for (int i = 0; i <= 5; i++)
        {
            bool dark = ((bits >> i) & 1) != 0;
            modules[i, 8] = dark;
        }
        modules[7, 8] = ((bits >> 6) & 1) != 0;
        modules[8, 8] = ((bits >> 7) & 1) != 0;
        modules[8, 7] = ((bits >> 8) & 1) != 0;
        for (int i = 9; i < 15; i++)
        {
            modules[8, 14 - i] = ((bits >> i) & 1) != 0;
        }
        // Second copy: bits 0–7 along row 8 leftward from the right edge, and bits 8–14 down
        // column 8 from row size - 7.
        for (int i = 0; i < 8; i++)
        {
            modules[8, size - 1 - i] = ((bits >> i) & 1) != 0;
        }
        for (int i = 8; i < 15; i++)
        {
            modules[size - 15 + i, 8] = ((bits >> i) & 1) != 0;
        }
    }

    private static int PenaltyScore(bool[,] modules, int size)
    {
        // Both matchers test dark-light-dark-dark-dark-light-dark from (y, x); callers keep the
        // seven cells on the grid.
        bool MatchRow(int y, int x) => modules[y, x] && !modules[y, x + 1] && modules[y, x + 2]
            && modules[y, x + 3] && modules[y, x + 4] && !modules[y, x + 5] && modules[y, x + 6];
        bool MatchCol(int y, int x) => modules[y, x] && !modules[y + 1, x] && modules[y + 2, x]
            && modules[y + 3, x] && modules[y + 4, x] && !modules[y + 5, x] && modules[y + 6, x];

        int score = 0;
        // A run of length n ≥ 5 adds 3 + (n - 5), so 7 adds 5; the check after the inner loop
        // counts a run reaching the edge.
        for (int y = 0; y < size; y++)
        {
            bool last = modules[y, 0];
            int run = 1;
            for (int x = 1; x < size; x++)
            {
                if (modules[y, x] == last)
                {
                    run++;
                }
                else
                {
                    if (run >= 5)
                    {
                        score += 3 + (run - 5);
                    }
                    last = modules[y, x];
                    run = 1;
                }
            }
            if (run >= 5)
            {
                score += 3 + (run - 5);
            }
        }
        for (int x = 0; x < size; x++)
        {
            bool last = modules[0, x];
            int run = 1;
            for (int y = 1; y < size; y++)
            {
                if (modules[y, x] == last)
                {
                    run++;
                }
                else
                {
                    if (run >= 5)
                    {
                        score += 3 + (run - 5);
                    }
                    last = modules[y, x];
                    run = 1;
                }
            }
            if (run >= 5)
            {
                score += 3 + (run - 5);
            }
        }
        // 2×2 windows overlap, so a solid 3×3 square counts four times for 12.
        for (int y = 0; y < size - 1; y++)
        {
            for (int x = 0; x < size - 1; x++)
            {
                bool value = modules[y, x];
                if (modules[y, x + 1] == value && modules[y + 1, x] == value && modules[y + 1, x + 1] == value)
                {
                    score += 3;
                }
            }
        }
        // Only windows of 11 cells inside the grid are tested, so light space beyond the edge
        // never counts.
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x <= size - 11; x++)
            {
                bool leftEmpty = !modules[y, x] && !modules[y, x + 1] && !modules[y, x + 2] && !modules[y, x + 3];
                bool rightEmpty = !modules[y, x + 7] && !modules[y, x + 8] && !modules[y, x + 9] && !modules[y, x + 10];
                if ((leftEmpty && MatchRow(y, x + 4)) || (MatchRow(y, x) && rightEmpty))
                {
                    score += 40;
                }
            }
        }
        for (int x = 0; x < size; x++)
        {
            for (int y = 0; y <= size - 11; y++)
            {
                bool topEmpty = !modules[y, x] && !modules[y + 1, x] && !modules[y + 2, x] && !modules[y + 3, x];
                bool bottomEmpty = !modules[y + 7, x] && !modules[y + 8, x] && !modules[y + 9, x] && !modules[y + 10, x];
                if ((topEmpty && MatchCol(y + 4, x)) || (MatchCol(y, x) && bottomEmpty))
                {
                    score += 40;
                }
            }
        }
        int dark = 0;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                if (modules[y, x])
                {
                    dark++;
                }
            }
        }
        int total = size * size;
        // Rounds down in 5 % steps away from half dark: size 21 (441 cells) with 260 dark gives
        // |5200 - 4410| / 441 = 1, adding 10.
        int deviation = Math.Abs((dark * 20) - (total * 10)) / total;
        score += deviation * 10;
        return score;
    }
}
