using System.Linq;
using Celeste;

namespace Celeste.Mod.ClimbTrials.UI;

// Lets this mod's menus of two selectable rows wrap around: stepping past one
// end lands on the other, with stock's sound and wiggle. Every other menu is
// left as stock.
public static class MenuWrap
{
    /// <summary>
    /// Held in one field so Unload removes the same delegate that Load added.
    /// </summary>
    private static readonly On.Celeste.TextMenu.hook_MoveSelection onMoveSelection =
        OnMoveSelection;

    public static void Load()
    {
        On.Celeste.TextMenu.MoveSelection += onMoveSelection;
    }

    public static void Unload()
    {
        On.Celeste.TextMenu.MoveSelection -= onMoveSelection;
    }

    private static void OnMoveSelection(
        On.Celeste.TextMenu.orig_MoveSelection orig,
        TextMenu self,
        int direction,
        bool wiggle
    )
    {
        // Anything outside this assembly, a menu that doesn't have exactly two hoverable rows, or
        // a step that isn't past an end goes to stock unchanged.
        if (!IsModMenu(self) || self.Items.Count(item => item.Hoverable) != 2 || !AtEdge(self, direction))
        {
            orig(self, direction, wiggle);
            return;
        }

        // With two rows, stepping the other way lands on the opposite row. Wiggle is off so stock
        // plays no sound for the reversed direction; the sound below matches the key pressed.
        orig(self, -direction, false);

        if (!wiggle)
            return;

        Audio.Play(
            direction > 0 ? SFX.ui_main_rollover_down : SFX.ui_main_rollover_up
        );
        self.Current.SelectWiggler.Start();
    }

    private static bool IsModMenu(TextMenu menu)
    {
        return menu.GetType().Assembly == typeof(MenuWrap).Assembly;
    }

    private static bool AtEdge(TextMenu menu, int direction)
    {
        // A direction of 0 counts as upward.
        return direction <= 0
            ? menu.Selection == menu.FirstPossibleSelection
            : menu.Selection == menu.LastPossibleSelection;
    }
}
