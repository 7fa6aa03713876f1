/*
 * Four replay states; Idle, at zero, is the default value.
 */
namespace Celeste.Mod.ClimbTrials.Replays;

public enum ReplayState
{
    Idle = 0,
    Playing = 1,
    Paused = 2,
    Finished = 3,
}
