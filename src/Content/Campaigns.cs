using System;
using System.Collections.Generic;
using System.Linq;

namespace Celeste.Mod.ClimbTrials.Content;

/// <summary>
/// A named set of trials.
/// </summary>
public sealed class Campaign
{
    public string Id { get; init; }
    public string Name { get; init; }
    public string Description { get; init; }

    public IReadOnlyList<Trial> Trials { get; init; }
}

/// <summary>
/// The registry of the loaded campaigns and their trials.
/// </summary>
public static class Campaigns
{
    /// <summary>
    /// Ids that once named a trial and are no longer issued.
    /// </summary>
    ///
    /// <remarks>
    /// <see cref="NextTrialId"/> counts past them, so a retired id is never reused.
    /// </remarks>
    static readonly string[] RetiredTrialIds = ["t08", "t10", "t11", "t13"];

    public static IReadOnlyList<Campaign> All { get; private set; } = [];

    /// <summary>
    /// A reason the definitions failed to load.
    /// When this is set, <see cref="All"/> is empty.
    /// Cleared by a successful <see cref="Load"/>.
    /// </summary>
    public static string LoadError { get; private set; }

    public static void Load()
    {
        try
        {
            // Validate reads All, so All is assigned first. If either step throws, the catch
            // empties All again and lastIssued keeps its value.
            All = TrialFile.Load();
            Validate();
            LoadError = null;
            lastIssued = 0;
        }
        catch (Exception e)
        {
            All = [];
            LoadError = e.Message;
            Logger.Error("ClimbTrials/Trials", e.Message);
        }
    }

    /// <summary>
    /// Shipped trials are searched before events, so an event trial that shares a shipped trial's
    /// id is never found here.
    /// </summary>
    public static Trial FindTrial(string id) =>
        All.SelectMany(campaign => campaign.Trials).FirstOrDefault(trial => trial.Id == id)
        ?? Events.FindTrial(id);

    /// <summary>The campaign containing this trial, whether shipped or event.</summary>
    public static Campaign CampaignOf(Trial trial) =>
        All.FirstOrDefault(campaign => campaign.Trials.Contains(trial))
        ?? Events.Of(trial)?.Campaign;

    /// <summary>Whether this campaign belongs to an event.</summary>
    public static bool IsEvent(Campaign campaign) =>
        Events.Of(campaign) != null;

    /// <summary>The trial's number, or null for an id outside the convention.</summary>
    static int? TrialNumber(string id)
    {
        // A bare "t" is rejected. Only ASCII digits pass the loop, so signs, spaces and other
        // scripts' digits give null, and a number past int range fails the parse: "t08" gives 8,
        // "t99999999999" gives null.
        if (id == null || id.Length < 2 || id[0] != 't')
            return null;

        for (int i = 1; i < id.Length; i++)
        {
            if (!char.IsAsciiDigit(id[i]))
                return null;
        }

        return int.TryParse(id.AsSpan(1), out int number) ? number : null;
    }

    /// <summary>
    /// An id for a trial as yet without one, past every id issued before and every
    /// reserved one, shipped or retired.
    /// </summary>
    public static string NextTrialId()
    {
        // Starting from lastIssued keeps two calls in a row from returning the same id while the
        // first is not yet in All. With t12 the largest shipped id and t13 retired, calls give
        // t14, then t15.
        int largest = lastIssued;
        foreach (string used in All.SelectMany(campaign => campaign.Trials).Select(trial => trial.Id).Concat(RetiredTrialIds))
        {
            if (TrialNumber(used) is { } number && number > largest)
                largest = number;
        }

        lastIssued = largest + 1;
        // Padded to two digits; past 99 the id grows, as t100.
        return $"t{lastIssued:00}";
    }

    /// <summary>
    /// The largest number issued, so no id is ever issued twice.
    /// Reset by <see cref="Load"/>.
    /// </summary>
    static int lastIssued;

    public static void Validate()
    {
        HashSet<string> campaignIds = [];
        // One set spans all campaigns, so a trial id repeated in two campaigns is rejected too.
        HashSet<string> trialIds = [];

        foreach (Campaign campaign in All)
        {
            if (!campaignIds.Add(campaign.Id))
                throw new InvalidOperationException($"duplicate campaign id '{campaign.Id}'");

            CheckTrials(campaign, trialIds);
        }
    }

    /// <summary>
    /// Checks one campaign's trials, adding their ids to <paramref name="trialIds"/>.
    /// </summary>
    public static void CheckTrials(Campaign campaign, HashSet<string> trialIds)
    {
        if (campaign.Trials.Count == 0)
            throw new InvalidOperationException($"campaign '{campaign.Id}' has no trials");

        foreach (Trial trial in campaign.Trials)
        {
            if (!trialIds.Add(trial.Id))
                throw new InvalidOperationException($"duplicate trial id '{trial.Id}'");
            if (trial.Id.Length > 128)
                throw new InvalidOperationException($"trial '{trial.Id}' has an id longer than 128 characters");
            if (trial.ReplayLimitSeconds < 1 || trial.ReplayLimitSeconds > Trial.MaxReplayLimitSeconds)
                throw new InvalidOperationException($"trial '{trial.Id}' has a replay limit outside 1 to {Trial.MaxReplayLimitSeconds} s");
        }
    }
}
