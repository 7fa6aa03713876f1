namespace Celeste.Mod.ClimbTrials.Content;

/// <summary>The phase of an event.</summary>
public enum EventPhase
{
    /// <summary>
    /// Upcoming holds the value 0, so it is the default EventPhase.
    /// </summary>
    Upcoming = 0,
    Open = 1,
    Closed = 2,
}
