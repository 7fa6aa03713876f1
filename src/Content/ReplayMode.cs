namespace Celeste.Mod.ClimbTrials.Content;

/// <summary>Whether any player may fetch a trial's replays, or only the organizers.</summary>
public enum ReplayMode
{
    /// <summary>
    /// Anyone is 0, so an unset mode lets any player fetch replays.
    /// </summary>
    Anyone = 0,
    OrganizersOnly = 1,
}
