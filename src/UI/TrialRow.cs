using Microsoft.Xna.Framework;
using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Online;
using Celeste.Mod.ClimbTrials.Replays;
using Celeste.Mod.ClimbTrials.Runs;
using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

// One trial on the trials menu: its skull and name, the player's best time with
// its medal and board rank, and a warning mark when the record can't go up.
public class TrialRow : SlidingRow
{
    public readonly Trial Trial;

    public TrialRow(Trial trial)
    {
        Trial = trial;
    }

    /// <summary>
    /// 86 is where Render starts the name after the skull; keep the two in step.
    /// </summary>
    public override float LeftWidth() =>
        RowLayout.NameX + ActiveFont.Measure(Trial.Name).X;

    public override float RightWidth() => RowLayout.RightColumnWidth;

    // Steps between events — the menu only hands the press to the focused row.
    public override void LeftPressed() => (Container as TrialsMenu)?.OnSwitchLeft?.Invoke();
    public override void RightPressed() => (Container as TrialsMenu)?.OnSwitchRight?.Invoke();

    public override void Render(Vector2 position, bool highlighted)
    {
        float alpha = Container.Alpha;
        var record = TrialRecords.Get(Trial.Id);
        Vector2 start = RowStart(position);
        float rightEdge = start.X + Container.Width - 32f;

        GFX.Gui[Trial.SkullTexture].DrawCentered(
            start + new Vector2(28f, 0f),
            Color.White * alpha, Vector2.One);

        Color nameColor = highlighted ? Container.HighlightColor : Color.White;
        TextOutline.Draw(Trial.Name, start + new Vector2(RowLayout.NameX, 0f),
            new Vector2(0f, 0.5f), 1f, nameColor * alpha);

        // The time column ends short of the mark's width, leaving the "!" its own space at
        // rightEdge.
        float timeRight = rightEdge - RowLayout.MarkGap - RowLayout.MarkWidth;
        // With no record, "new" stands in for the time, and the column gets no time and no medal.
        if (record is null)
            DrawWord("new", timeRight, start.Y, alpha);

        DrawRightColumn(record is null ? null : TimeText.Format(record.BestTicks),
            record is null ? Medal.None : Trial.Goals.MedalReached(record.BestTicks),
            Standings.RecordFor(Trial)?.Rank,
            timeRight, start.Y, alpha);

        // A record that can't go on the board — unsubmittable, or missing the
        // replay it needs — gets a warning mark, unless the event's dates
        // already refuse it.
        if (record is null)
            return;

        // A replay is required only when the best fits the replay limit, the same test the submit
        // row uses.
        bool flagged = !record.Submittable
            || (Trial.FitsReplayLimit(record.BestTicks) && !ReplayStore.Exists(Trial.Id));
        if (!flagged || Events.RefusalFor(Trial) != SubmitRefusal.None)
            return;

        Color warning = Colors.Warning * alpha;
        TextOutline.Draw(RowLayout.Mark, new Vector2(rightEdge, start.Y + RowLayout.PbBaseline),
            new Vector2(1f, 1f), RowLayout.PbScale, warning);
    }

    // A dim word in place of the time, right-aligned where the time would end.
    private static void DrawWord(string word, float rightEdge, float centerY, float alpha)
    {
        ActiveFont.Draw(word, new Vector2(rightEdge, centerY),
            new Vector2(1f, 0.5f), Vector2.One * RowLayout.WordScale, RowLayout.Dim * alpha);
    }
}
