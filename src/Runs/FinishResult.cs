using System.Collections.Generic;
using Celeste.Mod.ClimbTrials.Content;

namespace Celeste.Mod.ClimbTrials.Runs;

// What a completed run amounted to, packaged for the player. Built from the
// stored record before and after the run was recorded.
public sealed class FinishResult
{
    public long Ticks { get; init; }

    // Null if this was the trial's first completion.
    public long? PreviousBestTicks { get; init; }
    public bool IsPersonalBest { get; init; }

    // A run that lands exactly on the previous best.
    public bool TiesPersonalBest { get; init; }

    public Medal PreviousMedal { get; init; }
    public Medal NewMedal { get; init; }

    // The goals crossed between the two medals, in order; empty when the medal
    // did not improve.
    public IEnumerable<Medal> UnlockedMedals()
    {
        // Relies on Medal values being consecutive and ascending. Example: previous 1 and new 3
        // yield 2, then 3.
        for (Medal medal = PreviousMedal + 1; medal <= NewMedal; medal++)
            yield return medal;
    }
}
