using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Online;
using Celeste.Mod.ClimbTrials.Runs;
using Celeste.Mod.Core;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Celeste.Mod.ClimbTrials.UI;

/// <summary>The leaderboard standing: a header row with the board's title, then one row per entry with its rank, name and time,
/// and the player's own standing pinned below the list.</summary>
public class BoardMenu : TextMenu
{
    /// <summary>The header's slot: it switches the board rather than opening an entry.</summary>
    public const int HeaderSlot = -1;

    /// <summary>The row set apart at the bottom as your own standing.</summary>
    public const int OwnSlot = -2;

    /// <summary>The size of the marker shown beside a watched or compared ghost's name.</summary>
    private const float WatchStatusScale = 0.5f;

    /// <summary>Where that marker sits, to the left of the name.</summary>
    private const float WatchStatusGap = 24f;

    /// <summary>How a team tag is told apart from the name beside it: smaller, since the name is the thing a row is found by.</summary>
    private const float TeamTagScaleOfName = 0.8f;

    /// <summary>The gap between a team tag and the name beside it.</summary>
    private const float TeamTagGap = 16f;

    /// <summary>The team tag's scale, relative to the name's 0.75.</summary>
    private const float TeamTagScale = TeamTagScaleOfName * BoardLayout.TextScale;

    /// <summary>Paging: -1 for the previous page, 1 for the next.</summary>
    public Action<int> OnPage;

    /// <summary>The header's arrows: -1 for left, 1 for right.</summary>
    public Action<int> OnSwitch;

    /// <summary>Opening the pressed entry.</summary>
    public Action<BoardRow> OnEntry;

    /// <summary>Whether the header, the pinned row and the page arrows are drawn at all.</summary>
    public bool HeaderVisible = true;

    /// <summary>Where the list rows sit horizontally, apart from the menu's own position.</summary>
    public float EntryOffsetX;

    /// <summary>The list rows' own fade.</summary>
    public float EntryAlpha = 1f;

    /// <summary>The direction of a page move still loading, whose arrow is not highlighted meanwhile.</summary>
    public int LoadingDirection;

    /// <summary>Whether the rows show at all: held at zero while a page loads, so the one that arrives rises from nothing.</summary>
    public float RowsAlpha = 1f;

    /// <summary>A menu this one replaces, discarded once this one is added.</summary>
    public BoardMenu MenuToDiscard;

    /// <summary>A menu whose header is hidden once this one is added, so the two don't both show one.</summary>
    public BoardMenu MenuLosingHeader;
    private readonly BoardPage page;
    private readonly MenuKeys keys;
    private readonly HeaderRow header;
    private readonly List<EntryRow> entries = [];
    private readonly EntryRow own;

    /// <summary>Whether this menu steps its own raw input, held beside Focused rather than being it.</summary>
    private bool driven;

    /// <summary>Set once discarded, so a later join to a scene removes it again.</summary>
    private bool discarded;

    /// <summary>The time font at size 0.75, shared by every measure and draw of a row so nothing drifts apart.</summary>
    private static TimeStyle Style => TimeText.Hud.At(BoardLayout.TextScale);

    public BoardMenu(BoardSubject subject, BoardPage page, bool switchable, MenuKeys keys)
    {
        this.page = page;
        this.keys = keys;
        AutoScroll = false;
        InnerContent = InnerContentMode.TwoColumn;
        Justify = new Vector2(0.5f, 0f);
        HighlightColor = TrialsMenu.Highlight;
        MinWidth = BoardLayout.MinWidth;
        ItemSpacing = BoardLayout.ItemSpacing;

        Add(header = new HeaderRow(subject, page, switchable));
        // A board put up before its page holds only the header, and HasEntries and HasPage stay
        // false, so no page arrows are drawn.
        if (page is null) return;

        // Measured before any row is built, so every name column starts at the same place.
        float tagColumnWidth = MeasureTagColumnWidth(page);

        for (int slot = 0; slot < page.Rows.Count; slot++)
        {
            EntryRow entry = new(page.Rows[slot], subject, page.BoardMode, tagColumnWidth, pinned: false);
            entries.Add(entry);
            Add(entry);
        }

        // An own-time board with nothing listed shows the player's standing as an ordinary list
        // row. own then stays null, and selecting OwnSlot reaches that row through LastEntry.
        if (page.BoardMode == BoardMode.OwnTimeOnly && page.Rows.Count == 0 && page.Me is not null)
        {
            EntryRow entry = new(page.Me, subject, page.BoardMode, tagColumnWidth, pinned: false);
            entries.Add(entry);
            Add(entry);
        }
        else if (page.Me is not null && page.Rows.Count > 0)
        {
            // Pinned to the list's end: the gap takes the space of the rows this page lacks, so the pinned row always lands in the same place.
            int empty = BoardLayout.PageRows - page.Rows.Count;
            // A page from BoardPage.From holds at most 15 rows. With 10 rows the gap is 5 × 45 +
            // 12 = 237; the extra 12 leaves room for the divider drawn above the pinned row.
            Add(new Gap(empty * BoardLayout.RowHeight + 12f));
            Add(own = new EntryRow(page.Me, subject, page.BoardMode, tagColumnWidth, pinned: true));
        }
    }

