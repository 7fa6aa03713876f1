/*
 * Three ghost visibility levels, from Hidden at zero up to Strong.
 */
namespace Celeste.Mod.ClimbTrials;

public enum GhostVisibility
{
    Hidden = 0,
    Subtle = 1,
    Strong = 2,
}
