/*
 * Five split categories, numbered unlike SplitKind, so a cast between the two changes names.
 */
namespace Celeste.Mod.ClimbTrials.Runs;

public enum SplitCategory
{
    Waypoint = 0,
    RoomTransition = 1,
    Strawberry = 2,
    Gem = 3,
    Boss = 4,
}
