using Celeste.Mod.ClimbTrials.Content;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

/// <summary>An event as a campaign row stretched tall enough to carry a second line: its name at the usual position, its timing below in the dim tone.
/// The event list next to it is a <see cref="CampaignListScreen"/> like the campaign list, since to the menu one campaign here is just another.</summary>
public class EventRow(Campaign campaign) : CampaignRow(campaign)
{
    const float RowHeight = 140f;
    const float NameOffset = 45f;
    const float LineOffset = 90f;
    const float LineScale = .6f;

    public override bool ShowsDescription => false;
    public override bool ShowsCount => false;
    public override float Height() => RowHeight;

    public override void Render(Vector2 position, bool highlighted)
    {
        // Position is the row's center. At Y = 500, top is 430, the name line sits at 475 and the
        // timing line at 520.
        float top = position.Y - Height() / 2;
        var namePosition = new Vector2(position.X, top + NameOffset);
        // The base row draws on the name line, so its right column lines up with the name.
        base.Render(namePosition, highlighted);
        var evt = Events.Of(Campaign);
        if (evt == null) return; // Unreachable: this row is only ever built for an event's own campaign.
        // Beside the name, and not on the highlighted row where the cursor already answers it.
        if (Container.Current != this && Events.IsNew(evt.Id, evt.Phase(Events.Now)))
            NewMark.Draw(RowStart(namePosition) + new Vector2(LeftWidth(), 0), Container.Alpha);
        DrawTimingLine(EventTiming.PhaseText(evt), RowStart(position).X, top, Container.Alpha);
    }

    /// <summary>The timing line's one rendering, shared by the event row and any other screen that leads with the same line.</summary>
    public static void DrawTimingLine(string text, float nameX, float top, float alpha) =>
        TextOutline.DrawDim(text, new Vector2(nameX, top + LineOffset), new Vector2(0f, .5f), LineScale, RowLayout.Dim * alpha);
}
