using System.Collections.Generic;
using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Online;
using Celeste.Mod.ClimbTrials.Runs;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

public static class ButtonRow
{
    public const float Y = 1024f;
    /// <summary>The right edge the row ends at, the same for every screen that has one.</summary>
    public const float RightEdge = 1880f;
    public const float CenterX = 960f;
    public const float Scale = 0.5f;
    const float Spacing = 32f;

    /// <summary>
    /// On a controller the prompt names the pause button; otherwise it names ESC.
    /// </summary>
    public static (string Label, VirtualButton Button) MenuPrompt => (
        Dialog.Clean("climbtrials_open_menu"), Input.GuiInputController() ? Input.Pause : Input.ESC);

    public static float Width(string label, VirtualButton button) => Scale * ButtonUI.Width(label, button);
    public static void DrawCenter(string label, VirtualButton button, float alpha, float centerX = CenterX) =>
        ButtonUI.Render(new Vector2(centerX, Y), label, button, Scale, 0.5f, 0f, alpha);

    /// <summary>Lined up at the right edge in order, each <see cref="Spacing"/> past the last. Takes them as a plain collection rather than
    /// `params`, because a tuple in a `params` array is read as an argument pair instead of one tuple element.</summary>
    public static void DrawRight(float alpha, IEnumerable<(string Label, VirtualButton Button)> prompts)
    {
        // A horizontal justify of 1 puts each prompt's right edge at this point, so the row grows
        // leftward.
        var at = new Vector2(RightEdge, Y);
        foreach (var (label, button) in prompts)
        {
            ButtonUI.Render(at, label, button, Scale, 1f, 0f, alpha);
            // For example, a prompt whose ButtonUI width is 200 takes 100 at Scale 0.5, so the
            // next prompt's right edge lands at 1880 - 100 - 32 = 1748.
            at.X -= Width(label, button) + Spacing;
        }
    }
}

/// <summary>A screen listing a set of campaigns, each opening its trials when pressed. Shared by the campaign list and an event's list.
///
/// The journal button opens the highlighted campaign's board straight away.</summary>
public abstract class CampaignListScreen : ListScreen
{
    readonly List<CampaignRow> rows = [];

    protected abstract IEnumerable<SlidingRow> ListedRows();

    protected override int ScreenDepth => 2; // Over the panel's clouds, under the gold node flying in.

    protected override TrialsMenu BuildMenu()
    {
        var menu = new TrialsMenu();
        // Emptied on every rebuild so a second build leaves no rows from the earlier menu.
        rows.Clear();
        foreach (var row in ListedRows())
        {
            menu.Add(row);
            // Any listed row that isn't a CampaignRow is a spacer.
            if (row is not CampaignRow medaled)
            {
                // A spacer: nothing to open, so a press only buzzes.
                row.Pressed(() => Audio.Play(SFX.ui_main_button_invalid));
                continue;
            }
            var campaign = medaled.Campaign;
            medaled.Pressed(() => Open(campaign));
            // The description is attached only when the row allows it and the text is non-empty.
            if (medaled.ShowsDescription && !string.IsNullOrEmpty(campaign.Description))
                RowDescription.Attach(menu, medaled, campaign.Description);
            // Only campaign rows go in here, so indices into this list skip spacers and must be
            // mapped through menu.Items before use as a selection.
            rows.Add(medaled);
        }
        menu.OnCancel = GoBackTo<OuiHub>;
        return menu;
    }

    // While a board is open, the inputs and the prompts showing are the board's, not the list's.
    protected bool BoardOpen => view != null;
    protected override bool BoardPromptShown => view == null && menu?.Current is CampaignRow;

    public override void Update()
    {
        base.Update();
        // The journal button is ignored while a board is open, before the menu exists, or while
        // the menu is unfocused.
        if (view != null || menu == null || !menu.Focused || !Input.MenuJournal.Pressed) return;
        if (menu.Current is CampaignRow { Campaign: var campaign })
        {
            Audio.Play(SFX.ui_main_button_select);
            OpenBoard(campaign);
        }
        else if (menu.Current != null) Audio.Play(SFX.ui_main_button_invalid);
    }

