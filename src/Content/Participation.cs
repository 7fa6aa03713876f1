namespace Celeste.Mod.ClimbTrials.Content;

/// <summary>Who may submit a trial's runs.</summary>
public enum Participation
{
    /// <summary>
    /// Everyone is 0, so an unset Participation lets anyone submit.
    /// </summary>
    Everyone = 0,
    EveryoneSeesInvitedSubmit = 1,
    InvitedOnly = 2,
}
