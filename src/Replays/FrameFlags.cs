/*
 * Per-frame state bits in one byte, of which four are used.
 */
using System;

namespace Celeste.Mod.ClimbTrials.Replays;

[Flags]
public enum FrameFlags : byte
{
    None = 0,
    FacingLeft = 1 << 0,
    LevelUpdated = 1 << 1,
    Paused = 1 << 2,
    Transitioning = 1 << 3,
}
