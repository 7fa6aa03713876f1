namespace Celeste.Mod.ClimbTrials;

/// <summary>How much the HUD speedrun timer shows.</summary>
public enum RunTimerMode
{
    /// <summary>Hidden.</summary>
    Off = 0,

    /// <summary>The time alone.</summary>
    TimeOnly = 1,

    /// <summary>
    /// Off holds the value 0 above, so it is the default RunTimerMode.
    /// </summary>
    Detailed = 2,
}
