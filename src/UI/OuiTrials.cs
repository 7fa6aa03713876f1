using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Online;
using Celeste.Mod.ClimbTrials.Replays;
using Celeste.Mod.ClimbTrials.Runs;

namespace Celeste.Mod.ClimbTrials.UI;

// The campaign list: a campaign's trials as rows, left/right switching to the neighbouring campaign.
public class OuiTrials : ListScreen
{
    /// <summary>
    /// A custom start mode. IsStart claims the overworld start only for this mode, and only while
    /// ReturnsToList holds.
    /// </summary>
    public const Overworld.StartMode ReturnStartMode = (Overworld.StartMode)5602393;

    private const float HeaderLift = 24f;
    private const float NameY = 166f;
    private const float NameScale = 0.8f;
    private const float ArrowGap = 50f;
    private const float TimingY = 211f;
    private const float TotalScale = 0.6f;
    private const float TotalLabelGap = 16f;
    private const float TrialsListTop = 240f;
    private const float TrialsListBottom = 920f;

    // The campaign's rows. A reference on the trial rather than an index, so a reordered set
    // cannot lead it to the wrong row.
    private readonly List<TrialRow> rows = new();

    private List<Campaign> listed;
    private int campaignIndex;

    // The campaign the scene tab leaves behind, and its lists while the two slide past each other.
    private Campaign outgoingCampaign;
    private TrialsMenu outgoing;
    private Coroutine switching;

    // The trial's mode menu while it is open, and the board to reopen on return.
    private TrialModeMenu open;
    private LeaderboardView.Bookmark? resumeBoard;

    // The trial a run was started from, and the board it had open, waiting to be shown again on reopen.
    public static Trial ReturnTrial;
    public static LeaderboardView.Bookmark? ReturnBoard;

    /// <summary>
    /// A trial that no longer belongs to any campaign has no list to return to, so IsStart declines
    /// it.
    /// </summary>
    public static bool ReturnsToList => ReturnTrial != null && Campaigns.CampaignOf(ReturnTrial) != null;

    protected override int ScreenDepth => 3;

    protected override float TitleLift => HeaderLift;

    protected override StandingsState ServerState => Standings.State(Campaign);

    protected override string TitleKey =>
        Campaigns.IsEvent(Campaign) ? "climbtrials_events_title" : base.TitleKey;

    // The campaigns the scene tab cycles through.
    private List<Campaign> Listed => listed ??= Campaigns.All.ToList();

    // Setting an event lists the events in schedule order, anything else all campaigns.
    public Campaign Campaign
    {
        get => Listed[campaignIndex];
        set
        {
            listed = Campaigns.IsEvent(value) ? Events.Ordered() : Campaigns.All.ToList();
            // A campaign missing from the list falls back to the first entry, so the Campaign
            // getter never indexes at -1.
            campaignIndex = Math.Max(0, listed.IndexOf(value));
        }
    }

    protected override TrialsMenu BuildMenu()
    {
        var built = new TrialsMenu { ListTop = TrialsListTop, ListBottom = TrialsListBottom };
        rows.Clear();

        foreach (var trial in Campaign.Trials)
        {
            var row = new TrialRow(trial);
            row.Pressed(() => Choose(trial));
            built.Add(row);
            RowDescription.Attach(built, row, TrialText.Description(trial.Run));
            rows.Add(row);
        }

        built.OnSwitchLeft = () => Switch(-1);
        built.OnSwitchRight = () => Switch(1);
        built.OnCancel = () =>
        {
            if (Campaigns.IsEvent(Campaign))
                GoBackTo<OuiEvents>();
            else
                GoBackTo<OuiCampaigns>();
        };
        return built;
    }

    // The row of the trial a run returned from, else the first; the board it had open is kept
    // for Reopen.
    protected override int InitialSelection(Oui from)
    {
        var trial = ReturnTrial;
        // Both statics are consumed once here, so a later entry from another screen neither lands
        // on a stale row nor reopens an old board.
        ReturnTrial = null;
        resumeBoard = ReturnBoard;
        ReturnBoard = null;

        var index = rows.FindIndex(row => row.Trial == trial);
        // The menu also holds the description items attached under each row, so a row's position
        // in rows is not its item index and must be looked up in menu.Items. A return trial that
        // is null or no longer listed falls back to the first row.
        return menu.Items.IndexOf(rows[index < 0 ? 0 : index]);
    }

    public override bool IsStart(Overworld overworld, Overworld.StartMode start)
    {
        if (start != ReturnStartMode || !ReturnsToList)
            return false;

        Campaign = Campaigns.CampaignOf(ReturnTrial);
        Add(new Coroutine(Enter(null)));
        return true;
    }

