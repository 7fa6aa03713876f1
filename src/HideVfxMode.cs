namespace Celeste.Mod.ClimbTrials;

/// <summary>When the visual effects are hidden.</summary>
public enum HideVfxMode
{
    /// <summary>Never hidden.</summary>
    Never = 0,

    /// <summary>Hidden while hitboxes are shown.</summary>
    WithHitboxes = 1,

    /// <summary>Always hidden.</summary>
    Always = 2,
}
