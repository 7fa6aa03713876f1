namespace Celeste.Mod.ClimbTrials.Replays.Codec;

using System;

/// <summary>
/// The learned chance of a one bit for each hashed context, and how many times each of them was
/// updated.
/// </summary>
internal sealed class ChanceTable {

  /// <summary>
  /// 2^20 = 1,048,576 contexts. The top 20 bits of a context hash pick the entry.
  /// </summary>
  public const int TableBits = 20;
  public const int TableSize = 1 << TableBits;

  // Every context starts at even chances.
  private const ushort Half = 1 << 15;

  /// <summary>
  /// Chances are out of 65536, so Half = 32768 is even.
  /// </summary>
  internal readonly ushort[] ChanceOfOne = new ushort[TableSize];
  internal readonly byte[] UpdateCounts = new byte[TableSize];
  public ChanceTable() {
    Array.Fill(ChanceOfOne, Half);
  }

  /// <summary>
  /// Both tables are TableSize long, so the copy always fits.
  /// </summary>
  public void CopyTo(ChanceTable target) {
    ChanceOfOne.CopyTo(target.ChanceOfOne, 0);
    UpdateCounts.CopyTo(target.UpdateCounts, 0);
  }
}
