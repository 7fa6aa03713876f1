/*
 * Three finish kinds, Zone, Heart and RoomEnter, numbered from zero.
 */
namespace Celeste.Mod.ClimbTrials.Runs;

public enum FinishKind
{
    Zone = 0,
    Heart = 1,
    RoomEnter = 2,
}
