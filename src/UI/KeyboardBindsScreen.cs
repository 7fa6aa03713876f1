using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

// The config screen for the mod's own keyboard binds
// (ClimbTrialsModuleSettings.KeyboardBinds): resetting also recopies the
// binds and reloads the list at the current selection.
public class KeyboardBindsScreen : ModuleSettingsKeyboardConfigUI
{
    public KeyboardBindsScreen(EverestModule module) : base(module)
    {
    }

    public override void Reset()
    {
        // The base reset runs first. The list is reloaded last, so it shows the recopied binds at
        // the same selection.
        base.Reset();
        ClimbTrialsModule.Settings.RecopyKeyboardBinds();
        Reload(Selection);
    }
}
