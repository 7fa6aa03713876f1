#nullable enable
using System;

namespace Celeste.Mod.ClimbTrials.Replays.Codec;

/// <summary>
/// Predictions of column values that depend on the game rather than on earlier frames in the replay.
/// </summary>
static class GameRules
{
    const uint ClimbState = 1;

    /// <summary>
    /// Predictions apply a dash's direction and step this many frames after the dash starts.
    /// </summary>
    const int DashTakeDelay = 4;

    /// <summary>
    /// Per-axis step of a dash on the frame it moves: 4 when straight, and 3 on each axis when
    /// diagonal.
    /// </summary>
    const int DashStep = 4, DiagonalDashStep = 3;

    static int SignOf(float value) => value < 0 ? -1 : value > 0 ? 1 : 0;

    /// <summary>
    /// A prediction that consists of just the value from the previous frame.
    /// </summary>
    public static Predict PredictFrameBefore(Column column) =>
        (table, frame, trackers) => table.Get(column, frame - 1, 0);

    /// <summary>
    /// Each movement sign sets one bit from 0x100 to 0x800, and no movement sets none. PredictHeld
    /// XORs two frames of these, so a held bit flips only where the direction changed.
    /// </summary>
    static uint MenuButtonsOf(FrameTable table, int frame)
    {
        sbyte moveX = table.GetSigned(Column.MoveX, frame);
        sbyte moveY = table.GetSigned(Column.MoveY, frame);
        uint buttons = 0;
        if (moveY < 0)
        {
            buttons |= (uint)Actions.MenuUp;
        }
        if (moveY > 0)
        {
            buttons |= (uint)Actions.MenuDown;
        }
        if (moveX < 0)
        {
            buttons |= (uint)Actions.MenuLeft;
        }
        if (moveX > 0)
        {
            buttons |= (uint)Actions.MenuRight;
        }
        return buttons;
    }

    /// <summary>
    /// The held buttons of the previous frame, with the menu direction bits toggled where the movement changed.
    /// </summary>
    public static uint PredictHeld(FrameTable table, int frame, Trackers trackers) =>
        table.Get(Column.Held, frame - 1, 0) ^ MenuButtonsOf(table, frame - 1) ^ MenuButtonsOf(table, frame);

    /// <summary>
    /// Relies on Held of this frame already being in the table.
    /// </summary>
    public static uint PredictPressed(FrameTable table, int frame, Trackers trackers) =>
        table.Get(Column.Held, frame, 0) & ~table.Get(Column.Held, frame - 1, 0);

    public static uint PredictReleased(FrameTable table, int frame, Trackers trackers) =>
        table.Get(Column.Held, frame - 1, 0) & ~table.Get(Column.Held, frame, 0);

    /// <summary>
    /// Copies <see cref="Column.MoveY"/> of the same frame.
    /// </summary>
    public static uint PredictGliderMoveY(FrameTable table, int frame, Trackers trackers) =>
        table.Get(Column.MoveY, frame, 0);

    /// <summary>
    /// IEEE 754 single-precision bits of 1.0 and -1.0. The value 0 is +0.0.
    /// </summary>
    const uint FloatOne = 0x3f800000, FloatMinusOne = 0xbf800000;

    /// <summary>
    /// One, minus one or zero as float bits, by the sign of the movement.
    /// </summary>
    static uint UnitFloatOf(sbyte move) => move switch
    {
        < 0 => FloatMinusOne,
        > 0 => FloatOne,
        _ => 0,
    };

    /// <summary>
    /// Each axis is predicted as a unit value by sign, so a diagonal is predicted as (1, 1), not
    /// normalized.
    /// </summary>
    public static uint PredictAimX(FrameTable table, int frame, Trackers trackers) =>
        UnitFloatOf(table.GetSigned(Column.MoveX, frame));

    public static uint PredictAimY(FrameTable table, int frame, Trackers trackers) =>
        UnitFloatOf(table.GetSigned(Column.MoveY, frame));

    /// <summary>
    /// Relies on Aim of this frame already being in the table.
    /// </summary>
    public static uint PredictFeatherX(FrameTable table, int frame, Trackers trackers) =>
        table.Get(Column.Aim, frame, 0);

