namespace Celeste.Mod.ClimbTrials.Online;

/// <summary>Why a player reports a leaderboard run.</summary>
public enum ReportReason
{
    /// <summary>
    /// Desynced is the only member and implicitly 0, so it is also the default.
    /// </summary>
    Desynced,
}
