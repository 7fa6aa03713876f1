/*
 * Flags for console use, save-state use and an enabled speedrun tool, combined in one value.
 */
using System;

namespace Celeste.Mod.ClimbTrials.Replays;

[Flags]
public enum DebugCause
{
    None = 0,
    ConsoleUsed = 1 << 0,
    SaveStateUsed = 1 << 1,
    SpeedrunToolEnabled = 1 << 2,
}
