/*
 * holds one recorded run: the trial's id and short hash, the game settings, seeds, button states,
 * an animation table, pause menus and per-frame input. ToBytes writes a version byte, the codec
 * payload and the first 8 bytes of a SHA-256 over those two parts. FromBytes checks length,
 * version and checksum before decoding, and keeps the given bytes as the encoded form.
 * ShownFrames, TicksOfShownFrame and ShownFrameAt map between recorded frames, level-updated
 * frames and game ticks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Monocle;

namespace Celeste.Mod.ClimbTrials.Replays;

public sealed class Replay {

    /// <summary>
    /// written as the first byte of every file; FromBytes rejects any other value before decoding.
    /// </summary>
    public const int FormatVersion = 13;
    /// <summary>
    /// length of the checksum at the end of a file, and also the length ShortTrialHash cuts the
    /// trial hash to.
    /// </summary>
    private const int ChecksumBytes = 8;

    public string TrialId;

    // the trial's definition hash, kept to its first 8 bytes
    public byte[] TrialHash;

    public List<ModuleRef> Modules = new List<ModuleRef>();
    public string CelesteVersion;
    public string Language;
    public GrabModes GrabMode;
    public CrouchDashModes CrouchDashMode;
    public ScreenshakeAmount ScreenShake;
    public DebugCause DebugCauses;
    public Player.IntroTypes IntroType;
    public float TimeActive;
    public float RawTimeActive;
    public float RawDeltaTime;
    public int LoadSeed;
    public int RunSeed;
    public ButtonState[] Buttons = new ButtonState[Codec.HeaderCoding.ButtonCount];
    public List<string> ExtraAnimations = new List<string>();
    public List<PauseMenuRecord> PauseMenus = new List<PauseMenuRecord>();
    public List<InputFrame> Frames = new List<InputFrame>();
    public long Ticks;
    public DateTime AchievedAtUtc;
    public long WallMilliseconds;

    public bool IsOwn { get; set; }
    public bool IsPersonalBest { get; set; }

    public long TicksPerFrame => Runs.Attempt.SecondsToTicks(RawDeltaTime);

    // the indices of the recorded frames on which the level updated
    public int[] ShownFrames => shownFrames ??= FindShownFrames();

    // the moment a shown frame covers, in game ticks
    public long TicksOfShownFrame(int shownIndex) => shownIndex * TicksPerFrame;

    // where a tick on the clock is, in terms of the shown frames
    public long ShownFrameAt(long ticks) => ticks / TicksPerFrame;

    /// <summary>
    /// lists the indices of frames whose LevelUpdated flag is set. The result is cached in
    /// shownFrames, so it reflects Frames as they were at the first read of ShownFrames.
    /// </summary>
    private int[] FindShownFrames() {
        // a non-positive TicksPerFrame makes the tick conversions meaningless, so no frame is
        // reported as shown.
        if (TicksPerFrame <= 0) return Array.Empty<int>();
        List<int> shown = new List<int>(Frames.Count);
        for (int i = 0; i < Frames.Count; i++) {
            if (Frames[i].LevelUpdated) shown.Add(i);
        }
        return shown.ToArray();
    }
    public string OwnerName { get; set; }
    public string ServerReplayId { get; set; }

    /// <summary>
    /// filled by the first ToBytes call or set by FromBytes; field changes made afterwards do not
    /// reach the cached bytes.
    /// </summary>
    private byte[] encodedBytes;
    private int[] shownFrames;

    /// <summary>
    /// an exact string match against the running game's version.
    /// </summary>
    public bool MatchesGame() => CelesteVersion == Celeste.Instance.Version.ToString();

    /// <summary>
    /// takes the first 8 bytes; a hash shorter than that makes the range slice throw.
    /// </summary>
    public static byte[] ShortTrialHash(byte[] definitionHash) => definitionHash[..ChecksumBytes];

    /// <summary>
    /// SequenceEqual also compares lengths, so an accepted hash only matches if it is 8 bytes long
    /// too.
    /// </summary>
    public bool MatchesTrialHash(IEnumerable<byte[]> acceptedTrialHashes) => acceptedTrialHashes.Any(
        acceptedHash => TrialHash.AsSpan().SequenceEqual(acceptedHash));

    /// <summary>
    /// id 0 means no animation; built-in animations use their id from PlayerAnimations. With N
    /// built-in names, the extra animation at index k gets id N+k+1, so for N = 100 the first extra
    /// gets 101. Once N plus the extra count reaches 255, new names get 0, so no id goes past
    /// byte.MaxValue.
    /// </summary>
    public byte AddAnimation(string animation) {
        if (string.IsNullOrEmpty(animation)) return 0;
        int builtin = PlayerAnimations.IdOf(animation);
        if (builtin > 0) return (byte) builtin;
        int extra = ExtraAnimations.IndexOf(animation);
        if (extra < 0) {
            if (PlayerAnimations.Names.Length + ExtraAnimations.Count >= byte.MaxValue) return 0;
            ExtraAnimations.Add(animation);
            extra = ExtraAnimations.Count - 1;
        }
        return (byte) (PlayerAnimations.Names.Length + extra + 1);
    }

    /// <summary>
    /// reverses AddAnimation: ids 1 to N index Names at id-1, and higher ids index ExtraAnimations.
    /// An id past the recorded extras yields null, as 0 does.
    /// </summary>
    public string AnimationAt(byte id) {
        if (id == 0) return null;
        if (id <= PlayerAnimations.Names.Length) return PlayerAnimations.Names[id - 1];
        int extra = id - PlayerAnimations.Names.Length - 1;
        return extra < ExtraAnimations.Count ? ExtraAnimations[extra] : null;
    }

    public byte[] ToBytes() => encodedBytes ??= Encode();

    private byte[] Encode() {
        byte[] coded = Codec.ReplayCodec.Encode(ToCodecReplay());
        int payloadLength = 1 + coded.Length;
        byte[] file = new byte[payloadLength + ChecksumBytes];
        file[0] = FormatVersion;
        coded.CopyTo(file, 1);
        // the hash covers the version byte and the payload; for a 500-byte payload the file is 509
        // bytes, with the checksum in bytes 501 to 508.
        SHA256.HashData(file.AsSpan(0, payloadLength)).AsSpan(0, ChecksumBytes).CopyTo(file.AsSpan(payloadLength));
        return file;
    }

    public static Replay FromBytes(byte[] bytes) {
        int payloadLength = bytes.Length - ChecksumBytes;
        // a file needs the version byte, at least one payload byte and the checksum; for example,
        // a 9-byte file leaves a payload length of 1 and is rejected.
        if (payloadLength <= 1) throw new InvalidDataException("replay file is too short");
        if (bytes[0] != FormatVersion) throw new InvalidDataException($"unsupported replay format {bytes[0]}");
        VerifyChecksum(bytes, payloadLength);
        // the codec decodes only the bytes between the version byte and the checksum, capped at
        // HeaderCoding.MaxFrames frames.
        Replay replay = FromCodecReplay(Codec.ReplayCodec.Decode(bytes[1..payloadLength], Codec.HeaderCoding.MaxFrames));
        // reusing the input array means ToBytes returns the file exactly as it was read.
        replay.encodedBytes = bytes;
        return replay;
    }

    private static void VerifyChecksum(byte[] bytes, int payloadLength) {
        ReadOnlySpan<byte> stored = bytes.AsSpan(payloadLength);
        if (!SHA256.HashData(bytes.AsSpan(0, payloadLength)).AsSpan(0, stored.Length).SequenceEqual(stored)) {
            throw new InvalidDataException("replay file is corrupted");
        }
    }

    /// <summary>
    /// enums are stored as ints, and WallMilliseconds is clamped to int.MaxValue. CelesteVersion,
    /// IsOwn, IsPersonalBest, OwnerName and ServerReplayId are not written.
    /// </summary>
    private Codec.CodecReplay ToCodecReplay() => new Codec.CodecReplay(new Codec.CodecHeader {
        TrialId = TrialId,
        TrialHash = TrialHash,
        Modules = Modules.ConvertAll(module => new Codec.CodecModule(module.Name, module.Version)),
        Language = Language,
        GrabMode = (int) GrabMode,
        CrouchDashMode = (int) CrouchDashMode,
        ScreenShake = (int) ScreenShake,
        DebugCauses = (int) DebugCauses,
        IntroType = (int) IntroType,
        TimeActive = TimeActive,
        RawTimeActive = RawTimeActive,
        RawDeltaTime = RawDeltaTime,
        LoadSeed = LoadSeed,
        RunSeed = RunSeed,
        Buttons = Buttons.Select(button => new Codec.CodecButton(button.Buffer, button.Repeat, button.Repeating)).ToList(),
        Ticks = Ticks,
        AchievedAtUtcTicks = AchievedAtUtc.Ticks,
        WallMilliseconds = (int) Math.Min(WallMilliseconds, int.MaxValue),
        ExtraAnimations = ExtraAnimations,
        PauseMenus = PauseMenus.ConvertAll(PauseRows.ToCodecMenu),
    }, RecordedFrames.ToFrameTable(Frames));

    private static Replay FromCodecReplay(Codec.CodecReplay coded) {
        Codec.CodecHeader header = coded.Header;
        Replay replay = new Replay {
            TrialId = header.TrialId,
            TrialHash = header.TrialHash,
            Modules = header.Modules.ConvertAll(module => new ModuleRef(module.Name, module.Version)),
            Language = header.Language,
            GrabMode = (GrabModes) header.GrabMode,
            CrouchDashMode = (CrouchDashModes) header.CrouchDashMode,
            ScreenShake = (ScreenshakeAmount) header.ScreenShake,
            DebugCauses = (DebugCause) header.DebugCauses,
            IntroType = ToIntroType(header.IntroType),
            TimeActive = header.TimeActive,
            RawTimeActive = header.RawTimeActive,
            RawDeltaTime = header.RawDeltaTime,
            LoadSeed = header.LoadSeed,
            RunSeed = header.RunSeed,
            Buttons = header.Buttons.Select(button => new ButtonState {
                Buffer = button.Buffer, Repeat = button.Repeat, Repeating = button.Repeating,
            }).ToArray(),
            Ticks = header.Ticks,
            AchievedAtUtc = ToUtc(header.AchievedAtUtcTicks),
            WallMilliseconds = header.WallMilliseconds,
            ExtraAnimations = header.ExtraAnimations,
            PauseMenus = header.PauseMenus.ConvertAll(PauseRows.FromCodecMenu),
            Frames = RecordedFrames.FromFrameTable(coded.Frames),
        };
        // the version has no header field of its own; it is read from the module entry named
        // "Celeste".
        replay.CelesteVersion = replay.Modules.Find(module => module.Name == "Celeste").Version;
        return replay;
    }

    // only the intro types a run allows are accepted from a file
    private static Player.IntroTypes ToIntroType(int value) {
        // the cast accepts any int, so only membership in AllowedIntroTypes makes the value valid.
        Player.IntroTypes introType = (Player.IntroTypes) value;
        if (Array.IndexOf(Runs.RunDefinition.AllowedIntroTypes, introType) < 0) {
            throw new InvalidDataException("unknown intro type");
        }
        return introType;
    }

    /// <summary>
    /// rejecting out-of-range ticks here means a bad timestamp surfaces as InvalidDataException,
    /// like the other decode failures, instead of the DateTime constructor's
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static DateTime ToUtc(long ticks) {
        if (ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks) {
            throw new InvalidDataException("timestamp out of range");
        }
        return new DateTime(ticks, DateTimeKind.Utc);
    }
}
