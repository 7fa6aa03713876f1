/*
 * Three collectible kinds: strawberry, summit gem and heart, numbered from zero.
 */
namespace Celeste.Mod.ClimbTrials.Runs;

public enum CollectibleKind
{
    Strawberry = 0,
    SummitGem = 1,
    Heart = 2,
}
