using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Replays;
using Monocle;

namespace Celeste.Mod.ClimbTrials.Commands;

/// <summary>Console commands that verify the recorded replays by watching them again.</summary>
public static class VerifyCommands
{
    private const string AllCampaigns = "all-campaigns";

    private const string Usage =
        "ct_verify_replays <trialId|campaignId|eventId|all-campaigns> [maxRank]";

    /// <summary>
    /// Command: ct_verify_replays
    ///     Checks that a batch of recorded replays are all passing. Leaderboards by default, and only up to
    ///     maxRank when given.</summary>
    [Command("ct_verify_replays", "ClimbTrials: admin only command to verify batches of replays at once. " + Usage)]
    public static void VerifyReplays(string target = null, int maxRank = 0)
    {
        if (target == null)
        {
            Engine.Commands.Log("usage: " + Usage);
            Engine.Commands.Log("runs every replay on leaderboards, or only up to maxRank");
            return;
        }

        // A trial, a campaign, an event, or every trial in all campaigns.
        bool started;
        // This is an exact, case-sensitive match, and the kind passed on is spelled allCampaigns,
        // unlike the argument.
        if (target == AllCampaigns)
        {
            started = ReplayVerifier.Start("allCampaigns", null, maxRank, "all campaigns");
        }
        else if (Campaigns.FindTrial(target) != null)
        {
            // Trials are looked up first, so an id that names a trial is never verified as a
            // campaign.
            started = ReplayVerifier.Start("trial", target, maxRank, target);
        }
        else
        {
            // Every other id goes out as a campaign, event ids and unknown ids included.
            started = ReplayVerifier.Start("campaign", target, maxRank, target);
        }

        if (started) ConsoleOutput.Close();
    }
}
