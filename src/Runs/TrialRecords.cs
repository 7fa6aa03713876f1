using System;
using System.Collections.Generic;
using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Replays;

namespace Celeste.Mod.ClimbTrials.Runs;

/// The medal and the summed best time over a campaign's trials. Medal is
/// None and there is no total while any trial is unplayed.
public readonly record struct CampaignRecord(Medal Medal, long? TotalTicks);

/// Personal bests of trial runs, kept in the mod's save data in one fixed
/// save slot of their own.
///
/// Bests are per trial id; a best is replaced only by a better attempt.
public static class TrialRecords
{
    /// The slot the bests are kept in.
    public const int Slot = -1;
    private const string LogTag = "ClimbTrials/Records";

    private static ClimbTrialsModuleSaveData Records
    {
        get
        {
            // Loaded on first access only. The slot is read and deserialized through the module,
            // and what ClimbTrialsModule.SaveData then holds is cached; later accesses return that
            // same object.
            if (records == null)
            {
                ClimbTrialsModule instance = ClimbTrialsModule.Instance;
                instance.DeserializeSaveData(Slot, instance.ReadSaveData(Slot));
                records = ClimbTrialsModule.SaveData;
            }
            return records;
        }
    }
    private static ClimbTrialsModuleSaveData records;

    public static TrialRecord Get(string trialId)
        => Records.PersonalBests.GetValueOrDefault(trialId);

    /// Totals over the trial bests: the lowest medal reached, and the
    /// summed time; None once a trial is unplayed.
    public static CampaignRecord Totals(Campaign campaign)
    {
        long total = 0;
        // Starts at Grandmaster and only lowers, so the result is the lowest medal over the
        // trials. An empty campaign gives Grandmaster and a total of 0.
        Medal medal = Medal.Grandmaster;
        foreach (Trial trial in campaign.Trials)
        {
            TrialRecord record = Get(trial.Id);
            if (record == null)
            {
                // One unplayed trial voids the whole total.
                return new CampaignRecord(Medal.None, null);
            }
            total += record.BestTicks;

            Medal reached = trial.Goals.MedalReached(record.BestTicks);
            if (reached < medal)
            {
                medal = reached;
            }
        }
        return new CampaignRecord(medal, total);
    }

    /// Puts the bests in place as the module's save data.
    public static void PutIntoModuleSaveData()
        => ClimbTrialsModule.Instance._SaveData = Records;

    /// Drops the trials' bests, returning how many were cleared.
    public static int Remove(IEnumerable<string> trialIds)
    {
        Dictionary<string, TrialRecord> bests = Records.PersonalBests;
        int removed = 0;
        foreach (string trialId in trialIds)
        {
            // The save data is written even when nothing was removed.
            if (bests.Remove(trialId))
            {
                removed++;
            }
        }
        WriteSaveData();
        return removed;
    }

    /// Drops the trial's best and its saved replay. Returns false without
    /// touching the best if the trial's replay cannot be deleted (for
    /// instance, it is in use), so that a best is never lost while its
    /// replay survives.
    public static bool Delete(string trialId)
    {
        try
        {
            // The replay goes first; if that fails, the best is left as is.
            ReplayStore.Delete(trialId);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            Logger.Warn(LogTag, $"Delete PB of '{trialId}' stopped, its replay could not be deleted: {ex.Message}");
            return false;
        }
        Remove([trialId]);
        return true;
    }

    /// Records a finished attempt against a trial. The attempt becomes the
    /// best if there is none, if it is submittable and the best is not, or
    /// if it is of the same kind as the best and faster. A new medal is
    /// reported only when the best changed and its medal rose.
    public static FinishResult Record(Trial trial, long ticks, bool submittable)
    {
        Dictionary<string, TrialRecord> bests = Records.PersonalBests;
        TrialRecord previous = bests.GetValueOrDefault(trial.Id);
        // Only a strictly faster time counts as an improvement.
        bool improvedTime = previous != null && ticks < previous.BestTicks;
        // A submittable attempt beats a non-submittable best at any time, and a non-submittable
        // attempt never replaces a submittable best. Previous submittable 5000 with new
        // non-submittable 4000 is not a best.
        bool hierarchyImproved = previous == null
            || (submittable && !previous.Submittable)
            || (submittable == previous.Submittable && improvedTime);

        if (hierarchyImproved)
        {
            bests[trial.Id] = new TrialRecord
            {
                BestTicks = ticks,
                AchievedAtUtc = DateTime.UtcNow,
                Submittable = submittable,
            };
            WriteSaveData();
        }

        // An attempt that is submittable but slower can replace a best while its medal is lower;
        // it then reports no new medal.
        Medal before = previous == null ? Medal.None : trial.Goals.MedalReached(previous.BestTicks);
        Medal after = trial.Goals.MedalReached(ticks);
        return new FinishResult
        {
            Ticks = ticks,
            PreviousBestTicks = improvedTime ? previous.BestTicks : null,
            IsPersonalBest = hierarchyImproved,
            TiesPersonalBest = !hierarchyImproved && ticks == previous.BestTicks,
            PreviousMedal = before,
            NewMedal = hierarchyImproved && after > before ? after : Medal.None,
        };
    }

    /// Merges bests learned from own replays into the trial bests, keeping
    /// the lower time per trial and deleting the replay of a displaced
    /// best; returns the number of trials whose best improved.
    public static int Adopt(IEnumerable<(string TrialId, long Ticks, DateTime AchievedAt)> times)
    {
        Dictionary<string, TrialRecord> bests = Records.PersonalBests;
        int adopted = 0;
        foreach ((string trialId, long ticks, DateTime achievedAt) in times)
        {
            TrialRecord previous = bests.GetValueOrDefault(trialId);
            // Ties keep the existing best and its replay.
            if (previous == null || previous.BestTicks > ticks)
            {
                if (previous != null)
                {
                    // A failed delete is not caught here. It stops the loop before anything is
                    // written.
                    ReplayStore.Delete(trialId);
                }

                // Adopted bests count as submittable.
                bests[trialId] = new TrialRecord { BestTicks = ticks, AchievedAtUtc = achievedAt, Submittable = true };
                adopted++;
            }
        }
        // Nothing is written when no best changed.
        if (adopted > 0)
        {
            WriteSaveData();
        }
        return adopted;
    }

    private static void WriteSaveData()
    {
        ClimbTrialsModule instance = ClimbTrialsModule.Instance;
        instance.WriteSaveData(Slot, instance.SerializeSaveData(Slot));
    }
}
