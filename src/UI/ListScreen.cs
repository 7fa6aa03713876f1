using System.Collections;
using Celeste.Mod.ClimbTrials.Online;
using Celeste.Mod.ClimbTrials.Replays;
using Celeste.Mod.ClimbTrials.Runs;
using Celeste.Mod.ClimbTrials.Interop;

namespace Celeste.Mod.ClimbTrials.UI;

// List screens cross-fade rather than share one oui so their menus can't overlap mid leave
public abstract class ListScreen : Oui
{
    public const float OnScreenX = 960f;
    public const float TitleY = 120f;
    public const float TitleScale = 1.6f;

    // Left edge of the offline label
    private const float OfflineX = 60f;
    private const float OfflineScale = 0.5f;
    private const float PollSeconds = 60f;

    protected TrialsMenu menu;
    protected LeaderboardView view; // a board pushed from this screen's menu
    protected string hintKey; // the line under the menu, null for none
    protected float alpha;
    private float sinceFetch;

    // How far the title is raised above its usual spot
    protected virtual float TitleLift => 0f;

    protected readonly TransientText notice = new();
    private string hintText;
    private string modsWarning;
    protected float screenX = OnScreenX;
    private float dim = 1f;

    // The card stack shows each screen deeper than the one in front
    protected abstract int ScreenDepth { get; }

    // The server's state as this screen reports it
    protected virtual StandingsState ServerState => Standings.HubState;

    // The dialog key of this screen's title
    protected virtual string TitleKey => "climbtrials_campaigns_title";

    // The biggest depth wins: hub, Campaigns, trial
    public static int DepthOf(Oui other) => other switch
    {
        ListScreen screen => screen.ScreenDepth,
        OuiClimbTrialsOptions => OuiClimbTrialsOptions.ScreenDepth,
        _ => 0
    };

    /// <summary>
    /// Next counts too, so a screen still sliding in already reports itself current.
    /// </summary>
    protected bool IsCurrentScreen => Overworld.Current == this || Overworld.Next == this;

    protected abstract TrialsMenu BuildMenu();
    protected abstract int InitialSelection(Oui from);

    // Entering screens slide in from the side of the screen they came from
    public override IEnumerator Enter(Oui from)
    {
        // Only a cold start with no screen before this one snaps the mountain camera and hides
        // Maddy; a slide from another screen keeps the view it had.
        if (from == null)
        {
            Overworld.Mountain.SnapCamera(-1, new MountainCamera(new Vector3(0f, 6f, 12f), MountainRenderer.RotateLookAt), false);
            Overworld.Mountain.GotoRotationMode();
            Overworld.Maddy.Hide(true);
        }
        ReplayStore.Refresh(); // the hub's playbar needs the cache on every visit
        // Built once per entry, so a hint key set before Enter takes effect on this visit.
        hintText = hintKey == null ? null : $"{Dialog.Clean("climbtrials_hint_prefix")} {Dialog.Clean(hintKey)}";
        modsWarning = ModCheck.OthersLoaded ? ModCheck.MenuWarning() : null;
        FetchOnline();
        // Resetting after the fetch keeps the next poll a full 60 seconds away.
        sinceFetch = 0f;

        menu = BuildMenu();
        menu.Selection = InitialSelection(from);
        // The menu stays unfocused until the slide ends, so input can't act on rows that are still
        // moving.
        menu.Focused = false;
        Scene.Add(menu);
        menu.Current?.OnEnter?.Invoke();
        Visible = true;

        bool handedOver = Reopen();
        // Coming back from a deeper screen gives -1 and flips the slide; equal depths slide as +1.
        float exit = DepthOf(from) > ScreenDepth ? -1f : 1f;
        if (from != null)
        {
            // Starts one slide distance off, 120 px times exit, at zero alpha, so no frame is drawn
            // at rest before the slide.
            PlaceSlide(exit * Motion.SlideDistance, 0f);
            yield return Motion.EnterScreen(exit, PlaceSlide);
        }
        PlaceSlide(0f, 1f);
        // A screen that handed focus elsewhere in Reopen must not take it back here.
        if (handedOver) yield break;

        menu.Focused = true;
        Focused = true;
    }

    // Departing screens carry their title, rows, and boards off with them
    public override IEnumerator Leave(Oui next)
    {
        Focused = false;
        notice.Clear();
        CancelTransitions();
        DiscardBoard();
        menu.Focused = false;

        float exit = DepthOf(next) > ScreenDepth ? -1f : 1f;
        // If the screen is entered again mid slide, menu points at a new one and this slide stops
        // placing it.
        var leaving = menu;
        yield return Motion.LeaveScreen(this, exit,
            (offset, shown) => { if (menu == leaving) PlaceSlide(offset, shown); }, () => Gone(leaving));
    }

    private void Gone(TrialsMenu leaving)
    {
        leaving.RemoveSelf();
        if (menu != leaving) return; // a later visit built another since
        menu = null;
        Visible = false;
    }

