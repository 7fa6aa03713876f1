using Celeste.Mod.ClimbTrials.Content;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

//  layout
public static class RowLayout
{
    /// <summary>
    /// Every SlidingRow reports this height.
    /// </summary>
    public const float RowHeight = 90f;

    public const float IconX = 28f; // map icon left edge
    public const float NameX = 86f; // first letter
    public const float CampaignNameX = 0f;

    public const float PbScale = 0.85f;
    public const float PbBaseline = 30f;
    public const float MedalGap = 46f; // medal tapers into the number
    public const float MedalIconHeight = 64f;

    public const float RankScale = 0.6f; // smaller than the time: secondary
    public const float RankDrop = 3f;

    public static float MarkWidth => ActiveFont.Measure(Mark).X * PbScale;

    /// <summary>
    /// A fixed 142, plus TypicalTime at PbScale, plus the gap and "!". It is sized for times under
    /// an hour; "h:mm:ss.fff" strings are wider.
    /// </summary>
    public static float RightColumnWidth =>
        142f + TimeText.Width(TimeText.TypicalTime, TimeText.Hud.At(PbScale))
        + MarkGap + MarkWidth;

    // hover feedback: cubic ease, same on every row
    public const float HoveredRowShift = 32f;

    public static readonly Color Dim = Color.White * 0.7f;

    public const float CountGap = 24f;
    public const float CountScale = 0.8f;
    public const float WordScale = 0.8f;

    public const float MarkGap = 12f;
    public const string Mark = "!";

    public const float EventRowHeight = 140f;
    public const float TimingLineY = 90f; // a regular row's second line
    public const float TimingScale = 0.6f;
}
