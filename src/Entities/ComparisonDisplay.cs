using System;
using System.Collections.Generic;
using Celeste.Mod.ClimbTrials.Online;
using Celeste.Mod.ClimbTrials.Runs;
using Celeste.Mod.ClimbTrials.UI;
using Monocle;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.ClimbTrials.Entities;

/// <summary>
/// Shown down a corner of the screen: one row for the watched run and one for
/// each run compared with it. Each row gives the run's name, its time at the
/// furthest split of the watched run that it has reached, and its difference
/// from the watched run there.
/// <see cref="GhostComparisons"/> decides what is shown and keeps it all
/// current; this only draws what it says.
/// </summary>
[Tracked]
public class ComparisonDisplay : Entity
{
    private readonly record struct Line(
        string Name,
        Color NameColor,
        int Split,
        long Ticks,
        long Delta,
        int Rank,
        bool Watched)
    {
        public string Name { get; init; } = Name;

        public Color NameColor { get; init; } = NameColor;

        /// <summary>
        /// Which split of the watched run this line's time is measured at:
        /// the furthest it reached by then, which is -1 before any has been.
        /// </summary>
        public int Split { get; init; } = Split;

        public long Ticks { get; init; } = Ticks;

        /// <summary>This run's time minus the watched run's time at that split.</summary>
        public long Delta { get; init; } = Delta;

        /// <summary>The rank of the run, or <see cref="int.MinValue"/> for the
        /// watched run.</summary>
        public int Rank { get; init; } = Rank;

        public bool Watched { get; init; } = Watched;
    }

    // How many runs are shown at once.
    private const int MaxRows = 10;

    /// <summary>
    /// Rows are drawn 30 high but placed 29 apart, so each overlaps the one above by one pixel
    /// along the edge they share.
    /// </summary>
    private const float RowHeight = 30f;
    private const float TextBottom = 29f;
    private const float TextLeft = 16f;

    // The gap between the column of names and the column of times, and
    // between the times and the difference from the watched run.
    private const float ColumnGap = 18f;
    private const float DeltaGap = 14f;
    private const float RightPad = 24f;

    private const float TextScale = 0.45f;

    // How small a name is allowed to be made to fit its column. A run from
    // another player can be named anything, and it keeps its column whether
    // its name is longer or shorter than most.
    private const float NameMinFit = 0.65f;

    // Runs that have not yet reached the watched run's split are shown dim.
    private const float BehindAlpha = 0.45f;

    private const int BufferWidth = 720;
    private const int BufferHeight = 320;

    // The rows are drawn into a buffer of their own, and that buffer is what
    // ducks. The rows share an edge, so drawn straight on the screen their
    // outlines would build up where two of them meet.
    private readonly FadeBuffer layer;

    private float width;
    private float height;
    /// <summary>
    /// Fully shown until the first update eases it.
    /// </summary>
    private float duck = 1f;

    // A thin outline.
    private static readonly TimeStyle Style = TimeText.Hud.At(TextScale) with { Stroke = 1.7f };

    public ComparisonDisplay()
    {
        // Persistent, and updated through transitions and pauses, so it outlasts a scene change
        // and keeps easing while the game is paused.
        Tag = Tags.HUD | Tags.Persistent | Tags.TransitionUpdate | Tags.PauseUpdate;
        Add(layer = new FadeBuffer("climbtrials-comparisons", BufferWidth, BufferHeight, DrawRows));
        layer.Origin = new Vector2(0f, RunHudLayout.GhostBlockTop);
        layer.Visible = false;
    }

    public override void Update()
    {
        base.Update();
        // Width and height come from the last DrawRows, so this uses the previous frame's size,
        // and zero before the first draw.
        var bottom = RunHudLayout.GhostBlockTop + height;
        duck = RunHudLayout.ApproachDuck(duck, SceneAs<Level>(), width, bottom);
    }

    public override void Render()
    {
        layer.Visible = GhostComparisons.Showing;
        if (!layer.Visible)
            return;

        layer.Alpha = duck;
        base.Render();
    }

