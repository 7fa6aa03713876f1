namespace Celeste.Mod.ClimbTrials.UI;

/// <summary>The controller binding screen, which after a reset copies the mod's controller binds again before reloading.</summary>
public class ControllerBindsScreen(EverestModule module) : ModuleSettingsButtonConfigUI(module)
{
    public override void Reset()
    {
        // Reset first, then recopy the mod's binds, then reload at the same selection so the
        // screen shows the recopied binds.
        base.Reset();
        ClimbTrialsModule.Settings.RecopyControllerBinds();
        Reload(Selection);
    }
}
