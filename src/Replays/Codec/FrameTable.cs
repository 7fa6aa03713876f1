/*
 * Holds a replay's frames as raw uint values, indexed by column, then axis, then frame, with
 * helpers that read them as signed bytes, floats, flags and player state. A column's width sets
 * its byte count and axis count, and Set refuses values wider than that.
 */
using System;
using System.Linq;

namespace Celeste.Mod.ClimbTrials.Replays.Codec;

internal sealed class FrameTable {
  public readonly int FrameCount;
  public const int XAxis = 0;
  public const int YAxis = 1;
  private const uint DashState = 2;
  private readonly uint[][][] values;

  public FrameTable(int frameCount) {
    FrameCount = frameCount;
    // Arrays are indexed by (int)column, so Column values must run from 0 to Columns.Length - 1.
    values = new uint[Columns.Length][][];
    foreach (Column column in Columns) {
      values[(int)column] = new uint[AxesOf(column)][];
      for (int axis = 0; axis < AxesOf(column); axis++) {
        values[(int)column][axis] = new uint[frameCount];
      }
    }
  }

  public static readonly Column[] Columns = Enum.GetValues<Column>();

  public static int WidthOf(Column column) {
    return column switch {
      Column.Held or Column.Pressed or Column.Released => 2,
      // Two floats, one value per axis.
      Column.Aim or Column.Feather or Column.Position => 2 * sizeof(float),
      Column.State or Column.Dashes or Column.Stamina => sizeof(int),
      _ => 1,
    };
  }

  private static int AxesOf(Column column) {
    return WidthOf(column) == 2 * sizeof(float) ? 2 : 1;
  }

  /// <summary>
  /// The width of one stored value: Position gives 8 / 2 = 4 bytes, and Held gives 2 / 1 = 2.
  /// </summary>
  public static int ValueBytesOf(Column column) {
    return WidthOf(column) / AxesOf(column);
  }

  public static readonly int FrameBytes = Columns.Sum(WidthOf);

  public uint Get(Column column, int frame, int axis = XAxis) {
    // Frames before the first read as 0, so lookbacks near the start need no bounds check. A frame
    // past the end still throws.
    return frame >= 0 ? values[(int)column][axis][frame] : 0;
  }

  // Stores one value, which has to fit the column's width.
  public void Set(Column column, int frame, int axis, uint value) {
    // Skips 32-bit columns because C# masks a uint shift count to five bits, so value >> 32 would
    // just be value. For a 1-byte column, 256 >> 8 = 1, so 256 is refused.
    int width = 8 * ValueBytesOf(column);
    if (width < 32 && value >> width != 0) {
      throw new ArgumentOutOfRangeException(nameof(value), $"{value} does not fit {column}");
    }
    values[(int)column][axis][frame] = value;
  }

  public void ClearFrame(int frame) {
    foreach (uint[][] byColumn in values) {
      foreach (uint[] byAxis in byColumn) {
        byAxis[frame] = 0;
      }
    }
  }

  public sbyte GetSigned(Column column, int frame) {
    // Reads the low byte as signed, so a stored 255 comes back as -1.
    return (sbyte)Get(column, frame);
  }
  public float GetSingle(Column column, int frame, int axis) {
    return BitConverter.UInt32BitsToSingle(Get(column, frame, axis));
  }

  public bool DashStarts(int frame) {
    // Frame 0 never counts as a dash start, even if it is already in the dash state.
    return frame > 0 && Get(Column.State, frame) == DashState && Get(Column.State, frame - 1) != DashState;
  }

  public bool HasFlag(int frame, FrameFlags flag) {
    return (Get(Column.Flags, frame) & (byte)flag) != 0;
  }

  public bool LevelUpdated(int frame) {
    return HasFlag(frame, FrameFlags.LevelUpdated);
  }

  public bool Transitioning(int frame) {
    return HasFlag(frame, FrameFlags.Transitioning);
  }

  // The level updated unpaused, with a player and outside a room transition.
  public bool PlayerUpdated(int frame) {
    return LevelUpdated(frame) && !HasFlag(frame, FrameFlags.Paused)
      && Get(Column.HasPlayer, frame) != 0 && !Transitioning(frame);
  }
}
