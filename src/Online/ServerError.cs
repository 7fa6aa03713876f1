namespace Celeste.Mod.ClimbTrials.Online;

/// <summary>The machine-readable error codes the server returns, so the addon can act on an error instead of
/// showing the message as it was written.</summary>
public enum ServerError
{
    /// <summary>
    /// Each number is a code the server returns, so existing numbers must keep their values.
    /// </summary>
    None = 0,
    Offline = 1,
    PlayerDeleted = 2,
    UpdateRequired = 3,
    NameTaken = 4,
    NameInvalid = 5,
    NameReserved = 6,
    Rejected = 7,
    RateLimited = 8,
    Banned = 9,
    SubmissionsPaused = 10,
    EventClosed = 11,
    NotInvited = 12,
    NotFound = 13,
    CodeInvalid = 14,
    CodeUsedUp = 15,
    NotAdmin = 16,
    Refused = 17,
}
