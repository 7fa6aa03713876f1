/*
 * Four field kinds: bits, number, float and coordinate, numbered from zero.
 */
namespace Celeste.Mod.ClimbTrials.Replays.Codec;

internal enum FieldKind
{
    Bits = 0,
    Number = 1,
    Float = 2,
    Coordinate = 3,
}
