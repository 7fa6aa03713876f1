/*
 * Four attempt states; Idle, at zero, is the default value.
 */
namespace Celeste.Mod.ClimbTrials.Runs;

public enum AttemptState
{
    Idle = 0,
    Countdown = 1,
    Running = 2,
    Finished = 3,
}
