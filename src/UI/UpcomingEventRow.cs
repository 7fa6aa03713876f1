/*
 * Draws a row for a campaign that has not opened yet, on a fixed-height slot. The name goes near
 * the top, in a grey shade. A new mark follows it unless the row is selected, and a timing line
 * from the opening time sits below.
 */
using Microsoft.Xna.Framework;
using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Runs;
using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

// A campaign whose window has not opened yet: its name, dimmed, and a second
// line saying when it opens.
public class UpcomingEventRow : SlidingRow
{
    public UpcomingEventRow(UpcomingEvent upcoming)
    {
        Entry = upcoming;
    }

    public UpcomingEvent Entry { get; }

    public override float Height() => RowLayout.EventRowHeight;

    public override float LeftWidth() => ActiveFont.Measure(Entry.Name).X;

    public override float RightWidth() => RowLayout.RightColumnWidth;

    public override void Render(Vector2 position, bool highlighted)
    {
        float alpha = Container.Alpha;

        float itemTop = position.Y - Height() / 2f;
        // The name is placed 45 units below the row's top rather than at its centre, which leaves
        // space for the timing line anchored at itemTop.
        Vector2 start = RowStart(new Vector2(position.X, itemTop + 45f));

        var namePos = start;

        Color nameColor = Color.DarkSlateGray;
        TextOutline.Draw(Entry.Name, namePos, new Vector2(0f, 0.5f), 1f, nameColor * alpha);

        // The selected row never shows the mark, even when the event still counts as new for its
        // upcoming phase.
        if (Container.Current != this && Events.IsNew(Entry.Id, EventPhase.Upcoming))
            NewMark.Draw(start + new Vector2(LeftWidth(), 0f), alpha);

        EventRow.DrawTimingLine(EventTiming.FormatOpensIn(Entry.OpensAt),
            namePos.X, itemTop, alpha);
    }
}
