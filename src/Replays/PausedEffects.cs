/*
 * Suppresses burst displacement, glitch effects and the level flash while a replay is paused,
 * according to the HideVfxWhenPaused setting. Each hook checks Hidden and either skips the
 * original call or runs it with the flash zeroed.
 */
using Monocle;

namespace Celeste.Mod.ClimbTrials.Replays;


public static class PausedEffects
{
    #region Initialisation & Unloading

    public static void Load()
    {
        On.Celeste.DisplacementRenderer.Burst.Render += OnBurstRender;
        On.Celeste.Glitch.Apply += OnGlitchApply;
        On.Celeste.Level.Render += OnLevelRender;
    }

    public static void Unload()
    {
        On.Celeste.DisplacementRenderer.Burst.Render -= OnBurstRender;
        On.Celeste.Glitch.Apply -= OnGlitchApply;
        On.Celeste.Level.Render -= OnLevelRender;
    }
    #endregion


    private static bool Hidden
    {
        get
        {
            // Effects can only be hidden while a replay is paused; WithHitboxes then hides them
            // only when debug rendering is on, Always hides them, and any other mode shows them.
            bool hidden = Replayer.State == ReplayState.Paused;

            if (hidden)
            {
                hidden = ClimbTrialsModule.Settings.HideVfxWhenPaused switch
                {
                    HideVfxMode.WithHitboxes => GameplayRenderer.RenderDebug,
                    HideVfxMode.Always => true,
                    _ => false
                };
            }

            return hidden;
        }
    }

    private static void OnBurstRender(On.Celeste.DisplacementRenderer.Burst.orig_Render orig, DisplacementRenderer.Burst self)
    {
        if (!Hidden)
        {
            orig(self);
        }
    }

    private static void OnGlitchApply(On.Celeste.Glitch.orig_Apply orig, VirtualRenderTarget source, float timer, float seed, float amplitude)
    {
        if (!Hidden)
        {
            orig(source, timer, seed, amplitude);
        }
    }

    /// <summary>
    /// While effects are hidden, the level is rendered with its flash turned off.
    /// </summary>
    private static void OnLevelRender(On.Celeste.Level.orig_Render orig, Level self)
    {
        if (!Hidden)
        {
            orig(self);
            return;
        }

        // Flash is restored in finally, so the level keeps its own value even if rendering throws.
        float flash = self.flash;
        self.flash = 0f;
        try
        {
            orig(self);
        }
        finally
        {
            self.flash = flash;
        }
    }
}