    /// <summary>
    /// The dim follows the board's open state, and stepping subjects moves the list's highlight
    /// along with it.
    /// </summary>
    void OpenBoard(Campaign campaign) => ShowBoard(new LeaderboardView(BoardSubject.ForCampaign(campaign),
        opened => SetDim(Motion.DimUnder(opened, Motion.BoardUnderDim)), OnBoardClosed)
    { OnSubjectChanged = SelectRowOf });

    /// <summary>Stepping a board through the listed campaigns lands the highlight on the one on screen, so the list still matches it afterward. A subject
    /// with no row in this list keeps the prior highlight.</summary>
    void SelectRowOf(BoardSubject shown)
    {
        // Matched by Id, since each sibling subject is a freshly built object.
        var at = rows.FindIndex(row => row.Campaign.Id == shown.Id);
        if (at >= 0) SelectRow(rows[at]);
    }

    protected override int InitialSelection(Oui from)
    {
        OuiTrials.ReturnBoard = null;
        // Only ever nonnegative coming back from a campaign this list holds.
        var at = from is OuiTrials fromTrials ? rows.FindIndex(row => row.Campaign.Id == fromTrials.Campaign.Id) : -1;
        // Falls back to the first item when arriving from anywhere else.
        return at >= 0 ? menu.Items.IndexOf(rows[at]) : 0;
    }

    void Open(Campaign campaign)
    {
        Audio.Play(SFX.ui_main_button_select);
        // Unfocused first so the list takes no more input while the overworld switches screens.
        menu.Focused = false;
        Overworld.Goto<OuiTrials>().Campaign = campaign;
    }
}

/// <summary>A campaign in a list, sized for rows that slide: its name and trial count on the left and its time, medal and rank down the right edge.</summary>
public class CampaignRow(Campaign campaign) : SlidingRow
{
    const float CountGap = 24f;
    const float CountScale = 0.8f;
    const float ColumnInset = 32f;

    public readonly Campaign Campaign = campaign;
    /// <summary>Whether this list shows the campaign's own flavor text under its row.</summary>
    public virtual bool ShowsDescription => true;

    /// <summary>Whether this row shows its trial count beside the name.</summary>
    public virtual bool ShowsCount => true;

    string CountText => TrialText.Pluralize(Campaign.Trials.Count, null, "climbtrials_campaign_trial", "climbtrials_campaign_trials");

    /// <summary>The name and, beside it, the trial count at a smaller scale.</summary>
    public override float LeftWidth() => ActiveFont.Measure(Campaign.Name).X
        + (ShowsCount ? CountGap + ActiveFont.Measure(CountText).X * CountScale : 0);
    public override float RightWidth() => RowLayout.RightColumnWidth;

    public override void Render(Vector2 position, bool highlighted)
    {
        float alpha = Container.Alpha;
        var start = RowStart(position);
        // The right column ends ColumnInset short of the container's right edge.
        float right = start.X + Container.Width - ColumnInset;
        var ink = highlighted ? Container.HighlightColor : Color.White;
        TextOutline.Draw(Campaign.Name, start, new Vector2(0, 0.5f), 1, ink * alpha);

        if (ShowsCount)
        {
            // The count starts one CountGap past the name's full-scale width, the same span
            // LeftWidth adds up.
            float tallyX = ActiveFont.Measure(Campaign.Name).X + CountGap;
            ActiveFont.Draw(CountText, start + new Vector2(tallyX, 0),
                new Vector2(0, 0.5f), Vector2.One * CountScale, RowLayout.Dim * alpha);
        }

        var record = TrialRecords.Totals(Campaign);
        // With no total time the time text is null, and the rank is null when there is no
        // standing.
        DrawRightColumn(record.TotalTicks is { } total ? TimeText.Format(total) : null,
            record.Medal, Standings.CampaignStandingFor(Campaign)?.Rank, right, start.Y, alpha);
    }
}
