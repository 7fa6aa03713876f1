namespace Celeste.Mod.ClimbTrials.UI;

/// <summary>Shared metrics of text drawn over the screen.</summary>
public static class ScreenLayout
{
    public const float NoticeY = 975f;
    public const float NoticeScale = 0.6f;

    /// <summary>How long a notice is shown.</summary>
    public const float NoticeSeconds = 5f;
    /// <summary>
    /// This sits 85 units below NoticeY, since 1060 - 975 = 85.
    /// </summary>
    public const float StatusY = 1060f;
}