    /// <summary>The width of the tag column on the rows' left - the widest tag any returned row shows, own included,
    /// or nothing at all when none of them has one.</summary>
    private static float MeasureTagColumnWidth(BoardPage page)
    {
        // A copy, so adding the own row leaves the page's list as it is.
        List<BoardRow> shown = [.. page.Rows];
        if (page.Me is not null) shown.Add(page.Me);

        // DefaultIfEmpty keeps Max from throwing when no row shows a tag.
        float widest = shown.Where(row => row.ShowsTeamTag)
            .Select(row => ActiveFont.Measure(row.TeamTag).X * TeamTagScale).DefaultIfEmpty(0f).Max();
        // The gap is added only when some tag has width: a widest tag of 60 gives a column of 76.
        return widest <= 0f ? 0f : widest + TeamTagGap;
    }

    /// <summary>How far the header's second line lifts the board: nothing when the header carries one line only.</summary>
    public float TopLift => header.HasSecondLine ? BoardLayout.SecondLineGrowth : 0f;

    public BoardPage Page => page;

    /// <summary>Whether the page now being shown has any rows at all.</summary>
    public bool HasEntries => entries.Count > 0;

    /// <summary>Whether this menu takes input: its own flag where it steps raw input, Focused otherwise.</summary>
    public bool HasFocus => keys.Raw ? driven : Focused;

    /// <summary>Whether the menu has anything to step through at all - the header, or any entry.</summary>
    private bool HasHoverable => Items.Exists(item => item.Hoverable);

    /// <summary>
    /// Fifteen rows of 45, the height a full page takes, used to centre the page arrows.
    /// </summary>
    public static float EntriesSpan => 675f;

    /// <summary>The entry the cursor is on while this menu has focus, or none.</summary>
    public BoardRow HoveredRow => HasFocus && Current is EntryRow entry ? entry.Row : null;

    /// <summary>
    /// The header counts as slot -1, the pinned row as -2, and list rows from 0.
    /// </summary>
    public int Slot => Current is not EntryRow { } entry ? HeaderSlot : entry == own ? OwnSlot : entries.IndexOf(entry);

    /// <summary>
    /// Number is 1-based: page 1 of 1 has a page in neither direction, and a menu without a page
    /// has none.
    /// </summary>
    public bool HasPage(int direction) => page is null ? false : direction > 0 ? page.Number < page.Count : page.Number > 1;

    /// <summary>Selects a slot, falling back to the header, or the first entry where the header can't be selected.</summary>
    public void SelectSlot(int slot)
    {
        // A slot past the last row clamps to the last one. OwnSlot with no pinned row falls to the
        // last list row.
        Item target = slot switch
        {
            OwnSlot => own ?? LastEntry,
            >= 0 when entries.Count > 0 => entries[Math.Min(slot, entries.Count - 1)],
            _ => null,
        };
        // The header is selectable only when switchable; otherwise the first list row takes its
        // place, then the pinned one.
        if (target is null || slot == HeaderSlot) target = header.Selectable ? header : FirstEntry ?? own;
        Selection = target is null ? 0 : Items.IndexOf(target);
    }

    private Item FirstEntry => entries.Count > 0 ? entries[0] : null;

