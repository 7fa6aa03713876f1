using System.Collections.Generic;

namespace Celeste.Mod.ClimbTrials.Replays;


public readonly record struct PauseRow(PauseRowKind Kind, bool Hoverable, string Label);


/// <summary>
/// The pause menu seen from the outside: its rows, and which of them is selected.
/// </summary>
public sealed class PauseMenuRecord
{
    /// <summary>
    /// The default for SelectedRow, meaning no row is selected.
    /// </summary>
    public const int NoSelectedRow = -1;

    public List<PauseRow> Rows = [];
    public int SelectedRow = NoSelectedRow;
}
