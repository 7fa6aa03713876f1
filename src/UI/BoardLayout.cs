/*
 * Compile-time constants for a leaderboard board's layout: positions, gaps and sizes, text scales,
 * alpha values and the number of rows per page.
 */
namespace Celeste.Mod.ClimbTrials.UI;

/// <summary>A leaderboard board's dimensions.</summary>
public static class BoardLayout
{
    public const float MenuTop = 82f;
    public const float HeaderHeight = 130f;
    public const float NameY = 40f;
    public const float NameScale = 1;
    public const float IconGap = 16f;
    public const float ArrowGap = 50f;
    /// <summary>
    /// Derived from MenuTop, two units below it: 82 + 2 = 84, so moving MenuTop moves this too.
    /// </summary>
    public const float RunnersY = MenuTop + 2f;
    public const float RunnersScale = 0.45f;
    /// <summary>
    /// A full page of 15 rows at a RowHeight of 45 spans 675 units.
    /// </summary>
    public const int PageRows = 15;
    public const float RowHeight = 45f;
    public const float ItemSpacing = 0f;
    public const float TextScale = 0.75f;
    public const float RankX = 0;
    public const float NameX = 136f;
    public const float PageArrowGap = 64f;
    public const float PageArrowX = 744f;
    public const float MinWidth = 1060f;
    public const float PageArrowScale = 1f;

    public const float RuleGap = 6f;

    public const float RuleAlpha = 0.3f;

    public const float MessageY = 560f;

    public const float SecondLineGap = 28f;

    public const float SecondLineGrowth = 24f;
    /// <summary>The dim a hidden run's time is shown with.</summary>
    public const float HiddenTimeAlpha = 0.5f;
}