    private Item LastEntry => entries.Count > 0 ? entries[^1] : null;

    public void SetFocus(bool focus)
    {
        // A board with nothing hoverable never takes focus, and RenderAsFocused follows
        // hoverability alone, not the focus asked for.
        focus &= HasHoverable;
        RenderAsFocused = HasHoverable;

        // Raw: the menu steps its own input, so Focused stays off and the own flag carries it. Otherwise Celeste's focus does.
        if (keys.Raw)
        {
            // Keeping Focused off stops base TextMenu.Update from stepping the selection a second
            // time.
            Focused = false;
            driven = focus;
        }
        else Focused = focus;
    }

    /// <summary>Stands this board's input down, whichever route it came through.</summary>
    public void StopInput()
    {
        Focused = false;
        driven = false;
    }

    /// <summary>Closes this board and whatever it was to replace.</summary>
    public void Discard()
    {
        // Set first, so a board discarded before it joins a scene removes itself again in Added.
        discarded = true;
        StopInput();
        Visible = false;
        RemoveSelf();
        // Replaced boards are discarded down the chain, and the link is dropped so Added can't
        // discard it a second time.
        MenuToDiscard?.Discard();
        MenuToDiscard = null;
    }

    /// <remarks>Adding doubles as a replacement: whatever this menu replaces is discarded and the header it takes over is hidden.</remarks>
    public override void Added(Scene scene)
    {
        base.Added(scene);
        MenuToDiscard?.Discard();
        MenuToDiscard = null;

        if (MenuLosingHeader is not null) MenuLosingHeader.HeaderVisible = false;
        MenuLosingHeader = null;

        // A board discarded before it joined its scene leaves again at once.
        if (discarded) RemoveSelf();
    }

    public override void Update()
    {
        HighlightColor = TrialsMenu.Highlight;

        if (HasFocus)
        {
            if (keys.PageDown)
            {
                // The press is consumed even when there is no page that way, so it reaches nothing
                // else.
                CoreModule.Settings.MenuPageDown.ConsumePress();
                if (HasPage(1))
                {
                    OnPage?.Invoke(1);
                    // Returns before Drive and base.Update, so the frame that pages doesn't also
                    // move the cursor.
                    return;
                }
            }
            else if (keys.PageUp)
            {
                CoreModule.Settings.MenuPageUp.ConsumePress();
                if (HasPage(-1))
                {
                    OnPage?.Invoke(-1);
                    return;
                }
            }

            if (keys.Raw) Drive();
        }

        base.Update();
    }

    /// <summary>Steps the menu from raw input: up and down move the selection, left, right and confirm go to the selected item.</summary>
    private void Drive()
    {
        if (keys.StepDown(this)) MoveSelection(1, true);
        else if (keys.StepUp(this)) MoveSelection(-1, true);

        if (Current is not { } item) return;

        if (keys.Left) item.LeftPressed();
        if (keys.Right) item.RightPressed();
        // Both hooks run, ConfirmPressed first, so a row's Pressed action fires through OnPressed.
        if (keys.Confirm) { item.ConfirmPressed(); item.OnPressed?.Invoke(); }
    }

    /// <summary>A page arrow dims where there is nothing to move to, and is highlighted while an entry is selected.</summary>
    private Color ArrowColor(int direction) => !HasPage(direction) ? Color.DarkSlateGray * Alpha
        : (RenderAsFocused && Current is EntryRow && LoadingDirection != direction ? TrialsMenu.Highlight : Color.White) * Alpha;

    /// <remarks>The page arrows are centered on the entries themselves rather than measured from the menu's own bottom.</remarks>
    public override void Render()
    {
        base.Render();

        // No page arrows are drawn without list rows or while the header is hidden.
        if (!HasEntries || !HeaderVisible) return;

        // Centred on the 675 span whatever the row count: below a 130 header, that is 130 + 337.5
        // under the menu's top.
        float arrowY = Position.Y + header.Height() + ItemSpacing + EntriesSpan / 2f;
        // At least 744 either side of centre; the half-width rule wins only once the width passes
        // 1360.
        float arrowX = Math.Max(BoardLayout.PageArrowX, Width / 2f + BoardLayout.PageArrowGap);
        MTexture dot = GFX.Gui["dotarrow_outline"];
        // An arrow dims where there is no page that way. It is highlighted only while an entry is
        // selected and its direction isn't the one loading.
        Color rt = ArrowColor(1), lt = ArrowColor(-1);
        Vector2 scale = Vector2.One;
        dot.DrawCentered(new Vector2(Position.X + arrowX, arrowY), rt, scale);
        dot.DrawCentered(new Vector2(Position.X - arrowX, arrowY), lt, scale * new Vector2(-1f, 1f));
    }

