using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Online;
using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

// The list of events: the campaigns running as events and the ones still to
// come. Entering applies any pending changes; while the screen is up, new
// changes rebuild the rows in place, and when an upcoming entry's opening time
// passes the hub is asked again until it has opened.
public class OuiEvents : CampaignListScreen
{
    private Coroutine openingCheck;

    protected override string TitleKey => "climbtrials_events_title";

    public override IEnumerator Enter(Oui from)
    {
        // Cleared per visit so each visit asks about openings again.
        askedOpenings.Clear();
        // Applied before base.Enter builds the rows from the event lists.
        Events.ApplyPending();
        return base.Enter(from);
    }

    protected override IEnumerable<SlidingRow> ListedRows()
    {
        return Events.OrderedEntries().Select(RowFor);
    }

    private static SlidingRow RowFor(EventListEntry entry)
    {
        return entry.Event != null
            ? new EventRow(entry.Event.Campaign)
            : new UpcomingEventRow(entry.Upcoming);
    }

    protected override TrialsMenu BuildMenu()
    {
        TrialsMenu built = base.BuildMenu();
        // A snapshot for UpcomingChangedSinceBuild; SequenceEqual compares it item by item against
        // the current list.
        builtUpcoming = Events.Upcoming;
        nextUnaskedOpening = FindNextUnaskedOpening(built);

        return built;
    }

    // The earliest opening among the upcoming rows not yet asked about this visit.
    private DateTime FindNextUnaskedOpening(TrialsMenu built)
    {
        return built
            .Items.OfType<UpcomingEventRow>()
            .Where(row => !askedOpenings.Contains(row.Entry.Id))
            .Select(row => row.Entry.OpensAt)
            .DefaultIfEmpty(DateTime.MaxValue)
            .Min();
    }

    public override void Update()
    {
        base.Update();
        if (!(menu?.Focused ?? false) || BoardOpen)
            return;

        // Runs every focused frame, so whatever row is selected counts as seen.
        MarkSeen(menu.Current);

        // A rebuild wins and ends the frame; any opening check waits for the new menu.
        if (Events.HasPending || UpcomingChangedSinceBuild())
        {
            ApplyPendingAndRebuild();
            return;
        }

        // Only one check runs at a time.
        if (openingCheck == null && Events.Now >= nextUnaskedOpening)
            StartOpeningCheck();
    }

    private bool UpcomingChangedSinceBuild()
    {
        return !Events.Upcoming.SequenceEqual(builtUpcoming);
    }

    // Some upcoming entries have reached their opening: ask the hub again until
    // they are no longer upcoming, retrying after the waits below.
    private void StartOpeningCheck()
    {
        DateTime now = Events.Now;
        List<string> opened = menu
            .Items.OfType<UpcomingEventRow>()
            .Where(row => row.Entry.OpensAt <= now && !askedOpenings.Contains(row.Entry.Id))
            .Select(row => row.Entry.Id)
            .ToList();
        // Recorded before asking, so these entries are not asked again this visit, even if they
        // stay upcoming after every retry.
        askedOpenings.UnionWith(opened);
        nextUnaskedOpening = FindNextUnaskedOpening(menu); // Those asked, the next ones.

        openingCheck = new Coroutine(AskUntilOpened(opened));
        Add(openingCheck);
    }

    protected override void CancelTransitions()
    {
        base.CancelTransitions();

        openingCheck?.RemoveSelf();
        openingCheck = null;
    }

    private IEnumerator AskUntilOpened(List<string> openedIds)
    {
        int retries = 0;

        while (true)
        {
            ServerClient.RunWithoutIcon(Standings.RefetchHub);

            while (Standings.HubFetching)
                yield return null;

            // Judged only after the fetch has finished.
            if (!Events.Upcoming.Any(entry => openedIds.Contains(entry.Id)))
                break; // None of them is upcoming any more.

            // At most four asks in all: the first, then after waits of 2, 5 and 10 seconds. The
            // length test comes before the index below.
            if (
                ClimbTrialsModule.Settings.OfflineMode
                || Standings.HubState == StandingsState.Offline
                || retries == OpeningRetryWaits.Length
            )
                break;

            // A float yielded in a Monocle coroutine waits that many seconds.
            yield return OpeningRetryWaits[retries];
            retries++;
        }

        // Cleared so that Update may start the next check.
        openingCheck = null;
    }

    // Applies the pending changes and rebuilds the rows in place, keeping the
    // selection on the same entry where it is still listed.
    private void ApplyPendingAndRebuild()
    {
        // Read before ApplyPending changes the lists the rows come from.
        string selectedId = IdOf(menu.Current);
        Events.ApplyPending();

        TrialsMenu old = menu;
        old.Focused = false;
        menu = BuildMenu();

        int selected = selectedId == null
            ? -1
            : menu.Items.FindIndex(item => IdOf(item) == selectedId);
        // Falls back to the first item when the entry is gone or nothing with an id was selected.
        menu.Selection = selected < 0 ? 0 : selected;

        // Where it stands, before the engine gives it its first update.
        menu.X = old.X;
        menu.Alpha = old.Alpha;
        old.RemoveSelf();

        Scene.Add(menu);
        // Selection was set directly, so the selected row's OnEnter is run here.
        menu.Current?.OnEnter?.Invoke();
        menu.Focused = true;
    }

    private static void MarkSeen(TextMenu.Item item)
    {
        switch (item)
        {
            case EventRow row
                when Events.Of(row.Campaign) is EventCampaign e:
                Events.MarkSeen(e.Id, e.Phase(Events.Now));
                break;

            case UpcomingEventRow upcoming:
                Events.MarkSeen(upcoming.Entry.Id, EventPhase.Upcoming);
                break;
        }
    }

    private static string IdOf(TextMenu.Item item)
    {
        return item switch
        {
            CampaignRow row => row.Campaign.Id,
            UpcomingEventRow upcoming => upcoming.Entry.Id,
            _ => null,
        };
    }

    // The waits, in seconds, before asking the hub again.
    private static readonly float[] OpeningRetryWaits = { 2f, 5f, 10f };

    // The entries whose opening has already been asked about this visit.
    private readonly HashSet<string> askedOpenings = new();

    // The upcoming entries the current menu was built from, to notice changes.
    private IReadOnlyList<UpcomingEvent> builtUpcoming = Array.Empty<UpcomingEvent>();
    /// <summary>
    /// MaxValue until the first build, so no check runs before there are rows.
    /// </summary>
    private DateTime nextUnaskedOpening = DateTime.MaxValue;
}
