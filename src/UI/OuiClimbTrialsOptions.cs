/*
 * Shows the mod's settings as a menu that is built anew on every Enter, slid in from the side and
 * only focused once it has landed. Leave drops focus, yields Everest.SaveSettings, then starts the
 * slide out. Motion.LeaveScreen returns partway through that slide, so the rest runs on this
 * screen and Gone removes the menu when it ends.
 */
using System.Collections;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.ClimbTrials;
using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

// The mod's options screen: the mod's settings section under a header, saved on
// leaving.
public class OuiClimbTrialsOptions : Oui
{
    // Below the list screens, so a screen slides down to it rather than up.
    public const int ScreenDepth = 2;

    private TextMenu menu;

    public override IEnumerator Enter(Oui from)
    {
        menu = BuildMenu();
        menu.Focused = false;
        Scene.Add(menu);
        Visible = true;

        // A screen deeper than this one sends the menu in from the left, otherwise from the right:
        // coming from depth 3 gives side -1, so it starts 120 to the left.
        float side = ListScreen.DepthOf(from) > ScreenDepth ? -1f : 1f;

        Place(side * Motion.SlideDistance, 0f);
        yield return Motion.EnterScreen(side, Place);

        Place(0f, 1f);
        menu.Focused = true;
        Focused = true;
    }

    public override IEnumerator Leave(Oui next)
    {
        Focused = false;
        menu.Focused = false;
        yield return Everest.SaveSettings();

        float side = ListScreen.DepthOf(next) > ScreenDepth ? -1f : 1f;

        // Captured so that a re-entry building a new menu before this slide finishes is neither
        // moved nor removed by the old slide.
        TextMenu leaving = menu;
        yield return Motion.LeaveScreen(
            this,
            side,
            (offset, alpha) => Place(leaving, offset, alpha),
            () => Gone(leaving)
        );
    }

    private void Gone(TextMenu leaving)
    {
        leaving.RemoveSelf();

        // Only when no newer menu has replaced the leaving one are the field cleared and the
        // screen hidden.
        if (menu != leaving)
            return;

        menu = null;
        Visible = false;
    }

    private void Place(float offset, float alpha) => Place(menu, offset, alpha);

    private static void Place(TextMenu target, float offset, float alpha)
    {
        target.X = ListScreen.OnScreenX + offset;
        target.Alpha = alpha;
    }

    private TextMenu BuildMenu()
    {
        TextMenu built = new() { CompactWidthMode = true, BatchMode = true, RenderAsFocused = true };
        built.Add(new TextMenu.Header(Dialog.Clean("climbtrials_options_title")));

        ClimbTrialsModule.Instance.CreateModMenuSection(built, inGame: false, snapshot: null);

        // A menu taller than the screen starts at its scroll target, while a shorter one keeps its
        // built position.
        if (
            built.Height
            > built.ScrollableMinSize // No scrolling needed unless taller than the screen.
        )
            built.Position.Y = built.ScrollTargetY;

        built.BatchMode = false;
        built.OnCancel = () =>
        {
            built.Focused = false;
            Audio.Play(SFX.ui_main_button_back);
            Overworld.Goto<OuiHub>();
        };

        return built;
    }
}
