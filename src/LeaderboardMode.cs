namespace Celeste.Mod.ClimbTrials;

/// <summary>How the leaderboard shows up.</summary>
public enum LeaderboardMode
{
    /// <summary>Never.</summary>
    Off = 0,

    /// <summary>
    /// Off holds the value 0 above, so it is the default LeaderboardMode.
    /// </summary>
    Subtle = 1,

    Normal = 2,
}
