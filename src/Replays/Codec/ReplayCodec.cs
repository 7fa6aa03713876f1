using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Celeste.Mod.ClimbTrials.Replays.Codec;

internal static class ReplayCodec
{
    /// <summary>
    /// One table per thread, so coders on different threads never share chance state. The field
    /// initializer does not run per thread, which is why the refill checks for null.
    /// </summary>
    [ThreadStatic]
    private static ChanceTable workingTable;

    private static bool loadingStarted;

    private static readonly Lazy<ChanceTable> startingValues = new(StartingValues.ReadEmbedded);

    /// <summary>
    /// Begins decoding the embedded starting values off the main thread,
    /// so the first codec operation need not wait for it.
    /// </summary>
    public static void PreloadStartingValues()
    {
        if (loadingStarted)
            return;
        loadingStarted = true;
        // The result is dropped. Lazy runs ReadEmbedded once, and a later Value call waits for
        // this run or reuses its table. A failure is kept and thrown again from every Value call.
        _ = Task.Run(() => startingValues.Value);
    }

    public static byte[] Encode(CodecReplay replay)
    {
        Coder coder = new(RefillWorkingTable());
        _ = WalkReplay(coder, replay, HeaderCoding.MaxFrames);
        return coder.Finish();
    }

    public static CodecReplay Decode(byte[] coded, int maxFrames = HeaderCoding.MaxFrames)
    {
        // The bound reaches CodeCount cast to uint, where a negative value would become a huge
        // limit.
        ArgumentOutOfRangeException.ThrowIfNegative(maxFrames);
        Coder coder = new(RefillWorkingTable(), coded);
        CodecReplay replay = WalkReplay(coder, null, maxFrames);
        coder.CheckEnd();
        return replay;
    }

    // Every ChanceTable handed to a Coder must start out equal to the
    // starting values. One table per thread is reused, refilled from them
    // before each use.
    private static ChanceTable RefillWorkingTable()
    {
        workingTable ??= new();
        startingValues.Value.CopyTo(workingTable);
        return workingTable;
    }

    private static CodecReplay WalkReplay(Coder coder, CodecReplay given, int maxFrames)
    {
        // Header, then frames, then ticks, in this order for both directions. The frame count
        // comes from the header, and the ticks are coded against the count of frames that updated
        // the level.
        CodecHeader header = HeaderCoding.WalkHeader(coder, given?.Header,
            given?.Frames.FrameCount, maxFrames, out int frameCount);
        FrameTable table = new(frameCount);
        new FrameWalk(coder, table, given?.Frames).Run();
        header.Ticks = HeaderCoding.CodeTicks(coder, table, given?.Header.Ticks);
        // Encoding returns the given replay unchanged; only decoding builds a new one.
        return given ?? new(header, table);
    }
}

internal sealed class StartingValuesException(string message) : Exception(message);

/// <summary>
/// Decodes the embedded starting values: a Brotli-compressed file holding
/// 64 candidate values followed by one code per chance, where zero leaves
/// the chance at its default.
/// </summary>
internal static class StartingValues
{
    public const string ResourceName = "ClimbTrials.StartingValues.bin";

    // The SHA-256 of the embedded file.
    private const string FileSha256 = "a0ab3e6dd0f7278f0eb4318fc50467743bc4eeab7d1dafe046b198965c34eec7";

    private const int CandidateCount = 64;

    // The update count each trained chance starts with.
    private const byte TrainedUpdateCount = 5;

    public static ChanceTable ReadEmbedded()
    {
        using Stream stream = typeof(StartingValues).Assembly.GetManifestResourceStream(ResourceName);
        if (stream is null)
            throw new StartingValuesException("the starting values file is missing");
        using MemoryStream verified = new();
        stream.CopyTo(verified);
        // The hash covers the compressed bytes and is checked before anything is decompressed.
        string actual = Convert.ToHexString(SHA256.HashData(verified.ToArray())).ToLowerInvariant();
        if (actual != FileSha256)
            throw new StartingValuesException($"the starting values file has the wrong SHA-256 {actual}");
        // Rewound because the copy left the position at the end.
        verified.Position = 0;
        return Read(verified);
    }

    private static ChanceTable Read(Stream file)
    {
        using BrotliStream decompressor = new(file, CompressionMode.Decompress);
        using MemoryStream contents = new();
        decompressor.CopyTo(contents);
        byte[] bytes = contents.ToArray();
        // 64 little-endian two-byte candidates, then one code per chance: 128 + 1,048,576 =
        // 1,048,704 bytes.
        if (bytes.Length != 2 * CandidateCount + ChanceTable.TableSize)
            throw new StartingValuesException("the starting values file has the wrong size");
        ushort[] candidates = new ushort[CandidateCount];
        for (int code = 0; code < CandidateCount; code++)
            candidates[code] = (ushort)(bytes[2 * code] | bytes[2 * code + 1] << 8);
        ChanceTable table = new();
        for (int chance = 0; chance < ChanceTable.TableSize; chance++)
        {
            int code = bytes[2 * CandidateCount + chance];
            if (code == 0)
                continue; // left at the default
            // Codes 1 to 64 pick candidates[code - 1].
            if (code > CandidateCount)
                throw new StartingValuesException("the starting values file is invalid");
            table.ChanceOfOne[chance] = candidates[code - 1];
            table.UpdateCounts[chance] = TrainedUpdateCount;
        }
        return table;
    }
}
