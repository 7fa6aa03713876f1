using Celeste.Mod.ClimbTrials.Content;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

// code for rows that seem to expand/slide to the right when hovered with cursor
public abstract class SlidingRow : TextMenu.Item
{
    private float ease; // 0 idle, 1 hovered

    protected SlidingRow()
    {
        Selectable = true;
    }

    public override float Height() => RowLayout.RowHeight;

    public override void Update()
    {
        bool hovered = Container.Current == this;
        // Moves 6 per second, so going from idle to hovered takes about 1/6 s whatever the frame
        // rate.
        ease = Calc.Approach(ease, hovered ? 1f : 0f, 6f * Engine.DeltaTime);
    }

    // for the row at the cursor: skips the easing
    public void ShowSelectedAtOnce()
    {
        ease = 1f;
    }

    protected Vector2 RowStart(Vector2 position) =>
        position + new Vector2(Ease.CubeInOut(ease) * RowLayout.HoveredRowShift, 0f);

    protected static void DrawRightColumn(string time, Medal medal, int? rank, float rightEdge, float centerY, float alpha)
    {
        TimeStyle style = TimeText.Hud.At(RowLayout.PbScale);
        // A null time still measures TypicalTime, so the medal and rank keep the same x whether or
        // not the row has a time.
        float width = TimeText.Width(time ?? TimeText.TypicalTime, style);
        float timeLeft = rightEdge - width;

        // the medal sits to the left of the time, so the column still reads time first
        float medalLeft = timeLeft - RowLayout.MedalGap;

        // Without a time, neither medal nor time is drawn, but the rank still is.
        if (time != null)
        {
            // the medal centres on the digit row; the time baselines MedalGap to its right
            MedalIcon.Draw(new Vector2(medalLeft, centerY), medal, RowLayout.MedalIconHeight, alpha);
            TimeText.Draw(new Vector2(rightEdge - width, centerY + RowLayout.PbBaseline), time,
                style, MedalIcon.TextColor(medal) * alpha);
        }

        // The rank centres on the medal's x, 3 below the row centre.
        RankText.Draw(rank, new Vector2(medalLeft, centerY + RowLayout.RankDrop), alpha);
    }
}
