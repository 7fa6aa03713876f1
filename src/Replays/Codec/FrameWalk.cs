#nullable enable
using System;
using System.IO;

namespace Celeste.Mod.ClimbTrials.Replays.Codec;

/// <summary>
/// Codes a replay one frame at a time.
/// </summary>
/// <param name="Coder">The <see cref="Coder"/> to use.</param>
/// <param name="Table">A <see cref="FrameTable"/> to use when coding; the coded values are written to it.</param>
/// <param name="Source">The <see cref="FrameTable"/> to take original replay data from, if any.<br/>
/// When this is <see langword="null"/>, the replay data is decoded into <paramref name="Table"/>.</param>
sealed class FrameWalk(Coder Coder, FrameTable Table, FrameTable? Source)
{
    /// <summary>
    /// Per-field state that predictions and MissAge read; it is advanced once per frame, after
    /// every field is coded.
    /// </summary>
    readonly Trackers trackers = new Trackers(Fields.InCodingOrder.Length);
    readonly GroupFlags groupFlags = new GroupFlags();

    /// <summary>
    /// Runs the walk, encoding the contents of <see cref="Source"/> if it is not <see langword="null"/>, and decoding into <see cref="Table"/> otherwise.
    /// </summary>
    public void Run()
    {
        // misses[i] is true where field i's prediction failed on the current frame. Every entry is
        // rewritten each frame before Advance reads it.
        bool[] misses = new bool[Fields.InCodingOrder.Length];
        for (int frame = 0; frame < Table.FrameCount; ++frame)
        {
            bool levelUpdated = Table.LevelUpdated(frame - 1);
            // When encoding, this runs before anything is coded, because the group flags need the
            // missed groups first. When decoding, 0 is passed and the flags come from the coder.
            int missed = Source is null ? 0 : FindMissedGroups(frame);
            // Group flags are coded ahead of the fields, so that both sides know which groups need
            // no field coding on this frame.
            groupFlags.Code(Coder, Table, frame, levelUpdated, missed);

            int missedSoFar = 0;
            for (int i = 0; i < misses.Length; ++i)
            {
                Field field = Fields.InCodingOrder[i];
                int group = Fields.GroupOfField[i];
                // Fields without a group are coded as position coordinates. They are always coded,
                // whatever the group flags say.
                if (group == Fields.NoGroup)
                {
                    // For example, a level update with HitBits 0b101 gives 1 + 2 * 5 = 11.
                    int frameParts = (levelUpdated ? 1 : 0) + 2 * groupFlags.HitBits;
                    misses[i] = CodeCoordinate(frame, i, frameParts);
                }
                else if (groupFlags.GroupHits[group])
                {
                    // The whole group was flagged as predicted, so the value is set without
                    // coding. Later predictions on this frame can then read it.
                    Table.Set(field.Column, frame, field.Axis, PredictionOf(field, frame));
                    misses[i] = false;
                }
                else
                {
                    // Whether an earlier field of this group already missed on this frame. With
                    // one bit per group, group indices must stay below 32.
                    bool missedEarlier = (missedSoFar & (1 << group)) != 0;
                    int frameParts = (levelUpdated ? 1 : 0) + (missedEarlier ? 2 : 0);
                    misses[i] = CodeValue(frame, i, frameParts);
                    if (misses[i])
                    {
                        missedSoFar |= 1 << group;
                    }
                }
            }
            // Trackers advance only after every field of the frame is in the table, so predictions
            // within a frame see the trackers as they were before it.
            trackers.Advance(Table, frame, misses);
        }
    }

    /// <summary>
    /// Tells which groups aren't predictable from earlier frames, one bit per group.<br/>
    /// As a side-effect, copies the values of the frame from <see cref="Source"/> to <see cref="Table"/>, then calls <see cref="FrameTable.ClearFrame"/> for the frame.
    /// </summary>
    /// <param name="frame">The frame in question.</param>
    int FindMissedGroups(int frame)
    {
        int missedGroups = 0;
        for (int i = 0; i < Fields.InCodingOrder.Length; ++i)
        {
            Field field = Fields.InCodingOrder[i];
            int group = Fields.GroupOfField[i];
            uint original = Source!.Get(field.Column, frame, field.Axis);
            // The prediction is taken before this field's original is copied in, with only earlier
            // fields in coding order copied, as when decoding. Fields without a group never mark a
            // group as missed.
            if (group != Fields.NoGroup && original != PredictionOf(field, frame))
            {
                missedGroups |= 1 << group;
            }
            Table.Set(field.Column, frame, field.Axis, original);
        }
        // Clearing comes after every prediction has used the copied values. Coding then writes the
        // frame again, field by field.
        Table.ClearFrame(frame);
        return missedGroups;
    }