    public static uint PredictFeatherY(FrameTable table, int frame, Trackers trackers) =>
        table.Get(Column.Aim, frame, 1);

    public static uint PredictDashes(FrameTable table, int frame, Trackers trackers)
    {
        uint previous = table.Get(Column.Dashes, frame - 1, 0);
        // The count drops by one when a dash starts, and it never wraps below 0.
        return table.DashStarts(frame) && previous > 0 ? previous - 1 : previous;
    }

    public static uint PredictDashDir(FrameTable table, int frame, Trackers trackers)
    {
        // The direction is 0 on the start frame and is filled in DashTakeDelay frames later from
        // the previous frame's aim.
        if (table.DashStarts(frame))
        {
            return 0;
        }
        if (!table.DashStarts(frame - DashTakeDelay))
        {
            return table.Get(Column.DashDir, frame - 1, 0);
        }
        int sx = SignOf(table.GetSingle(Column.Aim, frame - 1, 0));
        int sy = SignOf(table.GetSingle(Column.Aim, frame - 1, 1));
        // Indexed by sign: aim (1, -1) gives 0 * 3 + 2 = 2, so direction 3. No aim gives 0.
        return DashDirections[(sy + 1) * 3 + sx + 1];
    }

    static readonly uint[] DashDirections =
    [
        1, 2, 3,
        4, 0, 5,
        6, 7, 8
    ];

    public static uint PredictFlags(FrameTable table, int frame, Trackers trackers)
    {
        uint value = table.Get(Column.Flags, frame - 1, 0);
        // LevelUpdated is predicted clear on the dash start frame and the two frames after it, and set
        // again on the third.
        if (table.DashStarts(frame) || table.DashStarts(frame - 1) || table.DashStarts(frame - 2))
        {
            value &= ~(uint)FrameFlags.LevelUpdated;
        }
        else if (table.DashStarts(frame - 3))
        {
            value |= (uint)FrameFlags.LevelUpdated;
        }
        // During a transition the movement update of FacingLeft is skipped, but the LevelUpdated update above
        // still applies.
        if (table.Transitioning(frame - 1))
        {
            return value;
        }

        // FacingLeft follows the previous frame's horizontal movement: set for negative, cleared for
        // positive, and kept with none.
        sbyte moveX = table.GetSigned(Column.MoveX, frame - 1);
        if (moveX < 0)
        {
            value |= (uint)FrameFlags.FacingLeft;
        }
        if (moveX > 0)
        {
            value &= ~(uint)FrameFlags.FacingLeft;
        }
        return value;
    }

    /// <summary>
    /// <see cref="Coordinates.WholeCoordinate"/> plus <see cref="Coordinates.LastStep"/> or a dash step,
    /// or 0 if the previous frame has no whole coordinate.
    /// </summary>
    static int PredictCoordinate(FrameTable table, int frame, int axis)
    {
        var previous = Coordinates.WholeCoordinate(table, frame - 1, axis);
        if (previous is null)
        {
            return 0;
        }
        // Without a level update, the position is predicted not to move.
        if (!table.LevelUpdated(frame))
        {
            return previous.Value;
        }
        if (!table.DashStarts(frame - DashTakeDelay))
        {
            return previous.Value + Coordinates.LastStep(table, frame, axis);
        }

        // with no aim, the dash goes the way the player faces
        int sx = SignOf(table.GetSingle(Column.Aim, frame - 1, 0));
        int sy = SignOf(table.GetSingle(Column.Aim, frame - 1, 1));
        if (sx == 0 && sy == 0)
        {
            sx = table.HasFlag(frame - 1, FrameFlags.FacingLeft) ? -1 : 1;
        }
        // For example, aim (1, -1) moves x by +3 and y by -3. No aim while facing left moves x by
        // -4 and y by 0.
        int step = sx != 0 && sy != 0 ? DiagonalDashStep : DashStep;
        return previous.Value + (axis == 0 ? sx : sy) * step;
    }

    /// <summary>
    /// Negative coordinates keep their bits through the uint cast, and CodeCoordinate casts them
    /// back to int.
    /// </summary>
    public static uint PredictPositionX(FrameTable table, int frame, Trackers trackers) => (uint)PredictCoordinate(table, frame, 0);

