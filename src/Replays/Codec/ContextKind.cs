/*
 * Nine context kinds numbered one to nine as uint; zero names none of them.
 */
namespace Celeste.Mod.ClimbTrials.Replays.Codec;

internal enum ContextKind : uint
{
    HeaderNumber = 1,
    HeaderHighHalf = 2,
    HeaderByte = 3,
    Value = 4,
    Hit = 5,
    CoordinateForm = 6,
    CoordinateFloatBits = 7,
    Repeat = 8,
    GroupFlag = 9,
}
