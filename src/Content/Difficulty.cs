/*
 * Three difficulty levels, numbered from Normal at zero to Expert at two.
 */
namespace Celeste.Mod.ClimbTrials.Content;

public enum Difficulty
{
    Normal = 0,
    Hard = 1,
    Expert = 2,
}