    private void Switch(int direction)
    {
        // One slide at a time: a keyboard that outruns the animation does nothing, where a queue
        // would pile one transition behind another.
        if (outgoing != null)
            return;

        var count = Listed.Count;
        if (count < 2)
            return;

        // Taken before the index moves, because Campaign reads the index. The outgoing header is
        // drawn with this value until the slide ends.
        outgoingCampaign = Campaign;
        // Adding count keeps the left operand non-negative, since C# % keeps the sign of the
        // dividend. For example, with 3 campaigns, index 0 and direction -1 gives (0 - 1 + 3) % 3
        // = 2, the last campaign.
        campaignIndex = (campaignIndex + direction + count) % count;

        // The destination's standings are refreshed before its rows are built.
        RefreshStandings();

        Audio.Play(direction > 0 ? "event:/ui/main/button_toggle_on" : "event:/ui/main/button_toggle_off");

        outgoing = menu;
        // The old list loses focus so input reaches only the incoming list during the slide.
        outgoing.Focused = false;

        menu = BuildMenu();
        // Uses the item index of the first row for the same reason as InitialSelection:
        // description items sit between the rows.
        menu.Selection = menu.Items.IndexOf(rows[0]);
        // The incoming list starts 120 px to the side it travels from, fully transparent. For
        // example, direction 1 places it at OnScreenX + 120, and SwitchRoutine slides it in.
        menu.X = OnScreenX + direction * Motion.SlideDistance;
        menu.Alpha = 0f;
        Scene.Add(menu);

        menu.Current?.OnEnter?.Invoke();
        menu.Focused = true;

        switching = new Coroutine(SwitchRoutine(direction));
        Add(switching);
    }

    private IEnumerator SwitchRoutine(int direction)
    {
        yield return Motion.Slide(Motion.ScreenSlide, direction, Motion.SlideDistance, (outX, outAlpha, inX, inAlpha) =>
        {
            outgoing.X = OnScreenX + outX;
            outgoing.Alpha = outAlpha;
            menu.X = OnScreenX + inX;
            menu.Alpha = inAlpha;
        });

        // Cleared first, so FinishSwitch does not cancel the coroutine it is running in.
        switching = null;
        FinishSwitch();
    }

    // Retires the outgoing list; the destination is left on screen as it is, whether the slide
    // ran out or teardown cut it short.
    private void FinishSwitch()
    {
        // With no slide in progress there is nothing to retire, which also makes repeated calls
        // harmless.
        if (outgoing == null)
            return;

        outgoing.RemoveSelf();
        outgoing = null;

        menu.X = OnScreenX;
        menu.Alpha = 1f;

        // Reached mid-slide when teardown or a run start calls FinishSwitch, so the running slide
        // is stopped and does not move the lists afterwards.
        switching?.Cancel();
        switching?.RemoveSelf();
        switching = null;
    }

    protected override void CancelTransitions()
    {
        FinishSwitch();
        if (open?.HandedOver == true) { open.Release(); open = null; }
    }

    protected override void RefreshStandings()
    {
        Standings.EnsureFresh(Campaign);
        if (Campaigns.IsEvent(Campaign))
            Standings.EnsureFreshHub();
    }

    // Opens a trial's modes.
    private void Choose(Trial trial)
    {
        Audio.Play("event:/ui/main/button_select");
        OpenMenu(trial);
    }

    private void OpenMenu(Trial trial)
    {
        menu.Focused = false;

        open = new TrialModeMenu(
            trial,
            () => CloseThen(() => Start(trial)),
            () => CloseThen(() => WatchPb(trial)),
            () => CloseThen(() => Race(trial)),
            () => CloseThen(() => SubmitPb(trial)),
            () => HandOverToBoard(trial),
            () => CloseThen(() => DeletePb(trial)),
            OnMenuClosed);

        Scene.Add(open);
    }

    private void CloseThen(Action action)
    {
        open.Dismiss();
        action();
    }

    private void OnMenuClosed()
    {
        open = null;
        SetDim(1f);
        // Runs on every close, including after a submit or delete chosen from the menu.
        RefreshStandings();

        // Focus goes back to the list only while the screen itself holds it, so a screen left for
        // a run does not take input again.
        if (Focused)
            menu.Focused = true;
    }

    public override void Update()
    {
        base.Update();
        if (open != null)
            SetDim(open.DimUnder);

        // From the trial under the cursor.
        if (BoardPromptShown && outgoing == null && menu.Focused && Input.MenuJournal.Pressed && menu.Current is TrialRow row)
        {
            Audio.Play("event:/ui/main/button_select");
            OpenBoard(row.Trial);
        }
    }

