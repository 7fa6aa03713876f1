/*
 * One byte of flags; the low four bits are the move flags and the high four the dash flags, one
 * per direction.
 */
using System;

namespace Celeste.Mod.ClimbTrials.Replays;

[Flags]
public enum DirectionBinds : byte
{
    None = 0,
    MoveOnlyLeft = 1 << 0,
    MoveOnlyRight = 1 << 1,
    MoveOnlyUp = 1 << 2,
    MoveOnlyDown = 1 << 3,
    DashOnlyLeft = 1 << 4,
    DashOnlyRight = 1 << 5,
    DashOnlyUp = 1 << 6,
    DashOnlyDown = 1 << 7,
}
