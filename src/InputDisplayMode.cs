namespace Celeste.Mod.ClimbTrials;

/// <summary>How much the on-screen input display shows.</summary>
public enum InputDisplayMode
{
    /// <summary>Hidden.</summary>
    Off = 0,

    /// <summary>
    /// Off holds the value 0 above, so it is the default InputDisplayMode.
    /// </summary>
    Normal = 1,

    Detailed = 2,
}
