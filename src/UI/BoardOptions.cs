namespace Celeste.Mod.ClimbTrials.UI;

/// <summary>How a board is put up: what feeds its input, how strongly it dims what's behind it, and at what depth it draws. The
/// overworld board and the in-level board differ only in these, so they share one path.</summary>
public sealed record BoardOptions(
    MenuKeys Keys,
    float BackdropAlpha,
    bool Comparing,
    int DepthBase,
    bool InsideLevel,
    bool Plans = false)
{
    /// <summary>The in-level depth base.</summary>
    private const int InLevelDepthBase = -100000;

    /// <summary>The overworld depth base.</summary>
    private const int OverworldDepthBase = -10;

    /// <summary>The overworld's own live board.</summary>
    public static readonly BoardOptions Overworld = new(MenuKeys.Live, Motion.BoardBackdropAlpha, false, OverworldDepthBase, false);

    /// <summary>
    /// An in-level board dims its backdrop more, 0.7 against 0.3, and uses a far lower depth base,
    /// which Monocle draws in front.
    /// </summary>
    public static BoardOptions InLevel(MenuKeys keys, bool comparing, bool plans = false) =>
        new(keys, BackdropAlpha: Motion.LevelBoardBackdropAlpha, comparing, DepthBase: InLevelDepthBase, InsideLevel: true, plans);
}
