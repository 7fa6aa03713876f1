using System.Collections.Generic;

namespace Celeste.Mod.ClimbTrials.UI;

// Main Menu entry and the shared Overworld restart used by my menus
public static class MainMenuEntry
{
    public static void Load()
    {
        Everest.Events.MainMenu.OnCreateButtons += OnCreateButtons;
    }

    public static void Unload()
    {
        // Removes the same handler Load added, so the button stops appearing once the mod unloads.
        Everest.Events.MainMenu.OnCreateButtons -= OnCreateButtons;
    }

    // Rebuilds the Overworld under this mod's own start mode
    public static Scene RebuildOverworld()
    {
        return new OverworldLoader(OuiTrials.ReturnStartMode, null);
    }

    private static void OnCreateButtons(OuiMainMenu menu, List<MenuButton> buttons)
    {
        // Index 1 places the button right after the first main menu button.
        buttons.Insert(1, new MainMenuSmallButton("climbtrials_menu", "ClimbTrials/Custom/Time_Icon", menu, Vector2.Zero, Vector2.Zero, () =>
        {
            Audio.Play(SFX.ui_main_button_select);
            Audio.Play(SFX.ui_main_whoosh_large_in);
            menu.Overworld.Goto<OuiHub>();
        }));
    }
}