    /// <summary>
    /// The prediction of a field for a frame, cut to the size of the field's column.
    /// </summary>
    uint PredictionOf(Field field, int frame) => Cut(field.Predict(Table, frame, trackers), FrameTable.ValueBytesOf(field.Column));

    /// <summary>
    /// Codes a field using its prediction and writes the coded value to <see cref="FrameWalk.Table"/>.<br />
    /// When <see cref="FrameWalk.Source"/> is <see langword="null"/>, the value is taken from the coder instead.
    /// </summary>
    /// <param name="frame">The frame in question.</param>
    /// <param name="fieldIndex">The field's index in <see cref="Fields.InCodingOrder"/>.</param>
    /// <param name="frameParts">Part of the context that stays constant for all fields on a frame.</param>
    /// <returns>Whether the prediction failed.</returns>
    bool CodeValue(int frame, int fieldIndex, int frameParts)
    {
        Field field = Fields.InCodingOrder[fieldIndex];
        uint prediction = PredictionOf(field, frame);
        uint previous = Table.Get(field.Column, frame - 1, field.Axis);
        uint valueContext = Fields.ValueContextOf(Table, frame, fieldIndex, prediction);
        int missAge = trackers.MissAge(fieldIndex, frame);
        // The hit context also tells whether the prediction differs from the previous frame's
        // value, which decides the coding path below.
        uint hitContext = Fields.HitContextOf(valueContext, missAge, prediction != previous, frameParts);

        uint value = Source is null ? 0 : Source.Get(field.Column, frame, field.Axis);

        // Code the difference between the field and the prediction
        uint codedValue;
        // Here prediction and repeat coincide, so a single number is coded with the hit context on
        // its first bit. A difference of 0 is a hit.
        if (prediction == previous)
        {
            codedValue = CodeDifference(valueContext, hitContext, value, prediction, field);
        }
        else
        {
            // If the previous frame has a different value, code whether the value repeated or changed
            if (Coder.CodeBit(hitContext, value != prediction ? 1 : 0) == 0)
            {
                // the value followed the prediction
                codedValue = prediction;
            }
            else if (Coder.CodeBit(Fields.RepeatContextOf(hitContext), value == previous ? 1 : 0) == 1)
            {
                // the value repeated the value from the previous frame
                codedValue = previous;
            }
            else
            {
                // Code the difference from the prediction
                codedValue = CodeDifference(valueContext, valueContext, value, prediction, field);
            }
        }

        Table.Set(field.Column, frame, field.Axis, codedValue);
        // A repeat of the previous frame's value also counts as a miss when it differs from the
        // prediction.
        return codedValue != prediction;
    }

    /// <summary>
    /// Codes a numeric field using its prediction, accounting for the field's size and kind.
    /// </summary>
    /// <param name="valueContext">A context value for coding the value itself, generally <see cref="Fields.ValueContextOf"/>.</param>
    /// <param name="firstBitContext">A context value for the first written bit.</param>
    /// <param name="value">The field value from <see cref="FrameWalk.Source"/>, if any.</param>
    /// <param name="prediction">The field's prediction.</param>
    /// <param name="field">The field to check the size and kind for.</param>
    /// <returns>The decoded value.</returns>
    uint CodeDifference(uint valueContext, uint firstBitContext, uint value, uint prediction, Field field)
    {
        int valueBytes = FrameTable.ValueBytesOf(field.Column);
        // Flag fields code the XOR, so each changed bit is one set bit. Other fields code the
        // signed difference wrapped to the field's width, zigzag-mapped: value 0x02 against
        // prediction 0xFE in one byte gives +4, coded as 8.
        uint difference = DifferenceOf(field.Kind, value, prediction, valueBytes);
        uint codedDifference = Coder.CodeNumber(valueContext, difference, firstBitContext);
        // Only a decoded number can exceed this. An encoded 1-byte difference lies in -128..127
        // and maps to 0..255, and with 4 bytes the check never fails.
        if (codedDifference > MaxOf(valueBytes))
        {
            throw new InvalidDataException($"{field.Name} is out of range");
        }
        return ValueFrom(field.Kind, codedDifference, prediction, valueBytes);
    }

