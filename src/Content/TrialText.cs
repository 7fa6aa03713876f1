/*
 * Builds the localized menu text for a run: a modifier list and a subtitle made from its
 * requirements. Every piece comes from a Dialog key, and Pluralize picks the key by count.
 */
using System.Collections.Generic;
using Celeste.Mod.ClimbTrials.Runs;

namespace Celeste.Mod.ClimbTrials.Content;

/// <summary>Human text built from a trial's data.</summary>
public static class TrialText
{
    /// <summary>The abbreviated form: grabless, refill-free, then the dash count.</summary>
    public static string Modifiers(RunDefinition run)
    {
        List<string> tags = new();
        if (run.Grabless) tags.Add(Dialog.Clean("climbtrials_mod_grabless"));
        if (run.NoRefills) tags.Add(Dialog.Clean("climbtrials_mod_norefills"));
        // A count of 0 picks the dashless key and 1 the singular key. Otherwise, 2 fills the
        // plural text's {0} with "2".
        if (run.Dashes is { } dashes) tags.Add(Pluralize(dashes, "climbtrials_mod_dashless", "climbtrials_mod_dash", "climbtrials_mod_dashes"));
        return string.Join(", ", tags);
    }

    /// <summary>The menu subtitle: modifiers, then the waypoints and strawberries the level asks for, then the way the run finishes.</summary>
    public static string Description(RunDefinition run)
    {
        List<string> lines = new();
        // HasModifiers guards the call so that no empty sentence is added when Modifiers would
        // return nothing.
        if (run.HasModifiers) lines.Add(Modifiers(run));
        // A null zero key means a count of 0 would use the plural key, but each call here first
        // checks that the count is above 0.
        if (run.Waypoints.Count > 0) lines.Add(Pluralize(run.Waypoints.Count, null, "climbtrials_req_waypoint", "climbtrials_req_waypoints"));
        if (run.RequiredStrawberries > 0) lines.Add(Pluralize(run.RequiredStrawberries, null, "climbtrials_req_strawberry", "climbtrials_req_strawberries"));
        if (run.RequiredSummitGems > 0) lines.Add(Pluralize(run.RequiredSummitGems, null, "climbtrials_req_summitgem", "climbtrials_req_summitgems"));

        // The finish line is always present and last, so the result always ends with at least one
        // sentence and a period.
        lines.Add(Dialog.Clean(run.FinishKind == FinishKind.Heart ? "climbtrials_req_heart" : "climbtrials_req_goal"));
        return string.Join(". ", lines) + ".";
    }

    public static string Pluralize(int count, string? zeroKey, string oneKey, string manyKey)
    {
        if (count == 0 && zeroKey != null)
            return Dialog.Clean(zeroKey);
        // Only the plural text takes a number; for example, count 3 replaces {0} with "3".
        return count == 1 ? Dialog.Clean(oneKey) : Dialog.Get(manyKey).Replace("{0}", count.ToString());
    }
}
