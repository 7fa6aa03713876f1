using Microsoft.Xna.Framework;

namespace Celeste.Mod.ClimbTrials.Runs;

/// A half-open rectangle in level pixels: Left and Top inclusive,
/// Right and Bottom exclusive. Edges that only touch are not an overlap.
///
/// <para>
/// Waypoints and collectibles get a box around their position (Centered);
/// splits rects are arbitrary boxes (Of).
/// </para>
public readonly record struct SplitBox(float Left, float Top, float Right, float Bottom)
{
    /// A box of size x size pixels centered on the point.
    public static SplitBox Centered(Vector2 center, float size) => new(
        center.X - size / 2f, center.Y - size / 2f,
        center.X + size / 2f, center.Y + size / 2f);

    /// <summary>
    /// Rectangle's Right and Bottom are X+Width and Y+Height, which matches the exclusive edges
    /// here. A rect at X 10 with Width 6 spans 10 to 16.
    /// </summary>
    public static SplitBox Of(Rectangle rect) => new(rect.Left, rect.Top, rect.Right, rect.Bottom);

    public bool Overlaps(SplitBox other) =>
        Left < other.Right && Right > other.Left && Top < other.Bottom && Bottom > other.Top;
}
