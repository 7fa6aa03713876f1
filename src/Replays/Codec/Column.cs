/*
 * Indexes of the recorded frame columns, numbered 0 to 20 with no gaps, so all twenty-one can
 * index an array of that length.
 */
namespace Celeste.Mod.ClimbTrials.Replays.Codec;

internal enum Column
{
    Held = 0,
    Pressed = 1,
    Released = 2,
    GrabToggle = 3,
    HasPlayer = 4,
    MoveX = 5,
    MoveY = 6,
    GliderMoveY = 7,
    Binds = 8,
    Aim = 9,
    Feather = 10,
    Position = 11,
    State = 12,
    Dashes = 13,
    DashDir = 14,
    Stamina = 15,
    AnimId = 16,
    AnimFrame = 17,
    ScaleX = 18,
    ScaleY = 19,
    Flags = 20,
}
