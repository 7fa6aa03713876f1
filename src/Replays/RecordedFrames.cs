using System;
using System.Collections.Generic;
using Celeste.Mod.ClimbTrials.Replays.Codec;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.ClimbTrials.Replays;

/// <summary>
/// The column mapping between <see cref="InputFrame"/> lists and <see cref="FrameTable"/>.
/// </summary>
internal static class RecordedFrames
{
    /// <summary>
    /// Captures a frame list as the columns it reads as.
    /// </summary>
    /// <param name="frames">The frames a recording holds.</param>
    /// <returns>One row apiece, in the mapping's columns.</returns>
    public static FrameTable ToFrameTable(List<InputFrame> frames)
    {
        // Every column gets one row per frame; an empty list gives a table with no rows.
        FrameTable table = new FrameTable(frames.Count);
        for (int frame = 0; frame < frames.Count; frame++)
        {
            InputFrame input = frames[frame];

            // Only the low 16 bits of each action set are kept; an action above them is lost.
            table.Set(Column.Held, frame, 0, (ushort)input.Held);
            table.Set(Column.Pressed, frame, 0, (ushort)input.Pressed);
            table.Set(Column.Released, frame, 0, (ushort)input.Released);
            table.Set(Column.GrabToggle, frame, 0, input.GrabToggle ? 1u : 0u);
            table.Set(Column.HasPlayer, frame, 0, input.HasPlayer ? 1u : 0u);
            // Signed values go in as their low byte, so -1 is stored as 255; FromFrameTable reads
            // these columns back through GetSigned.
            table.Set(Column.MoveX, frame, 0, (byte)input.MoveX);
            table.Set(Column.MoveY, frame, 0, (byte)input.MoveY);

            // Component 0 holds X and component 1 holds Y; every scalar column uses component 0
            // only.
            SetVector(table, Column.Aim, frame, input.Aim);

            SetVector(table, Column.Feather, frame, input.Feather);

            table.Set(Column.GliderMoveY, frame, 0, (byte)input.GliderMoveY);
            table.Set(Column.Binds, frame, 0, (byte)input.Binds);

            SetVector(table, Column.Position, frame, input.Position);

            table.Set(Column.State, frame, 0, (uint)input.State);
            table.Set(Column.Dashes, frame, 0, (uint)input.Dashes);
            table.Set(Column.DashDir, frame, 0, input.DashDir);
            // Stored as its raw float bits, not a rounded number, so the column loses no
            // precision.
            table.Set(Column.Stamina, frame, 0, BitConverter.SingleToUInt32Bits(input.Stamina));

            table.Set(Column.AnimId, frame, 0, input.AnimId);
            table.Set(Column.AnimFrame, frame, 0, input.AnimFrame);
            table.Set(Column.ScaleX, frame, 0, (byte)input.ScaleX);
            table.Set(Column.ScaleY, frame, 0, (byte)input.ScaleY);

            // Only the low 8 bits of the flags are kept.
            table.Set(Column.Flags, frame, 0, (byte)input.Flags);
        }
        return table;
    }

    /// <summary>
    /// Reassembles one frame list from the columns one was captured in.
    /// </summary>
    /// <param name="table">The frames, column by column.</param>
    /// <returns>One frame per row.</returns>
    public static List<InputFrame> FromFrameTable(FrameTable table)
    {
        List<InputFrame> frames = new List<InputFrame>(table.FrameCount);
        for (int frame = 0; frame < table.FrameCount; frame++)
        {
            // Each field reads the column and component ToFrameTable wrote; a column added there
            // needs its read here too.
            frames.Add(new InputFrame
            {
                Held = (Actions)table.Get(Column.Held, frame, 0),
                Pressed = (Actions)table.Get(Column.Pressed, frame, 0),
                Released = (Actions)table.Get(Column.Released, frame, 0),
                GrabToggle = table.Get(Column.GrabToggle, frame, 0) != 0,
                HasPlayer = table.Get(Column.HasPlayer, frame, 0) != 0,
                MoveX = table.GetSigned(Column.MoveX, frame),
                MoveY = table.GetSigned(Column.MoveY, frame),
                Aim = GetVector(table, Column.Aim, frame),
                Feather = GetVector(table, Column.Feather, frame),
                GliderMoveY = table.GetSigned(Column.GliderMoveY, frame),
                Binds = (DirectionBinds)table.Get(Column.Binds, frame, 0),
                Position = GetVector(table, Column.Position, frame),
                State = (int)table.Get(Column.State, frame, 0),
                Dashes = (int)table.Get(Column.Dashes, frame, 0),
                DashDir = (byte)table.Get(Column.DashDir, frame, 0),
                Stamina = table.GetSingle(Column.Stamina, frame, 0),
                AnimId = (byte)table.Get(Column.AnimId, frame, 0),
                AnimFrame = (byte)table.Get(Column.AnimFrame, frame, 0),
                ScaleX = table.GetSigned(Column.ScaleX, frame),
                ScaleY = table.GetSigned(Column.ScaleY, frame),
                Flags = (FrameFlags)table.Get(Column.Flags, frame, 0),
            });
        }
        return frames;
    }

    /// <summary>
    /// Captures a vector into one column's two components.
    /// </summary>
    private static void SetVector(FrameTable table, Column column, int frame, Vector2 vector)
    {
        // Bit patterns, not converted numbers, so neither component is rounded.
        table.Set(column, frame, 0, BitConverter.SingleToUInt32Bits(vector.X));
        table.Set(column, frame, 1, BitConverter.SingleToUInt32Bits(vector.Y));
    }

    /// <summary>
    /// Reads one column's two components as the vector they hold.
    /// </summary>
    /// <param name="table">The columns.</param>
    /// <param name="column">The column holding the vector.</param>
    /// <param name="frame">The frame the read is about.</param>
    /// <returns>The vector.</returns>
    private static Vector2 GetVector(FrameTable table, Column column, int frame)
    {
        return new Vector2(table.GetSingle(column, frame, 0), table.GetSingle(column, frame, 1));
    }
}