    /// <summary>
    /// Codes a float position coordinate using its prediction and writes the coded value to <see cref="FrameWalk.Table"/>.<br />
    /// When <see cref="FrameWalk.Source"/> is <see langword="null"/>, the value is taken from the coder instead.
    /// </summary>
    /// <param name="frame">The frame in question.</param>
    /// <param name="fieldIndex">The field's index in <see cref="Fields.InCodingOrder"/>.</param>
    /// <param name="frameParts">Part of the context that stays constant for all fields on a frame.</param>
    /// <returns>Whether the prediction failed.</returns>
    bool CodeCoordinate(int frame, int fieldIndex, int frameParts)
    {
        Field field = Fields.InCodingOrder[fieldIndex];
        uint value = Source is null ? 0 : Source.Get(Column.Position, frame, field.Axis);
        float floatValue = BitConverter.UInt32BitsToSingle(value);

        // Contexts 6 and 7 are extended by the field index, so each coordinate field adapts on its
        // own.
        uint wholeContext = Coder.Extend((uint)ContextKind.CoordinateForm, fieldIndex);
        if (Coder.CodeBit(wholeContext, Coordinates.IsWhole(floatValue) ? 1 : 0) == 0)
        {
            // the position coordinate has a fractional part
            uint floatContext = Coder.Extend((uint)ContextKind.CoordinateFloatBits, fieldIndex);
            // A fractional coordinate is stored as its raw float bits with no prediction, and it
            // always counts as a miss.
            Table.Set(Column.Position, frame, field.Axis, Coder.CodeNumber(floatContext, value));
            return true;
        }

        // the position coordinate is whole
        int prediction = (int)field.Predict(Table, frame, trackers);
        // A previous coordinate that isn't whole counts as 0.
        int previous = Coordinates.WholeCoordinate(Table, frame - 1, field.Axis).GetValueOrDefault();
        uint valueContext = Fields.ValueContextOf(Table, frame, fieldIndex, (uint)prediction);
        int missAge = trackers.MissAge(fieldIndex, frame);
        uint hitContext = Fields.HitContextOf(valueContext, missAge, prediction != previous, frameParts);

        int difference = Source is null ? 0 : (int)floatValue - prediction;
        // Zigzag mapping keeps small steps in either direction small: a difference of -3 is coded
        // as 5.
        int codedDifference = UnsignedToSigned(Coder.CodeNumber(valueContext, SignedToUnsigned(difference), hitContext));

        // The sum is taken in long so that no decoded difference can overflow int. The bound keeps
        // the whole part below 2^24 = 16,777,216, where every integer is exact as a float.
        long decodedWholePart = prediction + (long)codedDifference;
        if (long.Abs(decodedWholePart) > Coordinates.MaxWholeCoordinate)
        {
            throw new InvalidDataException($"{field.Name} is out of range");
        }
        Table.Set(Column.Position, frame, field.Axis, BitConverter.SingleToUInt32Bits((float)decodedWholePart));
        // Only the whole part is predicted, so a hit means a difference of zero.
        return codedDifference != 0;
    }

    /// <summary>
    /// The largest value that a field fits, by its size.
    /// </summary>
    /// <param name="valueBytes"><see cref="FrameTable.ValueBytesOf"/>.</param>
    static uint MaxOf(int valueBytes) => valueBytes == 4 ? uint.MaxValue : (1u << 8 * valueBytes) - 1;

    /// <summary>
    /// A value reduced modulo the size of its field.
    /// </summary>
    /// <param name="value">The value to reduce.</param>
    /// <param name="valueBytes"><see cref="FrameTable.ValueBytesOf"/>.</param>
    static uint Cut(uint value, int valueBytes) => value & MaxOf(valueBytes);

    /// <summary>
    /// The difference from <paramref name="prediction"/> to <paramref name="value"/>, interpreted as signed.
    /// </summary>
    /// <param name="valueBytes"><see cref="FrameTable.ValueBytesOf"/>.</param>
    static int SignedDifference(uint value, uint prediction, int valueBytes) => valueBytes switch
    {
        1 => (sbyte)(value - prediction),
        2 => (short)(value - prediction),
        _ => (int)(value - prediction),
    };

    /// <summary>
    /// Maps signed integers to unsigned integers so that <c>0, -1, 1, -2, 2, ...</c> become <c>0, 1, 2, 3, 4, ...</c>.
    /// </summary>
    static uint SignedToUnsigned(int value) => (uint)((value << 1) ^ (value >> 31));

    /// <summary>
    /// Inverse of <see cref="SignedToUnsigned"/>.
    /// </summary>
    static int UnsignedToSigned(uint value) => (int)(value >>> 1) ^ -(int)(value & 1);

    /// <summary>
    /// The numeric difference between two field values, by the field's size and kind, as coded.
    /// </summary>
    /// <param name="value">The new field value.</param>
    /// <param name="prediction">The prediction of the value.</param>
    static uint DifferenceOf(FieldKind kind, uint value, uint prediction, int valueBytes) => kind switch
    {
        FieldKind.Bits => Cut(value ^ prediction, valueBytes),
        _ => SignedToUnsigned(SignedDifference(value, prediction, valueBytes)),
    };

    /// <summary>
    /// The new field value given a coded difference therefrom and prediction, by the field's size and kind; inverse of <see cref="DifferenceOf"/>.
    /// </summary>
    static uint ValueFrom(FieldKind kind, uint difference, uint prediction, int valueBytes) => kind switch
    {
        FieldKind.Bits => Cut(difference ^ prediction, valueBytes),
        _ => Cut(prediction + (uint)UnsignedToSigned(difference), valueBytes),
    };
}