    public static uint PredictPositionY(FrameTable table, int frame, Trackers trackers) => (uint)PredictCoordinate(table, frame, 1);

    public static uint PredictScaleX(FrameTable table, int frame, Trackers trackers)
    {
        // Without a player, the scale is predicted as 0.
        if (table.Get(Column.HasPlayer, frame, 0) == 0)
        {
            return 0;
        }
        return (byte)Trackers.ToSixteenths(trackers.ExpectedScale);
    }

    /// <summary>
    /// The other scale's value, subtracted from the sum.
    /// </summary>
    public static uint PredictScaleY(FrameTable table, int frame, Trackers trackers) =>
        (byte)(ScaleSumInSixteenths - table.GetSigned(Column.ScaleX, frame));

    /// <summary>
    /// The sum of the two scales, in sixteenths.
    /// </summary>
    const int ScaleSumInSixteenths = 32;

    /// <summary>
    /// A jump shows as ScaleX turning to 10, and PredictScaleY then predicts 32 - 10 = 22.
    /// </summary>
    const int JumpScaleInSixteenths = 10;

    const float ClimbJumpStamina = 27.5f;

    public static uint PredictStamina(FrameTable table, int frame, Trackers trackers)
    {
        uint value = table.Get(Column.Stamina, frame - 1, 0);
        float floatValue = BitConverter.UInt32BitsToSingle(value);
        // A NaN or infinite stamina is carried over bit for bit.
        if (!float.IsFinite(floatValue))
        {
            return value;
        }

        // the jump itself subtracts a bit of stamina, but only when holding the 'climb' button
        if (Jumped(table, frame) && (table.Get(Column.Held, frame - 1, 0) & (uint)Actions.Grab) != 0)
        {
            return BitConverter.SingleToUInt32Bits(floatValue - ClimbJumpStamina);
        }

        // while climbing, the stamina keeps dropping by as much as on the previous frame
        if (!(table.Get(Column.State, frame, 0) == ClimbState && table.Get(Column.State, frame - 1, 0) == ClimbState))
        {
            return value;
        }
        // While the stamina falls, it is extrapolated linearly: 90 after 100 predicts 80. A steady
        // or rising value is predicted unchanged.
        float previous = table.GetSingle(Column.Stamina, frame - 2, 0);
        if (!float.IsFinite(previous) || floatValue >= previous)
        {
            return value;
        }
        return BitConverter.SingleToUInt32Bits(floatValue + (floatValue - previous));
    }

    /// <summary>
    /// Whether the horizontal scale turned to the jump scale on this frame.
    /// </summary>
    static bool Jumped(FrameTable table, int frame) =>
        frame >= 1 && table.GetSigned(Column.ScaleX, frame) == JumpScaleInSixteenths && table.GetSigned(Column.ScaleX, frame - 1) != JumpScaleInSixteenths;

    /// <summary>
    /// The expected animation, or a fresh 'dash' or 'duck' animation (by the vertical movement of the previous frame) where a dash starts and the expected one differs.
    /// </summary>
    static Animation AnimationAt(FrameTable table, int frame, Trackers trackers)
    {
        Animation expected = trackers.ExpectedAnimation;
        if (!table.DashStarts(frame))
        {
            return expected;
        }
        // A dash start predicts 'duck' if the previous frame's vertical movement was 1, and 'dash'
        // otherwise. A matching expected id keeps its frame; any other id starts over at frame 0.
        uint id = table.GetSigned(Column.MoveY, frame - 1) == 1 ? DuckId : DashId;
        return id == expected.Id ? expected : new Animation(id, 0, 0);
    }

    static readonly uint DashId = (uint)PlayerAnimations.IdOf("dash"), DuckId = (uint)PlayerAnimations.IdOf("duck");

    public static uint PredictAnimId(FrameTable table, int frame, Trackers trackers) => AnimationAt(table, frame, trackers).Id;

    public static uint PredictAnimFrame(FrameTable table, int frame, Trackers trackers)
    {
        Animation expected = AnimationAt(table, frame, trackers);
        // An AnimId other than the predicted one predicts frame 0, so AnimId of this frame must be
        // in the table first.
        return table.Get(Column.AnimId, frame, 0) == expected.Id ? expected.AnimationFrame : 0;
    }
}
