namespace Celeste.Mod.ClimbTrials.Online;

/// <summary>Where the standings reader is.</summary>
public enum StandingsState
{
    /// <summary>
    /// Idle is implicitly 0, so it is the default StandingsState.
    /// </summary>
    Idle,
    Ready,
    Offline,
    Loading,
}
