namespace Celeste.Mod.ClimbTrials;

/// <summary>Which grades the goal lines point the player at when a trial has more than one.</summary>
public enum GoalIndicatorTargets
{
    /// <summary>The next ones to reach.</summary>
    Nearest = 0,

    /// <summary>Every distinct grade.</summary>
    EachCondition = 1,
}
