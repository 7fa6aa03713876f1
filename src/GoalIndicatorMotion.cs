namespace Celeste.Mod.ClimbTrials;

/// <summary>How the goal lines follow their text changing.</summary>
public enum GoalIndicatorMotion
{
    /// <summary>They take their new text in one step.</summary>
    Instant = 0,

    /// <summary>They slide into their new text at a fixed speed.</summary>
    Snappy = 1,

    /// <summary>They slide into their new text by easing towards it.</summary>
    Smooth = 2,
}