    /// <summary>Where the name column starts, inside a row's own span: a board without ranks opens on the name.</summary>
    private static float NameColumnX(BoardMode mode) => mode is BoardMode.OwnTimeOnly ? 0f : BoardLayout.NameX;

    /// <summary>A small team-colored tag drawn in the tag column before the name.</summary>
    private static void DrawTeamTag(BoardRow row, Vector2 tagAt, float alpha)
    {
        Color tagInk = row.TeamTagColor.Value * alpha;
        float tagDrop = 2.4f;
        TextOutline.Draw(row.TeamTag, tagAt + new Vector2(0f, tagDrop), new Vector2(0f, 0.5f), TeamTagScale, tagInk);
    }

    /// <summary>Marks a watched ghost's row, or the row of a ghost it's compared against, beside its name - only while a replay or a
    /// comparison is running.</summary>
    public static void DrawWatchStatus(BoardRow row, Vector2 at, Vector2 justify, float alpha)
    {
        // The marker shows only while a replay runs or comparisons are being planned.
        if (!RunManager.Replaying && !GhostComparisons.Planning) return;

        string text;
        Color color;
        if (GhostComparisons.IsWatched(row))
        {
            text = Dialog.Clean("climbtrials_marker_watching");
            color = Color.White;
        }
        else if (GhostComparisons.Find(row) is { } ghost)
        {
            text = Dialog.Clean("climbtrials_marker_ghost");
            color = GhostComparisons.NameColor(ghost.Color);
        }
        else
        {
            return;
        }

        Color inked = color * alpha;
        TextOutline.DrawDim(text, at, justify, WatchStatusScale, inked);
    }

    /// <summary>The first line - a title, and with arrows the board switch - with the runners count and the event's note under it.</summary>
    private class HeaderRow : Item
    {
        private readonly BoardSubject subject;
        private readonly BoardPage page;

        /// <summary>Whether the header carries switch arrows and can be selected.</summary>
        private readonly bool switchable;

        /// <summary>The mode in force: the page's own, or the event's own for a board built ahead of a page.</summary>
        private readonly BoardMode mode;

        /// <summary>Whether the board carries a runners count at all.</summary>
        private readonly bool runnersShown;

        /// <summary>Whether the event carries a note to show under the title.</summary>
        private readonly bool noteShown;

        public HeaderRow(BoardSubject subject, BoardPage page, bool switchable)
        {
            this.subject = subject;
            this.page = page;
            this.switchable = switchable;
            Selectable = switchable;
            // The page's mode wins, then the event's; with neither, FullTimes.
            mode = page?.BoardMode ?? subject.Event?.Info.BoardMode ?? BoardMode.FullTimes;
            // Own-time boards never show a runners count.
            runnersShown = mode != BoardMode.OwnTimeOnly;
            // Fixed at construction, so HasSecondLine and Height stay the same for the row's whole
            // life.
            noteShown = NoteText() is not null;
        }

        /// <summary>The skull beside the board's name, or none.</summary>
        private MTexture Skull => subject.Skull;

        /// <summary>The skull's width plus its gap, or nothing where no skull is shown.</summary>
        private float SkullSpan => Skull is null ? 0f : Skull.Width + BoardLayout.IconGap;

        /// <summary>Whether the header grows by a line: both the runners count and the note are shown.</summary>
        public bool HasSecondLine => runnersShown && noteShown;

        /// <summary>The event's note for this mode, or none where the subject has no event.</summary>
        private string NoteText()
        {
            EventCampaign campaign = subject.Event;
            return campaign is null ? null : EventTiming.BoardNote(campaign, mode);
        }

