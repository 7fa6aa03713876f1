using System;
using Microsoft.Xna.Framework;
using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Online;
using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

// The trials menu. It eases itself vertically so the selected row sits in the
// middle of the list band, clamped so the list never leaves it, and fades rows
// out at the band's edges.
public class TrialsMenu : TextMenu
{
    public const float ListMinWidth = 1200f;
    /// <summary>
    /// False until the first Update.
    /// </summary>
    private bool settled;

    public TrialsMenu()
    {
        AutoScroll = false;
        InnerContent = InnerContentMode.TwoColumn;
        Justify = new Vector2(.5f, 0f);
        HighlightColor = Highlight;
        MinWidth = ListMinWidth;
    }

    // Switching events from the keyboard — the menu swallows Menu_Left/Right.
    public Action OnSwitchLeft;
    public Action OnSwitchRight;

    // The band the list is kept in and faded at.
    public float ListTop = 240f;
    public float ListBottom = 960f;

    // Where the menu ought to be. A list that fits starts at the top of the band;
    // a longer one centres the selected row, clamped so neither end comes inside
    // the band.
    private float TargetY
    {
        get
        {
            float interior = ListBottom - ListTop;
            float extent = SettledHeight();
            // Example: the band is 720. A 500-high list sits at 240. For a 1500-high list with the
            // selected row's middle at 900, the target is 240 + 360 − 900 = −300, inside the clamp
            // of −540 to 240.
            if (extent <= interior)
                return ListTop;
            return Calc.Clamp(ListTop + interior / 2f - SettledOffsetOf(Current),
                ListBottom - extent, ListTop);
        }
    }

    // The sum of every row's settled height rather than its animated one, so the
    // target doesn't drift while headers ease in.
    private float SettledHeight()
    {
        float height = 0f;
        foreach (TextMenu.Item item in Items)
            height += SettledSlot(item);
        return height;
    }

    // How far a settled menu sits from where it started, to the middle of row.
    //
    // Counted from the same table as SettledHeight, so the target and the settled
    // menu see the same extents.
    private float SettledOffsetOf(TextMenu.Item target)
    {
        if (target is null)
            return 0f;

        float offset = 0f;
        foreach (TextMenu.Item item in Items)
        {
            offset += SettledSlot(item);
            if (item == target)
                break;
        }

        // The offset includes the target's own slot, so back off half its height and the spacing.
        // Example: rows 100 high with spacing 10, second row: 220 − 50 − 10 = 160.
        return offset - target.Height() * .5f - ItemSpacing;
    }

    private float SettledSlot(TextMenu.Item item)
    {
        if (item is TextMenuExt.EaseInSubHeaderExt header)
        {
            if (!header.FadeVisible)
                return 0f;
            // A hidden header counts as zero. A visible one counts at its full height however far
            // it has eased in.
            return (header.Title.Length > 0 ? ActiveFont.HeightOf(header.Title) * .6f : 0f)
                + header.HeightExtra + ItemSpacing;
        }

        if (!item.Visible)
            return 0f;

        return item.Height() + ItemSpacing;
    }

    public override void Added(Scene scene)
    {
        base.Added(scene);
        // A menu starts where it ends up; otherwise it climbs in from below.
        Position.Y = TargetY;
    }

    public override void Update()
    {
        if (!settled)
            SettleLandingRow();
        // Set after the first call so the landing row is settled only once.
        settled = true;

        base.Update();

        HighlightColor = Highlight;

        // The rate is per second, not per frame.
        float ease = 1f - (float) Math.Pow(.01, Engine.RawDeltaTime);
        Position.Y += (TargetY - Position.Y) * ease;
    }

    // On the first update the landing row shows as selected at once, and the row
    // after it opens its description without easing.
    private void SettleLandingRow()
    {
        (Current as SlidingRow)?.ShowSelectedAtOnce();

        // IndexOf gives −1 for a missing row, which makes this 0. The null check keeps the first
        // row from opening then.
        int nextIndex = Items.IndexOf(Current) + 1;
        if (Current is not null && nextIndex < Items.Count)
            RowDescription.OpenAtOnce(Items[nextIndex]);
    }

    // TextMenu.Render, with each row faded at the band's edges.
    public override void Render()
    {
        RecalculateSize();

        // With Justify (0.5, 0) the list hangs from Position.Y, centred on Position.X.
        Vector2 pos = Position - Justify * new Vector2(Width, Height);
        float alpha = Alpha;

        foreach (TextMenu.Item item in Items)
        {
            if (!item.Visible)
                continue;

            float itemHeight = item.Height();
            Vector2 itemPos = pos + new Vector2(0f, itemHeight * .5f
                + item.SelectWiggler.Value * 8f);
            float alphaMul = EdgeFade(itemPos.Y, itemHeight);
            if (alphaMul > 0f)
            {
                // Rows read Container.Alpha, so it is scaled per row and restored after the loop.
                Alpha = alpha * alphaMul;
                item.Render(itemPos, Current == item);
            }

            // Faded-out rows still take their space, so the rows after them don't shift.
            pos.Y += itemHeight + ItemSpacing;
        }

        Alpha = alpha;
    }

    // Dissolves each row as it goes off one end of the menu's own list, the way the
    // next one arrives at the other. Reaches zero at its own far edge, so a row that
    // is fading is never drawn over the line at all.
    private float EdgeFade(float rowY, float height)
    {
        float depth = Math.Min(rowY - ListTop, ListBottom - rowY);
        // Example: a 100-high row whose centre is 30 inside the band gets 0.6. From 50 inside it
        // is fully opaque.
        return Calc.ClampedMap(depth, 0f, height * .5f, 0f, 1f);
    }

    // The vanilla highlight colour, held steady every frame.
    public static readonly Color Highlight = HighlightColorA;
}
