namespace Celeste.Mod.ClimbTrials.Content;

/// <summary>What the public board is allowed to show about its runs.</summary>
public enum BoardMode
{
    /// <summary>Times and players for everyone.</summary>
    FullTimes = 0,

    /// <summary>
    /// An unset BoardMode is FullTimes, which holds the value 0 above.
    /// </summary>
    RanksOnly = 1,

    /// <summary>Finish times only for the player's own run.</summary>
    OwnTimeOnly = 2,

    /// <summary>No results shown.</summary>
    Hidden = 3,
}
