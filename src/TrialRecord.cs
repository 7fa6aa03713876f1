using System;

namespace Celeste.Mod.ClimbTrials;

/// <summary>A trial's personal best as kept in the save data.</summary>
public class TrialRecord
{
    public long BestTicks { get; set; }
    public DateTime AchievedAtUtc { get; set; }

    /// <summary>Whether the best passed the replay checks, so it may be sent to the server.</summary>
    public bool Submittable { get; set; }
}