        /// <summary>
        /// 130, or 154 with both sub-lines; TopLift lifts the board by the same 24.
        /// </summary>
        public override float Height() => BoardLayout.HeaderHeight + (HasSecondLine ? BoardLayout.SecondLineGrowth : 0f);

        public override float LeftWidth() => SkullSpan + ActiveFont.Measure(subject.Name).X * BoardLayout.NameScale;

        public override void LeftPressed() => (Container as BoardMenu)?.OnSwitch?.Invoke(-1);

        public override void RightPressed() => (Container as BoardMenu)?.OnSwitch?.Invoke(1);

        public override void Render(Vector2 position, bool highlighted)
        {
            // A hidden header keeps its Height, so the rows below it don't move.
            if (!((BoardMenu)Container).HeaderVisible) return;

            float alpha = Container.Alpha;
            float centerX = position.X + Container.Width / 2f;
            // position is the row's vertical centre. The title sits 40 below the top, and the
            // sub-lines start 84 below it.
            float menuTop = position.Y - Height() / 2f;
            float rowY = menuTop + BoardLayout.NameY;
            float skullSpan = SkullSpan;
            float nameWidth = LeftWidth();
            float nameLeft = centerX - nameWidth / 2f;
            Skull?.DrawCentered(new Vector2(nameLeft + Skull.Width / 2f, rowY), Color.White * alpha);
            Color titleInk = (highlighted ? Container.HighlightColor : Color.White) * alpha;
            TextOutline.Draw(subject.Name, new Vector2(nameLeft + skullSpan, rowY), new Vector2(0f, 0.5f), BoardLayout.NameScale, titleInk);

            Color arrowInk = RowLayout.Dim * alpha;
            if (switchable)
            {
                Color arrows = highlighted ? titleInk : arrowInk;
                MTexture dot = GFX.Gui["dotarrow_outline"];
                // Clear of the name with a little left to spare.
                float arrowX = nameWidth / 2f + BoardLayout.ArrowGap;
                // A title 400 wide puts each arrow 250 from centre, 50 past the title's end.
                dot.DrawCentered(new Vector2(centerX + arrowX, rowY), arrows);
                dot.DrawCentered(new Vector2(centerX - arrowX, rowY), arrows, new Vector2(-1f, 1f));
            }

            if (page is null) return;

            float subLineY = menuTop + BoardLayout.RunnersY;
            // The count needs a known total. The note moves down only when the count is drawn, so
            // on its own it takes the first sub-line.
            if (runnersShown && page.Total is { } runners)
            {
                DrawHeaderLine(Dialog.Get("climbtrials_board_runners").Replace("{0}", $"{runners}"), centerX, subLineY, alpha);
                subLineY += BoardLayout.SecondLineGap;
            }

            if (noteShown && NoteText() is { } noteText) DrawHeaderLine(noteText, centerX, subLineY, alpha);
        }

        private static void DrawHeaderLine(string text, float centerX, float centerY, float alpha) =>
            ActiveFont.Draw(text, new Vector2(centerX, centerY), new Vector2(0.5f, 0.5f), Vector2.One * BoardLayout.RunnersScale, Colors.DimText * alpha);
    }

    /// <summary>One standing row, drawn as a flat table row rather than a pause-menu button.</summary>
    private class EntryRow : Item
    {
        /// <summary>The standing this row shows - its rank and its name, then its time (or dashes) on the right.</summary>
        public readonly BoardRow Row;

        /// <summary>What the board belongs to, asked for the medal a time shows.</summary>
        private readonly BoardSubject subject;

        /// <summary>The board's mode, which decides where the name column starts.</summary>
        private readonly BoardMode mode;

        /// <summary>The width of the tag column every row leaves before its name, so one board's names line up.</summary>
        private readonly float tagColumnWidth;

        /// <summary>Whether this is the board's own standing, kept out of the list and drawn at its end instead.</summary>
        private readonly bool pinned;

        /// <summary>The row's time as text, measured and drawn by the same rule.</summary>
        private readonly string time;