    /// <summary>
    /// The rows, into the buffer.
    /// </summary>
    private void DrawRows()
    {
        // `Visible` does not keep this method from being called, so it checks
        // again.
        if (!GhostComparisons.Showing)
            return;

        var lines = Lines();
        if (lines.Count == 0)
            return;

        // Lines always includes the watched run and Nearest always keeps it, so Find never falls
        // back to a default line here.
        Line watched = lines.Find(line => line.Watched);
        int watchedSplit = watched.Split;

        // The columns: one width for all the rows of each, so the numbers line
        // up in a column rather than each sitting after its own name.
        float nameWidth = 0f;
        float timeWidth = 0f;
        float deltaWidth = 0f;
        foreach (Line line in lines)
        {
            // NameScale already includes TextScale, so this is the width as drawn.
            nameWidth = Math.Max(nameWidth, ActiveFont.Measure(line.Name).X * NameScale(line.Name));
            timeWidth = Math.Max(timeWidth, TimeText.Width(TimeText.Format(line.Ticks), Style));
            deltaWidth = Math.Max(deltaWidth, TimeText.Width(TimeText.FormatDelta(line.Delta), Style));
        }

        // With names 100 wide, times 80 and differences 60: timeRight is 16 + 100 + 18 = 134,
        // deltaRight is 134 + 80 + 14 + 60 = 288, and the width is 312.
        float timeRight = TextLeft + nameWidth + ColumnGap;
        float deltaRight = timeRight + timeWidth + DeltaGap + deltaWidth;
        width = deltaRight + RightPad;
        // Rows step by 29, so ten rows, the most shown, give 290.
        height = lines.Count * TextBottom;

        // Canvas coordinates. The rows start at the block's top, and each one
        // overlaps the one above it by the pixel of edge they share.
        float top = RunHudLayout.GhostBlockTop;

        foreach (Line line in lines)
        {
            TimerBackground.Draw(top, RowHeight, width);

            // A run that has not yet reached the watched run's split is drawn
            // dim.
            float alpha =
                !line.Watched && line.Split < watchedSplit ? BehindAlpha : 1f;

            float baseline = top + TextBottom;

            float nameScale = NameScale(line.Name);
            // A name shrunk below TextScale is raised by 16 for each unit of scale it lost. At the
            // smallest fit, 0.45 × 0.65 = 0.2925, that is about 2.5 pixels.
            TextOutline.DrawDim(
                line.Name,
                new Vector2(TextLeft, baseline - TextLeft * (TextScale - nameScale)),
                new Vector2(0f, 1f),
                nameScale,
                line.NameColor * alpha);

            Color shownColor = (line.Watched ? Color.White : Colors.DimText) * alpha;
            TimeText.Draw(
                new Vector2(timeRight, baseline), TimeText.Format(line.Ticks), Style, shownColor);

            // No difference for the watched run itself.
            if (!line.Watched)
            {
                string difference = TimeText.FormatDelta(line.Delta);
                // A negative difference means this run reached the split sooner than the watched
                // run did.
                Color differenceColor = line.Delta < 0 ? Colors.Faster
                    : line.Delta > 0 ? Colors.Slower : Color.White;
                TimeText.Draw(
                    new Vector2(deltaRight - TimeText.Width(difference, Style), baseline),
                    difference, Style, differenceColor * alpha);
            }

            top += TextBottom;
        }
    }

    /// <summary>
    /// The scale at which <paramref name="name"/> is drawn: <see cref="TextScale"/>
    /// shrunk to fit its column, down to <see cref="NameMinFit"/>.
    /// </summary>
    private static float NameScale(string name)
    {
        return TextScale * TextFit.FitName("{0}", name, NameMinFit);
    }

