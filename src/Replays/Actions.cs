/*
 * Input actions as single-bit flags in a 16-bit value, so one value holds any set of them; fifteen
 * bits are used and the top bit is free.
 */
using System;

namespace Celeste.Mod.ClimbTrials.Replays;

[Flags]
public enum Actions : ushort
{
    None = 0,
    Jump = 1 << 0,
    Dash = 1 << 1,
    Grab = 1 << 2,
    CrouchDash = 1 << 3,
    Talk = 1 << 4,
    Pause = 1 << 5,
    QuickRestart = 1 << 6,
    Esc = 1 << 7,
    MenuUp = 1 << 8,
    MenuDown = 1 << 9,
    MenuLeft = 1 << 10,
    MenuRight = 1 << 11,
    MenuConfirm = 1 << 12,
    MenuCancel = 1 << 13,
    MenuJournal = 1 << 14,
}
