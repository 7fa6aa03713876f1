/*
 * Codes a replay header through one Coder, using the same walk for both directions. When encoding,
 * each step writes the given value; when decoding, nothing is given, and each step's returned
 * value is what the header keeps. Because both directions make the same calls in the same order,
 * the order of the calls here defines the layout of the coded data. HeaderWalk checks each number
 * read against its cap and keeps a running total of text bytes, turning out-of-range data into
 * InvalidDataException. WalkHeader ends with the frame count, and CodeTicks needs the finished
 * frame table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Celeste.Mod.ClimbTrials.Replays.Codec;

internal static class HeaderCoding
{
    public const int MaxFrames = 216_000;
    public const int MaxTextLength = 128;
    public const int MaxModules = 4096;
    /// <summary>
    /// A string of 128 characters that all lie in the Basic Multilingual Plane needs at most 128 ×
    /// 3 = 384 UTF-8 bytes.
    /// </summary>
    private const int MaxTextBytes = MaxTextLength * 3;
    /// <summary>
    /// This value also caps the settings fields and the pause row kinds, not only the animation
    /// count.
    /// </summary>
    public const int MaxAnimations = 255;
    public const int ButtonCount = 15;

    // The most the header's texts coded through CodeText may hold in total.
    private const int MaxHeaderTextBytes = 64 * 1024;

    public const int MaxPauseRows = 64;

    // The pause menus' share of the budget, per frame.
    private const int PauseBytesPerFrame = 16;

    public const int TrialHashBytes = 8;

    // A numbered version has two to four parts.
    private const int MaxVersionParts = 4;

    /// <summary>
    /// Allows two to four dot-separated parts of at most six digits, with no leading zeros, so each
    /// part fits a uint and its ToString gives back the same text.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex NumberedVersionForm = new(
        @"^(0|[1-9][0-9]{0,5})(\.(0|[1-9][0-9]{0,5})){1,3}\z");
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    // How far past the updated frames the ticks may extend before they are
    // coded whole.
    private const int MaxExtraFrames = 1_000_000;
    public const long TicksPerFrame = 170_000L;

    /// <summary>
    /// Compared bit for bit, so a delta time that differs from this only in its last bit is coded
    /// in full.
    /// </summary>
    private const float RawDeltaTime = 0.0166667f;

    /// <summary>
    /// When decoding, given and givenFrameCount are null. maxFrames caps the frame count, the pause
    /// menu count and the pause byte budget.
    /// </summary>
    public static CodecHeader WalkHeader(Coder coder, CodecHeader given, int? givenFrameCount, int maxFrames, out int frameCount)
    {
        HeaderWalk walk = new(coder);
        CodecHeader header = new();
        header.TrialId = walk.CodeText(HeaderField.TrialId, given?.TrialId);
        header.TrialHash = walk.CodeBytes(HeaderField.TrialHash, given?.TrialHash, TrialHashBytes);
        // CodeBytes only caps the length at eight, so decoding also rejects a hash shorter than
        // that.
        if (walk.Decoding && header.TrialHash.Length != TrialHashBytes)
            throw new InvalidDataException($"the trial hash has {header.TrialHash.Length} bytes");

        int moduleCount = walk.CodeCount(HeaderField.ModuleCount, given?.Modules.Count, MaxModules);
        for (int i = 0; i < moduleCount; i++)
        {
            string name = walk.CodeText(HeaderField.ModuleName, given?.Modules[i].Name);
            string version = CodeModuleVersion(walk, given?.Modules[i].Version);
            header.Modules.Add(new CodecModule(name, version));
        }

        header.Language = walk.CodeText(HeaderField.Language, given?.Language);
        // A negative setting wraps to a large unsigned number when cast, so it fails the 255 cap
        // and throws even when encoding.
        header.GrabMode = walk.CodeCount(HeaderField.GrabMode, given?.GrabMode, MaxAnimations);
        header.CrouchDashMode = walk.CodeCount(HeaderField.CrouchDashMode, given?.CrouchDashMode, MaxAnimations);
        header.ScreenShake = walk.CodeCount(HeaderField.ScreenShake, given?.ScreenShake, MaxAnimations);
        header.DebugCauses = walk.CodeCount(HeaderField.DebugCauses, given?.DebugCauses, MaxAnimations);
        header.IntroType = walk.CodeCount(HeaderField.IntroType, given?.IntroType, MaxAnimations);

        // SameBits rather than == keeps the flag exact: 0.0f and -0.0f compare equal with == but
        // differ in their bits, and a NaN never equals itself with ==.
        bool rawTimesDerived = given is not null
            && SameBits(given.RawTimeActive, given.TimeActive)
            && SameBits(given.RawDeltaTime, RawDeltaTime);
        // When decoding, the false computed above is only a placeholder, and the flag that is read
        // decides.
        rawTimesDerived = walk.CodeFlag(HeaderField.RawTimesDerived, rawTimesDerived);
        header.TimeActive = walk.CodeFloat(HeaderField.TimeActive, given?.TimeActive);
        // A set flag saves coding two floats, and decoding rebuilds them from TimeActive and the
        // constant.
        if (rawTimesDerived)
        {
            header.RawTimeActive = header.TimeActive;
            header.RawDeltaTime = RawDeltaTime;
        }
        else
        {
            header.RawTimeActive = walk.CodeFloat(HeaderField.RawTimeActive, given?.RawTimeActive);
            header.RawDeltaTime = walk.CodeFloat(HeaderField.RawDeltaTime, given?.RawDeltaTime);
        }

        // Seeds are coded as signed values with no cap, so any int round-trips.
        header.LoadSeed = walk.CodeSigned(HeaderField.LoadSeed, given?.LoadSeed);
        header.RunSeed = walk.CodeSigned(HeaderField.RunSeed, given?.RunSeed);

        int buttonCount = walk.CodeCount(HeaderField.ButtonCount, given?.Buttons.Count, ButtonCount);
        // The count's cap only stops more than fifteen buttons, so decoding also rejects fewer.
        if (walk.Decoding && buttonCount != ButtonCount)
            throw new InvalidDataException($"the header has {buttonCount} buttons, not {ButtonCount}");
        for (int i = 0; i < buttonCount; i++)
        {
            CodecButton button = given?.Buttons[i];
            float buffer = walk.CodeFloat(HeaderField.ButtonBuffer, button?.Buffer);
            float repeat = walk.CodeFloat(HeaderField.ButtonRepeat, button?.Repeat);
            bool repeating = walk.CodeFlag(HeaderField.ButtonRepeating, button?.Repeating);
            header.Buttons.Add(new CodecButton(buffer, repeat, repeating));
        }

        header.AchievedAtUtcTicks = walk.CodeLong(HeaderField.AchievedAt, given?.AchievedAtUtcTicks);
        // The int.MaxValue cap rejects negatives: -1 casts to 4294967295, which is over
        // 2147483647.
        header.WallMilliseconds = walk.CodeCount(HeaderField.WallMilliseconds, given?.WallMilliseconds, int.MaxValue);

        // Capped so that the extra names and the built-in names together stay within 255.
        int animationCount = walk.CodeCount(HeaderField.AnimationCount, given?.ExtraAnimations.Count,
            MaxAnimations - PlayerAnimations.Names.Length);
        for (int i = 0; i < animationCount; i++)
            header.ExtraAnimations.Add(walk.CodeText(HeaderField.AnimationName, given?.ExtraAnimations[i]));

        header.PauseMenus = CodePauseMenus(walk, given?.PauseMenus, maxFrames);
        // The frame count comes last in the header, so the frame table can be sized from it.
        frameCount = walk.CodeCount(HeaderField.FrameCount, givenFrameCount, maxFrames);
        return header;
    }

    // The pause menus share one byte budget: a count and a selection per
    // menu, one per row, and every label's bytes.
    private static List<CodecPauseMenu> CodePauseMenus(HeaderWalk walk, List<CodecPauseMenu> given, int maxFrames)
    {
        int menuCount = walk.CodeCount(HeaderField.PauseMenuCount, given?.Count, maxFrames);
        // The product is taken as a long before clamping; with 216,000 frames the budget is
        // 216,000 × 16 = 3,456,000 bytes.
        int budget = (int)Math.Min(maxFrames * (long)PauseBytesPerFrame, int.MaxValue);
        List<CodecPauseMenu> menus = new(menuCount);
        for (int i = 0; i < menuCount; i++)
        {
            CodecPauseMenu menu = given?[i];
            int rowCount = walk.CodeCount(HeaderField.PauseRowCount, menu?.Rows.Count, MaxPauseRows);
            // One past the selected row, so that -1 codes as 0.
            int selected = walk.CodeCount(HeaderField.PauseSelectedRow, menu?.SelectedRow + 1, rowCount);
            // The count and selection take one byte and each row takes one, charged before the
            // labels.
            budget -= 1 + rowCount;
            List<CodecPauseRow> rows = new(rowCount);
            for (int r = 0; r < rowCount; r++)
            {
                CodecPauseRow row = menu?.Rows[r];
                int kind = walk.CodeCount(HeaderField.PauseRowKind, row?.Kind, MaxAnimations);
                bool hoverable = walk.CodeFlag(HeaderField.PauseRowHoverable, row?.Hoverable);
                // Labels use the capped overload, so they are charged to this budget and not to
                // the header's text total. With 10 bytes left, a 12-byte label fails the length
                // cap and throws.
                string label = walk.CodeText(HeaderField.PauseRowLabel, row?.Label,
                    Math.Clamp(budget, 0, MaxTextBytes), out int labelBytes);
                budget -= labelBytes;
                rows.Add(new CodecPauseRow(kind, hoverable, label));
            }
            // Checked once per menu, which also catches a budget driven negative by the row charge
            // alone, when every label was capped at zero.
            if (budget < 0)
                throw new InvalidDataException("the pause menus are too long");
            // Undoes the +1, so a coded 0 gives back -1.
            menus.Add(new CodecPauseMenu(selected - 1, rows));
        }
        return menus;
    }

    // A numbered version codes its count of parts and each part; any other
    // version codes a zero count and then its text.
    private static string CodeModuleVersion(HeaderWalk walk, string version)
    {
        // A null version skips the pattern and goes the text route, where encoding throws
        // ArgumentNullException.
        string[] parts = version is not null && NumberedVersionForm.IsMatch(version) ? version.Split('.') : null;
        // Zero marks a text version, and numbered versions always have at least two parts.
        // "1.2.10" codes 3, then 1, 2 and 10; "1.02" codes 0 and then its text.
        int partCount = walk.CodeCount(HeaderField.ModuleVersionParts, parts?.Length ?? 0, MaxVersionParts);
        if (partCount == 0)
            return walk.CodeText(HeaderField.ModuleVersion, version);
        string[] coded = new string[partCount];
        for (int i = 0; i < partCount; i++)
        {
            uint? part = parts is null ? null : uint.Parse(parts[i]);
            // The pattern forbids leading zeros, so the decoded text matches the encoded text
            // exactly.
            coded[i] = walk.CodeNumber(HeaderField.ModuleVersionPart, part).ToString();
        }
        return string.Join('.', coded);
    }

    private static bool SameBits(float a, float b) =>
        BitConverter.SingleToUInt32Bits(a) == BitConverter.SingleToUInt32Bits(b);

    // Ticks that are a whole number of frames past the frames that updated
    // the level code only that difference; any others are coded whole.
    public static long CodeTicks(Coder coder, FrameTable table, long? ticks)
    {
        HeaderWalk walk = new(coder);
        int updatedFrames = 0;
        // Both directions count over the same finished table, so they agree on updatedFrames.
        for (int frame = 0; frame < table.FrameCount; frame++)
        {
            if (table.LevelUpdated(frame))
                updatedFrames++;
        }
        // With 100 updated frames, ticks of 17,170,000 are 101 whole frames, which gives one extra
        // frame. Ticks that are not a multiple of TicksPerFrame, or that fall short of the updated
        // frames, give -1.
        long extraFrames = ticks is long value && value % TicksPerFrame == 0
            ? value / TicksPerFrame - updatedFrames
            : -1;
        // Zero is kept for ticks coded whole, so an extra count of 0 to 999,999 codes as 1 to
        // 1,000,000. When decoding, ticks is null and this 0 is only a placeholder.
        int extraCode = extraFrames >= 0 && extraFrames < MaxExtraFrames ? (int)extraFrames + 1 : 0;
        int coded = walk.CodeCount(HeaderField.ExtraFrames, extraCode, MaxExtraFrames);
        if (coded == 0)
            return walk.CodeLong(HeaderField.Ticks, ticks);
        // Decoding the example: (100 + 2 - 1) × 170,000 = 17,170,000.
        return ((long)updatedFrames + coded - 1) * TicksPerFrame;
    }

    /// <summary>
    /// A single walk covers a whole header, so headerTextByteCount totals every text coded through
    /// the two-argument CodeText in that header.
    /// </summary>
    private sealed class HeaderWalk(Coder coder)
    {
        // The bytes of the texts coded through CodeText(field, value) so far.
        private int headerTextByteCount;

        public bool Decoding => coder.Decoding;

        public uint CodeNumber(HeaderField field, uint? value, uint max = uint.MaxValue)
        {
            // Each field gets its own context, and the value ?? 0 is only a placeholder when
            // decoding.
            uint result = coder.CodeNumber(Coder.Extend((uint)ContextKind.HeaderNumber, (int)field), value ?? 0);
            // The cap is checked on the returned value in both directions, so encoding an
            // out-of-range value throws the same InvalidDataException that decoding would.
            if (result > max)
                throw new InvalidDataException($"the header's {field} is over {max}");
            return result;
        }

        /// <summary>
        /// A negative int wraps through the uint cast and then fails any cap up to int.MaxValue.
        /// </summary>
        public int CodeCount(HeaderField field, int? value, int max) =>
            (int)CodeNumber(field, (uint?)value, (uint)max);

        // Signed values share the number code through a cast: the same bit
        // pattern written and read, so -1 stays -1.
        public int CodeSigned(HeaderField field, int? value) =>
            (int)CodeNumber(field, (uint?)value);

        /// <summary>
        /// A null value codes as 0, and a decoded value of 2 or more fails the cap of 1.
        /// </summary>
        public bool CodeFlag(HeaderField field, bool? value) =>
            CodeNumber(field, value == true ? 1u : 0u, 1) == 1;

        // A float's value as its bits.
        public float CodeFloat(HeaderField field, float? value)
        {
            // Going through the bits keeps -0.0f and NaN payloads exactly as given.
            uint? bits = value is null ? null : BitConverter.SingleToUInt32Bits(value.Value);
            return BitConverter.UInt32BitsToSingle(CodeNumber(field, bits));
        }

        // The low 32 bits through the field's number code, the high 32
        // through a context of their own.
        public long CodeLong(HeaderField field, long? value)
        {
            // A value of -1 gives a low half of 0xFFFFFFFF in the field's context and a high half
            // of 0xFFFFFFFF in its own, which rejoin to -1.
            ulong bits = (ulong)(value ?? 0);
            ulong low = CodeNumber(field, (uint)bits);
            uint high = Coder.Extend((uint)ContextKind.HeaderHighHalf, (int)field);
            return (long)coder.CodeNumber(high, (uint)(bits >> 32)) << 32 | (long)low;
        }

        // A count, then each byte with the byte before it as context.
        public byte[] CodeBytes(HeaderField field, byte[] value, int maxLength)
        {
            // When encoding, a value is required; when decoding, value is null and each byte
            // written below is a placeholder 0.
            if (!coder.Decoding) ArgumentNullException.ThrowIfNull(value, field.ToString());
            int count = CodeCount(field, value?.Length, maxLength);
            uint predictor = Coder.Extend((uint)ContextKind.HeaderByte, (int)field);
            byte[] bytes = new byte[count];
            byte before = 0;
            for (int i = 0; i < count; i++)
            {
                byte actual = value is null ? (byte)0 : value[i];
                // Each byte's context is the field's byte context extended by the byte coded
                // before it, starting from 0, so the decoder can rebuild the same chain.
                bytes[i] = coder.CodeByte(Coder.Extend(predictor, before), actual);
                before = bytes[i];
            }
            return bytes;
        }

        // Texts coded this way count toward the header's total.
        public string CodeText(HeaderField field, string value)
        {
            string text = CodeText(field, value, MaxTextBytes, out int byteCount);
            // This includes module names, text versions and animation names; the total is 65,536
            // bytes.
            headerTextByteCount += byteCount;
            if (headerTextByteCount > MaxHeaderTextBytes)
                throw new InvalidDataException($"the header's texts are longer than {MaxHeaderTextBytes} bytes");
            return text;
        }

        // The length in UTF-8 bytes rather than characters, bounded by
        // maxBytes.
        public string CodeText(HeaderField field, string value, int maxBytes, out int byteCount)
        {
            if (!coder.Decoding) ArgumentNullException.ThrowIfNull(value, field.ToString());
            // The length check below applies to UTF-8 bytes, so 128 three-byte characters (384
            // bytes) pass.
            byte[] bytes = value is null ? null : Encoding.UTF8.GetBytes(value);
            bytes = CodeBytes(field, bytes, maxBytes);
            // Reported so that the pause menus can charge labels to their own budget.
            byteCount = bytes.Length;
            string result = value;
            if (coder.Decoding)
            {
                try
                {
                    // The strict decoder: U+FFFD would normalize what was
                    // coded.
                    result = StrictUtf8.GetString(bytes);
                }
                catch (DecoderFallbackException)
                {
                    throw new InvalidDataException($"the header's {field} is not valid UTF-8");
                }
            }
            // Also checked in characters: 200 ASCII characters fit in 384 bytes but fail here.
            if (result.Length > MaxTextLength)
                throw new InvalidDataException($"the header's {field} is longer than {MaxTextLength} characters");
            return result;
        }
    }

    /// <summary>
    /// The numbers pick each field's context, so reordering or inserting members changes them, and
    /// data coded earlier would no longer decode the same.
    /// </summary>
    private enum HeaderField
    {
        TrialId = 1,
        TrialHash,
        ModuleCount,
        ModuleName,
        ModuleVersionParts,
        ModuleVersionPart,
        ModuleVersion,
        Language,
        GrabMode,
        CrouchDashMode,
        ScreenShake,
        DebugCauses,
        IntroType,
        RawTimesDerived,
        TimeActive,
        RawTimeActive,
        RawDeltaTime,
        LoadSeed,
        RunSeed,
        ButtonCount,
        ButtonBuffer,
        ButtonRepeat,
        ButtonRepeating,
        AchievedAt,
        WallMilliseconds,
        AnimationCount,
        AnimationName,
        PauseMenuCount,
        PauseRowCount,
        PauseSelectedRow,
        PauseRowKind,
        PauseRowHoverable,
        PauseRowLabel,
        FrameCount,
        ExtraFrames,
        Ticks,
    }
}
