using System;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

/// <summary>A screen-owning progress bar that occupies the menu until the user releases confirm or holds it long enough. If held long enough, it plays
/// the held sound and runs its action; otherwise it returns the user to the menu with the invalid sound.</summary>
public class ConfirmHold : Entity
{
    private const float HoldSeconds = 1.5f;
    /// <summary>Above the menus, but below other overlays that should take priority over this one.</summary>
    private const int DepthAboveMenus = -100;

    readonly TextMenu menu;
    readonly string heldSound;
    readonly Action onHeld;
    float secondsHeld;
    ConfirmHold(TextMenu menu, string heldSound, Action onHeld)
    {
        this.menu = menu;
        this.heldSound = heldSound;
        this.onHeld = onHeld;
        Tag = (int)Tags.HUD;
        Depth = DepthAboveMenus;
    }

    public static void Start(TextMenu menu, string heldSound, Action onHeld)
    {
        // The menu keeps drawing as focused while Focused is false, so it stops taking input and
        // the bar owns confirm.
        menu.RenderAsFocused = true;
        menu.Focused = false;
        menu.Scene.Add(new ConfirmHold(menu, heldSound, onHeld));
    }

    public override void Update()
    {
        base.Update();
        // Raw delta, so the hold time ignores the game's time rate.
        secondsHeld += Engine.RawDeltaTime;
        bool fullyCharged = secondsHeld > HoldSeconds;
        // A release in the first 0.3 seconds does not end the hold. Past HoldSeconds the action
        // runs whether or not confirm is still held.
        bool tappedConfirm = !Input.MenuConfirm.Check && secondsHeld > .3f;
        if (!fullyCharged && !tappedConfirm) return;
        // Focus is restored in place of the focused look, and the bar removed before the action
        // runs, so the action starts from a usable menu.
        menu.Focused = true;
        menu.RenderAsFocused = false;
        RemoveSelf();
        Audio.Play(fullyCharged ? heldSound : SFX.ui_main_button_invalid);
        if (fullyCharged) onHeld();
    }

    const float BarX = 720, BarY = 530, BarWidth = 480, BarHeight = 20;

    public override void Render()
    {
        // The overlay fades in over the first 0.2 seconds; the bar fills with a sine ease,
        // reaching full at HoldSeconds.
        float overlay = Ease.CubeInOut(Math.Min(1, secondsHeld / .2f));
        float charge = Ease.SineOut(Math.Min(1, secondsHeld / HoldSeconds));
        // Drawn 10 pixels past each side of the 1920 by 1080 screen.
        Draw.Rect(-10, -10, 1940, 1100, Color.Black * .95f * overlay);
        Draw.Rect(BarX, BarY, BarWidth, BarHeight, Color.White * .25f * overlay);
        Draw.Rect(BarX, BarY, BarWidth * charge, BarHeight, Color.White * overlay);
    }
}
