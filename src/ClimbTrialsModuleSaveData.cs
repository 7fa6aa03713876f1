using System.Collections.Generic;

namespace Celeste.Mod.ClimbTrials;

/// <summary>The mod's save data: the personal bests, by trial id.</summary>
public class ClimbTrialsModuleSaveData : EverestModuleSaveData
{
    public Dictionary<string, TrialRecord> PersonalBests { get; set; } = new();
}