    /// <summary>
    /// Every run shown, the watched run among them, sorted with the furthest
    /// reached splits first, then by time there, then by rank.
    /// </summary>
    private List<Line> Lines()
    {
        GhostSplits? watched = GhostComparisons.WatchedSplits();
        // With nothing watched or no ghost layer there are no rows, and width and height keep
        // their last values.
        if (watched is null || Scene.Tracker.GetEntity<GhostLayer>() is not { } layer)
            return [];

        var lines = new List<Line> { WatchedLine(watched) };
        foreach (ComparedGhost ghost in GhostComparisons.Shown)
            lines.Add(GhostLine(ghost, watched, layer.Ticks));

        // Furthest split first, then the earlier time there. The watched run's rank of
        // int.MinValue puts it above any run tied with it on both.
        lines.Sort((a, b) =>
        {
            if (a.Split != b.Split)
                return b.Split.CompareTo(a.Split);
            if (a.Ticks != b.Ticks)
                return a.Ticks.CompareTo(b.Ticks);
            return a.Rank.CompareTo(b.Rank);
        });
        return Nearest(lines);
    }

    /// <summary>
    /// The watched run at the point it has reached: what it has done so far
    /// while it is going, and its own final time once it is over.
    /// </summary>
    private static Line WatchedLine(GhostSplits watched)
    {
        // While the attempt is running, the watched run is measured at the attempt's elapsed time.
        long ticks = RunManager.Attempt.State == AttemptState.Finished
            ? watched.FinalTicks
            : RunManager.Attempt.ElapsedTicks;
        var (split, here) = Furthest(watched, watched, ticks);
        return new(
            Identity.NameOf(watched.Replay),
            Color.White,
            Split: split,
            Ticks: here,
            Delta: 0,
            int.MinValue,
            Watched: true);
    }

    private static Line GhostLine(ComparedGhost ghost, GhostSplits watched, long now)
    {
        var (split, here) = Furthest(ghost.Splits, watched, now);
        // The watched run's own time at the same split, or its final time once the split is past
        // the last. A ghost at a split at 5000 ticks that the watched run reached at 5200 gets a
        // difference of -200.
        long watchedTicks = split < 0 ? 0 : split == watched.ReachOrder.Count
            ? watched.FinalTicks
            : TicksAt(watched, watched.ReachOrder[split]);
        // Before any split there is nothing to compare, so the difference is 0.
        long delta = split < 0 ? 0 : here - watchedTicks;
        return new(
            Name: Identity.NameOf(ghost.Replay),
            NameColor: GhostComparisons.NameColor(ghost.Color),
            Split: split,
            Ticks: here,
            Delta: delta,
            Rank: ghost.Rank,
            Watched: false);
    }

    /// <summary>
    /// The furthest split of the watched run that this run had reached by
    /// <paramref name="now"/>, and when it got there. It is -1 with no time
    /// before any split, and the run's own finishing time once the run is over.
    /// </summary>
    private static (int Split, long Ticks) Furthest(GhostSplits run, GhostSplits watched, long now)
    {
        var order = watched.ReachOrder;
        // A run past its own final time counts as having passed every split, at index
        // ReachOrder.Count.
        if (now >= run.FinalTicks)
            return (order.Count, run.FinalTicks);
        // Walking back from the last split, the first one this run had reached by now is the
        // furthest. Splits it never reached are skipped.
        for (int i = order.Count - 1; i >= 0; i--)
            if (run.TryGetTicks(order[i], out long ticks) && ticks <= now)
                return (i, ticks);
        return (-1, 0);
    }

    /// <summary>
    /// The time the watched run had at a split it has reached, or 0 for a
    /// split it has not reached.
    /// </summary>
    private static long TicksAt(GhostSplits splits, SplitKey key) =>
        splits.TryGetTicks(key, out long ticks) ? ticks : 0;

    /// <summary>
    /// At most <see cref="MaxRows"/> rows are shown: those around the watched
    /// run, with the watched run kept as close to the middle as the ends of the
    /// order allow.
    /// </summary>
    private static List<Line> Nearest(List<Line> lines)
    {
        if (lines.Count <= MaxRows)
            return lines;
        int watched = lines.FindIndex(line => line.Watched);
        // Up to four rows above the watched run. With 25 rows and the watched run at index 2, rows
        // 0 to 9 are shown. At index 20, rows 15 to 24 are shown.
        int first = Math.Clamp(watched - (MaxRows - 1) / 2, 0, lines.Count - MaxRows);
        return lines.GetRange(first, MaxRows);
    }
}