    protected override bool BoardPromptShown => menu != null && open == null && view == null;


    // Straight into the board, picking up where the menu's hand-over and backdrop stand.
    private void HandOverToBoard(Trial trial)
    {
        var backdropFrom = open.DrawnBackdrop;
        var coveredFrom = open.HandOver();

        // A default bookmark opens the board fresh. The covered and backdrop values let it
        // continue from the menu's current state rather than start over.
        OpenBoard(trial, resume: default, coveredFrom, backdropFrom: backdropFrom);
    }

    private void OpenBoard(Trial trial, LeaderboardView.Bookmark? resume = null, float coveredFrom = 0f, float backdropFrom = 0f)
    {
        ShowBoard(new LeaderboardView(
            BoardSubject.ForTrial(trial),
            SetBoardDim,
            OnBoardClosed,
            (t, replay, race) => StartGhost(t, replay, race),
            resume,
            coveredFrom: coveredFrom,
            backdropFrom: backdropFrom) {
            OnSubjectChanged = SelectRowOf,
        });
    }

    // The board owns the dimming from the moment it is opened. A handed-over menu is released first.
    private void SetBoardDim(float opened)
    {
        // The first dim update from the board frees the menu that handed over to it, and the
        // board's dimming replaces the menu's from then on.
        if (open?.HandedOver == true) { open.Release(); open = null; }
        SetDim(Motion.DimUnder(opened, Motion.BoardUnderDim));
    }

    // Starts a replay or a race picked on the board.
    private void StartGhost(Trial trial, Replay replay, bool race)
    {
        view.Focused = false;

        // Remembered so the board can be reopened on return.
        ReturnBoard = view.CurrentBookmark;
        Add(new Coroutine(StartRoutine(trial, replay, race, fromBoard: true)));
    }

    // Reopens the board a run was started from, over its own row of this list.
    protected override bool Reopen()
    {
        // The board reopens only while the selection still sits on the trial the bookmark was
        // taken on. On a mismatch the bookmark is left in place.
        if (resumeBoard is not { } bookmark
            || menu.Current is not TrialRow row
            || bookmark.SubjectId != row.Trial.Id)
            return false;

        resumeBoard = null;
        OpenBoard(row.Trial, resume: bookmark);
        return true;
    }

    // Paging moved the board onto another trial: this page's cursor follows, and the page with it.
    private void SelectRowOf(BoardSubject shown)
    {
        var index = rows.FindIndex(row => row.Trial.Id == shown.Id);
        if (index >= 0)
            SelectRow(rows[index]);
    }

    private void Start(Trial trial)
    {
        Add(new Coroutine(StartRoutine(trial)));
    }

    private void WatchPb(Trial trial)
    {
        if (TryLoadPb(trial, out var replay))
            Add(new Coroutine(StartRoutine(trial, replay)));
    }

    private void Race(Trial trial)
    {
        if (TryLoadPb(trial, out var replay))
            Add(new Coroutine(StartRoutine(trial, replay, race: true)));
    }

    private void SubmitPb(Trial trial)
    {
        var record = TrialRecords.Get(trial.Id);

        // A record past the replay cap with no replay saved is submitted without one.
        var uncapped = record != null
            && !ReplayStore.Exists(trial.Id)
            && !trial.FitsReplayLimit(record.BestTicks);

        // Without a loadable replay nothing is submitted. A replay that fails to load shows a
        // notice instead.
        if (uncapped)
        {
            Uploader.Start(trial, null, ReportUpload);
        }
        else if (TryLoadPb(trial, out var replay))
        {
            Uploader.Start(trial, replay, ReportUpload);
        }
    }

    // Removes the local record; the leaderboard keeps its entry.
    private static void DeletePb(Trial trial)
    {
        // When no local record was removed, nothing is adopted.
        if (!TrialRecords.Delete(trial.Id))
            return;

        // The server's time, where there is one, is adopted in its place.
        var server = Standings.RecordFor(trial);

        if (server?.Ticks is { } ticks)
            TrialRecords.Adopt([(trial.Id, ticks, server.AchievedAt ?? DateTime.UtcNow)]);
    }

    private void ReportUpload(Upload upload)
    {
        // The upload reports back later, and the notice is shown only if this screen is still
        // current by then.
        if (!IsCurrentScreen)
            return;

        var (message, error) = Uploader.Describe(upload);
        notice.Show(message, ScreenLayout.NoticeSeconds, error);
    }