    private void PlaceSlide(float offset, float shown)
    {
        screenX = OnScreenX + offset;
        alpha = shown;
        menu.X = screenX;
        // The board dim always multiplies in, so a dimmed screen stays dimmed through slides.
        menu.Alpha = alpha * dim;
    }

    // Draws what a screen shows under its title
    protected virtual void RenderHeader() { }

    // Stops the timed gates a screen may run between passes of the menu
    protected virtual void CancelTransitions() { }

    // Ranks already served cover the hub's screens, a screen pushing rows asks again
    protected virtual void RefreshStandings() => Standings.EnsureFreshHub();

    private void FetchOnline()
    {
        Identity.EnsureRegistered();
        RefreshStandings();
    }

    // Returns to an earlier screen
    protected void GoBackTo<T>() where T : Oui
    {
        menu.Focused = false;
        Audio.Play(SFX.ui_main_button_back);
        Overworld.Goto<T>();
    }

    protected void ShowBoard(LeaderboardView board)
    {
        menu.Focused = false;
        Focused = false;
        view = board;
        Scene.Add(view);
    }

    protected void OnBoardClosed(BoardSubject shown)
    {
        view = null;
        RefreshStandings();
        menu.Focused = true;
        Focused = true;
    }

    private void DiscardBoard()
    {
        if (view == null) return;
        view.Discard();
        view = null;
        // Undims because the board that dimmed the screen is gone.
        SetDim(1f);
    }

    // True for a screen that hands its focus elsewhere on entering
    protected virtual bool Reopen() => false;

    // Moves the menu's cursor to the given row
    protected void SelectRow(TextMenu.Item row)
    {
        // Reselecting the current row fires no leave or enter.
        if (menu.Current == row) return;
        // OnLeave fires before the index moves and OnEnter after, so each row sees its own leave
        // and enter.
        menu.Current?.OnLeave?.Invoke();
        menu.Selection = menu.Items.IndexOf(row);
        menu.Current?.OnEnter?.Invoke();
    }

    protected void SetDim(float value)
    {
        dim = value;
        // menu is null once a leave has finished.
        if (menu != null) menu.Alpha = alpha * dim;
    }

    private void DrawOfflineLabel()
    {
        string key = ClimbTrialsModule.Settings.OfflineMode ? "climbtrials_offline_mode" :
            ServerState == StandingsState.Offline ? "climbtrials_offline" : null;
        if (key != null) TextOutline.DrawDim(Dialog.Clean(key), new Vector2(OfflineX, 1024f), new Vector2(0f, 0.5f), OfflineScale, alpha);
    }

    public override void Update()
    {
        base.Update();
        notice.Update(Engine.RawDeltaTime);
        // Polling and the practice toggle need both the screen and its menu focused, so an open
        // board or a slide pauses them; the notice still times out.
        if (!Focused || menu?.Focused != true) return;

        if (ClimbTrialsModule.Settings.ToggleSpeedrunTool.Pressed && SpeedrunToolBridge.Loaded) ToggleSpeedrunTool();

        // Counted in real time, so polling keeps its pace while the game is paused or slowed.
        sinceFetch += Engine.RawDeltaTime;
        if (sinceFetch < PollSeconds) return;
        sinceFetch = 0;
        ServerClient.RunWithoutIcon(FetchOnline);
    }

    // Raw bind with no stand-in key, gated alongside every other Live screen input
    private void ToggleSpeedrunTool()
    {
        ClimbTrialsModule.Settings.ToggleSpeedrunTool.ConsumePress();
        SpeedrunToolBridge.Toggle(out string status);
        notice.Show(Dialog.Clean(status), ScreenLayout.NoticeSeconds, false);
    }

    public override void Render()
    {
        // Nothing draws before the first slide frame or after a leave fades out.
        if (alpha <= 0f) return;
        float a = alpha * dim;

        TextOutline.Draw(Dialog.Clean(TitleKey), new Vector2(screenX, TitleY - TitleLift),
            new Vector2(0.5f, 0.5f), TitleScale, Color.White * a);
        RenderHeader();
        if (BoardPromptShown) ButtonRow.DrawCenter(Dialog.Clean("climbtrials_trials_leaderboard"), Input.MenuJournal, a, OnScreenX);
        DrawOfflineLabel();
        // The hint steps aside while an attempt note speaks from the same spot
        notice.Render(new Vector2(screenX, ScreenLayout.NoticeY), ScreenLayout.NoticeScale, a);
        if (hintText != null && !notice.Showing)
            TextOutline.DrawDim(hintText, new Vector2(screenX, ScreenLayout.NoticeY), new Vector2(0.5f, 0.5f), ScreenLayout.NoticeScale, a);
        // With the practice tool enabled its status stands in for the mods warning
        string modNote = SpeedrunToolBridge.Enabled ? Dialog.Clean("climbtrials_practice_status") : modsWarning;
        if (modNote != null)
            TextOutline.Draw(modNote, new Vector2(screenX, ScreenLayout.StatusY), new Vector2(0.5f, 0.5f), 0.45f, Color.White * 0.7f * a);
    }

    // Whether the leaderboard prompt shows under the menu
    protected virtual bool BoardPromptShown => false;
}
