/*
 * Five split kinds; RoomTransition is 0 here but 1 in SplitCategory.
 */
namespace Celeste.Mod.ClimbTrials.Runs;

public enum SplitKind
{
    RoomTransition = 0,
    Waypoint = 1,
    Collectible = 2,
    Rect = 3,
    Boss = 4,
}
