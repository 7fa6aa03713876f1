namespace Celeste.Mod.ClimbTrials.Content;

/// <summary>Why a player can't submit a run of a trial for its event.</summary>
public enum SubmitRefusal
{
    /// <summary>
    /// None is implicitly 0, so the default value means no refusal.
    /// </summary>
    None,
    EventClosed,
    NotInvited,
    EventGone,
    EventNotOpen,
}
