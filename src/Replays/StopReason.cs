/*
 * Four stop reasons; None, at zero, is the default value.
 */
namespace Celeste.Mod.ClimbTrials.Replays;

public enum StopReason
{
    None = 0,
    Limit = 1,
    Reload = 2,
    State = 3,
}