    private bool TryLoadPb(Trial trial, out Replay replay)
    {
        if (ReplayStore.TryLoadPb(trial, out replay, out var badReplay))
            return true;

        if (badReplay != null)
            notice.Show(badReplay, ScreenLayout.NoticeSeconds, warning: true);

        return false;
    }

    // Wipes out of the overworld, then starts the trial, its replay or a race against it.
    private IEnumerator StartRoutine(Trial trial, Replay replay = null, bool race = false, bool fromBoard = false)
    {
        // A fresh run forgets whatever board an earlier one had open; one started from a board
        // keeps the memory just taken of it.
        if (!fromBoard)
            ReturnBoard = null;

        // The mini board is refreshed for a run or a race, not for a plain replay.
        if (replay == null || race)
            Standings.RefreshMiniBoard(trial);

        // A slide cut short here leaves no outgoing list on screen under the wipe.
        FinishSwitch();
        menu.Focused = false;
        Focused = false;

        AreaData.Get(trial.Run.Sid).Wipe(Overworld, false, null);
        Audio.SetMusic(null);
        Audio.SetAmbience(null);

        // Gives the wipe half a second before the run takes over the scene.
        yield return 0.5f;

        if (race)
            RunManager.StartRace(trial, replay);
        else if (replay != null)
            RunManager.StartReplay(replay);
        else
            RunManager.StartTrial(trial);
    }

    // The campaign's name, switch arrows, an event's timing and the campaign's total, above
    // each list on screen.
    protected override void RenderHeader()
    {
        if (menu != null)
            DrawCampaignHeader(Campaign, menu.X, menu.Alpha, menu.Focused);
        if (outgoing != null)
            DrawCampaignHeader(outgoingCampaign, outgoing.X, outgoing.Alpha, false);
    }

    private void DrawCampaignHeader(Campaign campaign, float atX, float alpha, bool active)
    {
        var dim = RowLayout.Dim * alpha;
        var full = Color.White * alpha;

        TextOutline.Draw(campaign.Name,
            new Vector2(atX, NameY), new Vector2(0.5f, 0.5f), NameScale, full);

        // Arrows either side of the name where there is another campaign to switch to,
        // highlighted while the list has focus.
        if (Listed.Count > 1)
        {
            var arrows = active ? TrialsMenu.Highlight * alpha : dim;
            var arrow = GFX.Gui["dotarrow_outline"];
            // Half the scaled name width plus the gap. For example, a name measuring 400 gives 400
            // × 0.8 / 2 + 50 = 210 px either side of centre.
            var gap = ActiveFont.Measure(campaign.Name).X * NameScale / 2f + ArrowGap;

            arrow.DrawCentered(new Vector2(atX + gap, NameY), arrows);
            // The same arrow, flipped horizontally for the left side.
            arrow.DrawCentered(new Vector2(atX - gap, NameY), arrows, new Vector2(-1f, 1f));
        }

        var timed = Events.Of(campaign);
        if (timed != null)
            TextOutline.DrawDim(EventTiming.PhaseText(timed),
                new Vector2(atX, TimingY), new Vector2(0.5f, 0.5f), TotalScale, dim);

        // The total stays hidden under a notice.
        if (!notice.Showing)
            DrawTotal(campaign, timed != null, atX, alpha);
    }

    private static void DrawTotal(Campaign campaign, bool isEvent, float atX, float alpha)
    {
        var totals = TrialRecords.Totals(campaign);
        // A campaign with no total draws nothing in this spot.
        if (totals.TotalTicks is not { } total)
            return;

        var label = Dialog.Clean(isEvent ? "climbtrials_trials_event_total" : "climbtrials_trials_campaign_total");
        var time = TimeText.Format(total);
        var style = TimeText.Hud.At(TotalScale);

        var labelWidth = ActiveFont.Measure(label).X * TotalScale;
        var joined = labelWidth + TotalLabelGap + TimeText.Width(time, style);
        // Label, gap and time are centred as one group. For example, a label measuring 300 gives
        // 180 px at scale 0.6, and with a 120 px time that makes 180 + 16 + 120 = 316, so the
        // group starts 158 px left of atX.
        var left = atX - joined / 2f;

        TextOutline.Draw(label,
            new Vector2(left, ScreenLayout.NoticeY), new Vector2(0f, 0.5f), TotalScale, Color.White * alpha);

        var center = ScreenLayout.NoticeY + TimeText.Height(style) / 2f;
        TimeText.Draw(new Vector2(left + labelWidth + TotalLabelGap, center), time, style,
            MedalIcon.TextColor(totals.Medal) * alpha);
    }
}
