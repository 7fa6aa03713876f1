using System;
using Celeste;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

// The base of the modal menus opened over another screen: the rows fade in and
// out with the cover, and the backdrop darkens what is under them. Over a level
// the backdrop follows a straight fade of its own length.
public abstract class MenuOnTop : TextMenu
{
    // How far up the bar the rows start from.
    protected const float MenuLift = 80f;

    // Between the bar and its rows.
    protected const float OptionsGap = 40f;

    /// <summary>
    /// Space between the menu's lower edge and the reason line.
    /// </summary>
    private const float ReasonGap = 40f;

    private const float ReasonScale = 0.6f;

    private readonly bool inLevel;
    private float timer;
    private float rows;
    private float backdrop;
    private bool closing;
    private bool handedOver;

    // The brightness left to the screens under this menu.
    public float DimUnder
    {
        get
        {
            // Off a level the dim follows the eased backdrop. Over a level it follows the rows,
            // which are only ever 0 or 1, so the dim is full from the first frame and lifts as
            // soon as the close starts.
            if (!inLevel)
                return Motion.DimUnder(backdrop, Motion.MenuUnderDim);

            return Motion.DimUnder(rows, Motion.LevelMenuUnderDim);
        }
    }

    public bool Closing => closing;
    /// <summary>
    /// True only once a close has run its full Duration, because the timer is clamped to it.
    /// </summary>
    public bool Closed => closing && timer >= Duration;

    // A menu that gave its backdrop to what replaces it (HandOver).
    public bool HandedOver => handedOver;

    // How dark the backdrop is drawn now.
    public float DrawnBackdrop => (inLevel ? Motion.LevelMenuBackdropAlpha : Motion.MenuBackdropAlpha) * backdrop;

    private float Duration => inLevel ? Motion.LevelBackdropDuration : Motion.MenuCover.Duration;

    protected MenuOnTop(bool inLevel)
    {
        this.inLevel = inLevel;
        Alpha = 0f; // So the rows only ever show as they fade in.
        AutoScroll = false;
    }

    // Starts closing from wherever the opening had gotten to.
    public void Dismiss()
    {
        if (closing)
            return;

        // Keeps the rows drawn as focused while they fade, even though input is cut off here.
        RenderAsFocused |= Focused;
        Focused = false;
        closing = true;
        // The timer is remapped so the close starts at the opening's current depth. Off a level,
        // 0.1s into a 0.25s open gives timer 0.15, and Update's t = 0.25 - 0.15 = 0.1 again. Over
        // a level, backdrop 0.4 gives timer 0.075, and 1 - 0.075/0.125 = 0.4.
        timer = inLevel
            ? Duration * (1f - backdrop) // Picks up from the backdrop's current depth.
            : Duration - timer;
    }

    // Hands the backdrop to whatever takes this menu's place, instead of running
    // the close.
    public float HandOver()
    {
        RenderAsFocused |= Focused;
        Focused = false;
        handedOver = true;
        // Hides the rows at once. Update stops from here, so the returned depth is where the
        // successor should carry on.
        Alpha = 0f;
        return backdrop;
    }

    // Off the screen, for a menu whose parent has closed over it.
    public void Release()
    {
        Visible = false;
        RemoveSelf();
    }

    public override void Update()
    {
        base.Update();
        if (handedOver)
            return;

        // Clamped so that Closed can become true and t never passes 1.
        timer = Math.Min(timer + Engine.RawDeltaTime, Duration);

        if (inLevel)
        {
            float t = timer / Duration;
            backdrop = closing ? 1f - t : t;
            rows = closing ? 0f : 1f;
        }
        else
        {
            // While closing, t counts back down, so the opening curves run in reverse.
            float t = closing ? Duration - timer : timer;
            backdrop = Motion.MenuCover.Leaving(t);
            rows = Motion.MenuCover.Arriving(t);
        }

        Alpha = rows;
    }

    public override void Render()
    {
        // One pixel past each edge of the 1920×1080 area, so no edge is left uncovered.
        Draw.Rect(
            -1f,
            -1f,
            1922f,
            1082f,
            Color.Black * DrawnBackdrop
        );
        base.Render();
    }

    // The keyboard reads of the modal menus: confirming the selection, backing
    // out, and stepping up or down.
    protected void ReadKeys(MenuKeys keys, Action back)
    {
        // Only one action per read. Confirm wins over back, and with no current item confirm is
        // skipped and back is tried.
        if (keys.Confirm && Current != null)
        {
            Current.ConfirmPressed();
            Current.OnPressed?.Invoke();
            return;
        }

        if (keys.Back)
        {
            back();
            return;
        }

        if (keys.StepUp(this))
            MoveSelection(-1, wiggle: true);
        else if (keys.StepDown(this))
            MoveSelection(1, wiggle: true);
    }

    // A dim line of text below the menu's center.
    protected void DrawReason(string text)
    {
        Vector2 at = Position + new Vector2(0f, Height / 2f + ReasonGap);
        TextOutline.DrawDim(text, at, new Vector2(0.5f, 0.5f), ReasonScale, Alpha);
    }
}
