namespace Celeste.Mod.ClimbTrials;

/// <summary>When the HUD shows the trial's target times.</summary>
public enum GoalTimesDisplayMode
{
    /// <summary>Never.</summary>
    Off = 0,

    /// <summary>Only while the player has a personal best to compare against.</summary>
    PbOnly = 1,

    /// <summary>Always.</summary>
    All = 2,
}
