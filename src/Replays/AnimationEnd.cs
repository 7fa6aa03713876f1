/*
 * Three ways an animation's end is handled, numbered from zero.
 */
namespace Celeste.Mod.ClimbTrials.Replays;

public enum AnimationEnd
{
    Loop = 0,
    Stop = 1,
    PlayNext = 2,
}
