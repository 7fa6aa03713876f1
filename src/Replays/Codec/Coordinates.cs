using System;

namespace Celeste.Mod.ClimbTrials.Replays.Codec;

/// <summary>
/// Helpers for the position columns: which coordinates are whole, and the step a coordinate took
/// between the two frames before a given one.
/// </summary>
internal static class Coordinates {
  /// <summary>
  /// Ten million is below 2^24, so every whole coordinate is exact as a float.
  /// </summary>
  public const int MaxWholeCoordinate = 10_000_000;

  // Steps beyond this count as this.
  private const int StepLimit = 8;

  // Negative zero does not count as whole, so its sign is not lost.
  public static bool IsWhole(float value) {
    bool negativeZero = value == 0f && float.IsNegative(value);
    return float.IsInteger(value) && MathF.Abs(value) <= MaxWholeCoordinate && !negativeZero;
  }

  public static int? WholeCoordinate(FrameTable table, int frame, int axis) {
    float value = table.GetSingle(Column.Position, frame, axis);
    return IsWhole(value) ? (int)value : null;
  }

  // How far the coordinate moved between the two frames before this one: zero when there are not
  // two frames before it or either coordinate is not whole.
  public static int LastStep(FrameTable table, int frame, int axis) {
    // Get reads negative frames as zero, so reading before the frame check is harmless.
    int? last = WholeCoordinate(table, frame - 1, axis);
    int? before = WholeCoordinate(table, frame - 2, axis);
    if (frame < 2 || last is null || before is null) { return 0; }
    return last.Value - before.Value;
  }

  /// <summary>
  /// For example 12 becomes 8 and -20 becomes -8.
  /// </summary>
  public static int ClampStep(int step) { return Math.Clamp(step, -StepLimit, StepLimit); }
}
