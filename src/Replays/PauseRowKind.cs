/*
 * Pause menu rows as byte codes from 0 to 14; the zero value, and so the default of the type, is
 * OtherMod.
 */
namespace Celeste.Mod.ClimbTrials.Replays;

public enum PauseRowKind : byte
{
    OtherMod = 0,
    Resume = 1,
    SkipCutscene = 2,
    Retry = 3,
    Assist = 4,
    Variants = 5,
    Options = 6,
    SaveAndQuit = 7,
    RestartChapter = 8,
    ReturnToMap = 9,
    ModOptions = 10,
    RestartTrial = 11,
    ReturnToTrials = 12,
    Race = 13,
    Leaderboard = 14,
}