        public EntryRow(BoardRow row, BoardSubject subject, BoardMode mode, float tagColumnWidth, bool pinned)
        {
            Row = row;
            this.subject = subject;
            this.mode = mode;
            this.tagColumnWidth = tagColumnWidth;
            this.pinned = pinned;
            // A missing time is measured as a zero time, so RightWidth reserves the same space the
            // dashes are drawn in.
            this.time = row.Ticks is { } ticks ? TimeText.Format(ticks) : TimeText.TypicalTime;

            Selectable = true;

            // Only a trial's rows open anything, and a row without a time on a ranks-only board has nothing behind it.
            bool opens = row.Me || row.Ticks is not null || mode != BoardMode.RanksOnly;
            // A row that doesn't open stays selectable, and confirming it does nothing.
            if (subject.Trial is not null && opens)
                Pressed(() => (Container as BoardMenu)?.OnEntry?.Invoke(row));
        }

        public override float Height() => BoardLayout.RowHeight;

        // Measured exactly like the row is drawn.
        public override float LeftWidth() =>
            NameColumnX(mode) + tagColumnWidth + ActiveFont.Measure(Row.Name).X * BoardLayout.TextScale;

        public override float RightWidth() => TimeText.Width(time, Style);

        // Left/Right page the board.
        public override void LeftPressed() => (Container as BoardMenu)?.OnPage?.Invoke(-1);

        public override void RightPressed() => (Container as BoardMenu)?.OnPage?.Invoke(1);

        public override void Render(Vector2 position, bool highlighted)
        {
            BoardMenu m = (BoardMenu)Container;

            if (pinned)
            {
                // The pinned row carries a divider line above it and shows only alongside the header.
                if (!m.HeaderVisible) return;
                // The divider rises with the selection wiggle and sits 6 above the row's top,
                // inside the 12 the gap leaves.
                float lift = SelectWiggler.Value * 8f;
                float lineY = position.Y - lift - Height() / 2f - BoardLayout.RuleGap;
                Draw.Rect(position.X, lineY, Container.Width, 1f, Color.White * (BoardLayout.RuleAlpha * Container.Alpha));
                // The pinned row ignores EntryOffsetX, EntryAlpha and RowsAlpha, so it stays put
                // and visible while the list slides or fades.
                DrawRow(position, Container.Alpha, highlighted);
                return;
            }

            Vector2 left = position + new Vector2(m.EntryOffsetX, 0f);
            DrawRow(left, Container.Alpha * m.EntryAlpha * m.RowsAlpha, highlighted);
        }

        private void DrawRow(Vector2 left, float alpha, bool highlighted)
        {
            Color grey = (highlighted ? TrialsMenu.Highlight : Colors.DimText) * alpha;
            Vector2 leftJustify = new(0f, 0.5f);

            if (Row.Rank is { } rank)
                TextOutline.Draw(RankText.Format(rank), left, leftJustify, BoardLayout.TextScale, grey);

            float nameX = NameColumnX(mode);
            // The tag starts the column and the name starts after the full column width, so names
            // line up on rows with no tag.
            if (Row.ShowsTeamTag)
                DrawTeamTag(Row, left + new Vector2(nameX, 0f), alpha);
            Vector2 nameAt = left + new Vector2(nameX + tagColumnWidth, 0f);
            TextOutline.Draw(Row.Name, nameAt, leftJustify, BoardLayout.TextScale, grey);
            // The marker ends 24 left of the row's start, outside the rank column.
            BoardMenu.DrawWatchStatus(Row, left + new Vector2(-WatchStatusGap, 0f), new Vector2(1f, 0.5f), alpha);

            // The time is right-aligned against the row's right edge.
            Vector2 rightEnd = new(left.X + Container.Width - TimeText.Width(time, Style), left.Y + TimeText.Height(Style) / 2f);

            // The time starts at the row width less its own width, e.g. 1060 − 180 = 880, and
            // moves with EntryOffsetX like the rest of the row.
            if (Row.Ticks is null)
            {
                // No time at all: dim dashes stand in.
                TimeText.DrawHidden(rightEnd, Style, Colors.DimText * (BoardLayout.HiddenTimeAlpha * alpha));
                return;
            }

            // The time takes its medal's color, or the dim grey where it earns none.
            Medal medal = subject.ShownMedal(Row, mode);
            Color timeInk = medal == Medal.None ? Colors.DimText : MedalIcon.TextColor(medal);
            TimeText.Draw(rightEnd, time, Style, timeInk * alpha, false);
        }
    }

}
