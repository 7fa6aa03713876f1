/*
 * Off, or one of three countdown speeds, numbered from fastest to slowest.
 */
namespace Celeste.Mod.ClimbTrials;

public enum CountdownMode
{
    /// <summary>Never shown.</summary>
    Off = 0,

    VeryFast = 1,

    Fast = 2,

    Slow = 3,
}
