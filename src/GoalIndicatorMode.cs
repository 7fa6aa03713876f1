namespace Celeste.Mod.ClimbTrials;

/// <summary>Whether and how the HUD shows what's left to do.</summary>
public enum GoalIndicatorMode
{
    /// <summary>
    /// Off is 0, so an unset value turns the indicator off.
    /// </summary>
    Off = 0,
    Subtle = 1,
    Strong = 2,
}
