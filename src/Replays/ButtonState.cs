/*
 * Per-button timers and a repeat flag; as a struct it is copied on assignment.
 */
namespace Celeste.Mod.ClimbTrials.Replays;

public struct ButtonState
{
    public float Buffer;
    public float Repeat;
    public bool Repeating;
}
