using Celeste.Mod.ClimbTrials.Replays;

namespace Celeste.Mod.ClimbTrials.Runs;

/// <summary>
/// Everything a save state carries for the run: what it was, where its clock stood, whether it
/// was waiting on the first movement, the replay recorded up to that moment, what it had done,
/// and - for a race - where it stood against the ghost.
/// </summary>
public sealed record RunSnapshot(
    string TrialId,
    AttemptState State,
    long ElapsedTicks,
    bool AwaitingControl,
    Replay RaceReplay,
    RunProgress Progress,
    SplitComparison? Comparison);
