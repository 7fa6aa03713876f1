/*
 * Turns an event campaign's timing into localized menu text: its phase, countdowns to opening,
 * closing and reveal, and notes on what the board hides. Each public method reads Events.Now once
 * and hands it to Until, which fills the "{0}" slot of a dialog string with Duration of the time
 * left. Keys are built by appending suffixes such as "_show", "_hidden" or "_until" to a base key.
 * A null result means there is no note to show.
 */
using System;
using Celeste.Mod.ClimbTrials.Content;
using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

public static class EventTiming
{
    public static string PhaseText(EventCampaign campaign)
    {
        DateTime now = Events.Now;
        EventInfo info = campaign.Info;

        // Any phase other than Upcoming or Closed counts as open, and an open event with no
        // closing time gets plain text.
        return campaign.Phase(now) switch
        {
            EventPhase.Upcoming => FormatOpensIn(info.OpensAt),
            EventPhase.Closed => Dialog.Clean("climbtrials_event_closed"),
            _ => info.ClosesAt is DateTime closesAt
                ? Until("climbtrials_event_closes", closesAt, now)
                : Dialog.Clean("climbtrials_event_open"),
        };
    }

    public static string FormatOpensIn(DateTime opensAt)
    {
        DateTime now = Events.Now;

        // An opening time already past while still upcoming reads as "opening" rather than a
        // countdown.
        return opensAt > now
            ? Until("climbtrials_event_opens", opensAt, now)
            : Dialog.Clean("climbtrials_event_opening");
    }

    public static string BoardNote(EventCampaign campaign, BoardMode shown)
    {
        EventInfo info = campaign.Info;
        DateTime now = Events.Now;

        // After the reveal there is no note for anyone, organizers included.
        if (info.RevealAt is DateTime revealAt && now >= revealAt)
            return null;

        if (info.Organizer)
            return OrganizerNote(info, now);

        if (shown == BoardMode.Hidden)
            return null;

        // Visible teammates take precedence over the board mode.
        string key = info.TeamMatesVisible ? "climbtrials_board_team_times"
            : shown == BoardMode.OwnTimeOnly ? "climbtrials_board_other_times"
            : "climbtrials_board_times";

        return info.RevealAt is DateTime reveal
            ? Until(key + "_show", reveal, now)
            : Dialog.Clean(key + "_hidden");
    }

    private static string OrganizerNote(EventInfo info, DateTime now)
    {
        // Arm order matters: the replay arms are reached only for a Hidden board, or another mode
        // without visible teammates.
        string key = info.BoardBeforeReveal switch
        {
            not BoardMode.Hidden when info.TeamMatesVisible => "climbtrials_board_players_see_team",
            BoardMode.RanksOnly => "climbtrials_board_players_see_ranks",
            BoardMode.OwnTimeOnly => "climbtrials_board_players_see_own",
            _ when info.ReplaysBeforeReveal == ReplayMode.OrganizersOnly
                && info.TeamMatesVisible => "climbtrials_board_players_team_replays",
            _ when info.ReplaysBeforeReveal == ReplayMode.OrganizersOnly
                => "climbtrials_board_players_no_replays",
            _ => null
        };

        if (key is null)
            return null;

        return info.RevealAt is DateTime reveal
            ? Until(key + "_until", reveal, now)
            : Dialog.Clean(key);
    }

    public static string LockedReplays(EventCampaign campaign)
    {
        EventInfo info = campaign.Info;

        if (info.RevealAt is not DateTime revealAt)
            return Dialog.Clean("climbtrials_ghost_replays_hidden");

        return Until("climbtrials_ghost_replays_show", revealAt, Events.Now);
    }

    private static string Until(string key, DateTime moment, DateTime now)
        => Dialog.Get(key).Replace("{0}", Duration(moment - now));

    public static string Duration(TimeSpan span)
    {
        // Rounds up to whole minutes, at least one. For example, 1500 minutes gives 1 day and 1
        // hour, and the days format drops the minutes.
        int minutes = Math.Max(1, (int)Math.Ceiling(span.TotalMinutes));
        int days = minutes / 1440;
        int hours = minutes / 60 % 24;
        int leftoverMinutes = minutes % 60;

        if (days > 0)
            return Dialog.Get("climbtrials_duration_days")
                .Replace("{0}", $"{days}")
                .Replace("{1}", $"{hours}");

        if (hours > 0)
            return Dialog.Get("climbtrials_duration_hours")
                .Replace("{0}", $"{hours}")
                .Replace("{1}", $"{leftoverMinutes}");

        return Dialog.Get("climbtrials_duration_minutes")
            .Replace("{0}", $"{leftoverMinutes}");
    }
}
