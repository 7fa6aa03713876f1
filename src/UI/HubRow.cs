using System;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

// A button of the hub: its label from the dialog language, and an icon when
// there is one. Read live, so picking a language above them retitles the
// rows before the menu is left.
public class HubRow(
        Func<string> text,
        Func<bool> live,
        string icon = null,
        bool outlineIcon = true,
        float iconScale = 1f,
        Func<bool> showsNewMark = null)
    : SlidingRow
{
    private const float IconReach = 84f;
    private const float IconSide = 64f;

    private Func<string> text = text;
    private Func<bool> live = live;
    private string icon = icon;
    private bool outlineIcon = outlineIcon;
    private float iconScale = iconScale;
    private Func<bool> showsNewMark = showsNewMark;

    // Disabled while the button would do nothing.
    public override void Update()
    {
        // Checked every frame. Render calls live again so that the tint agrees.
        Disabled = !live();
        base.Update();
    }

    // The icon's space plus the label.
    public override float LeftWidth() => IconReach + ActiveFont.Measure(text()).X;

    public override void Render(Vector2 position, bool highlighted)
    {
        float alpha = Container.Alpha;

        bool enabled = live();

        Vector2 at = RowStart(position);

        if (icon is not null)
        {
            MTexture texture = GFX.Gui[icon];

            // A dead row's icon is shown in slate grey.
            Color tint = enabled ? Color.White : Color.DarkSlateGray;

            DrawIcon(
                texture,
                at + new Vector2(IconSide / 2f, 0f),
                tint * alpha,
                iconScale * IconSide / texture.Width,
                outlineIcon);
        }

        // Highlight colour wins even over a disabled row.
        Color ink = highlighted ? Container.HighlightColor
            : enabled ? Color.White
            : Color.DarkSlateGray;

        TextOutline.Draw(
            text(),
            at + new Vector2(IconReach, 0),
            new Vector2(0, 0.5f),
            1f,
            ink * alpha);

        if (showsNewMark is not null && showsNewMark())
            NewMark.Draw(at + new Vector2(LeftWidth(), 0f), alpha);
    }

    // The icon in its tint, optionally ringed by a one-pixel outline in the
    // stroke colour text uses.
    private static void DrawIcon(
            MTexture texture,
            Vector2 at,
            Color color,
            float scale,
            bool outlined)
    {
        Vector2 origin = new(0.5f, 0.5f);
        // The stroke is derived from the tinted colour, so it fades with the icon.
        Color stroke = TextOutline.StrokeFor(color);

        // The eight neighbours, drawn first, so the icon drawn over them leaves a one-pixel ring.
        if (outlined)
            for (int x = -1; x <= 1; x++)
                for (int y = -1; y <= 1; y++)
                    if (x != 0 || y != 0)
                        texture.DrawJustified(at + new Vector2(x, y), origin, stroke, scale);

        texture.DrawJustified(at, origin, color, scale);
    }
}
