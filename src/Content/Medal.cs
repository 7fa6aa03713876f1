namespace Celeste.Mod.ClimbTrials.Content;

/// <summary>The medals of a trial in ascending rank order.</summary>
public enum Medal
{
    /// <summary>
    /// None is 0 and below Bronze, so numeric comparison follows medal rank.
    /// </summary>
    None = 0,
    Bronze = 1,
    Silver = 2,
    Gold = 3,
    Diamond = 4,
    Grandmaster = 5,
}
