/*
 * A menu button whose press, confirm sound and look all follow a predicate that is read again on
 * every update, press and render. While it returns false, the press is swallowed, the invalid
 * sound is set, and only the label is drawn, dimmed.
 */
using System;
using Microsoft.Xna.Framework;
using Monocle;
using TextMenu = Celeste.TextMenu;

namespace Celeste.Mod.ClimbTrials.UI;

/// <summary>A button that renders in <c>DarkSlateGray</c>, with the <c>button_invalid</c> confirm sound, instead of rendering white and unplayable,
/// when its action is disallowed.</summary>
public class DimButton : TextMenu.Button
{
    protected readonly Func<bool> canAct;

    /// <summary>
    /// The bool form fixes the answer once, at construction.
    /// </summary>
    public DimButton(string label, bool canAct, Action onPressed) : this(label, () => canAct, onPressed) { }
    public DimButton(string label, Func<bool> canAct, Action onPressed) : base(label)
    {
        this.canAct = canAct;
        // The press checks canAct again itself, so onPressed runs only while it holds, whatever
        // sound Update last set.
        Pressed(() => { if (canAct()) onPressed(); });
    }

    public override void Update()
    {
        base.Update();
        ConfirmSfx = canAct() ? SFX.ui_main_button_select : SFX.ui_main_button_invalid;
    }

    public override void Render(Vector2 position, bool highlighted)
    {
        if (canAct()) base.Render(position, highlighted);
        else DrawLabel(position, Color.DarkSlateGray * Container.Alpha);
    }

    protected void DrawLabel(Vector2 position, Color color)
    {
        // In a two-column menu the label is drawn from the row's left edge; otherwise it is
        // centered across the menu's width.
        bool leftAligned = Container.InnerContent == TextMenu.InnerContentMode.TwoColumn && !AlwaysCenter;
        var labelAt = position + (leftAligned ? Vector2.Zero : new Vector2(Container.Width * .5f, 0));
        var justify = leftAligned ? new Vector2(0f, .5f) : new Vector2(.5f, .5f);
        // The outline's alpha is cubed, so it fades faster than the text as the menu fades.
        ActiveFont.DrawOutline(Label, labelAt, justify, Vector2.One, color, 2f,
            Color.Black * (Container.Alpha * Container.Alpha * Container.Alpha));
    }
}
