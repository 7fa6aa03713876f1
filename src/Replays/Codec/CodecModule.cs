#nullable enable
using System.Collections.Generic;

namespace Celeste.Mod.ClimbTrials.Replays.Codec;

/// <summary>
/// The buffer and repeat settings of one button.
/// </summary>
/// <param name="Buffer">How long a press is buffered, in seconds.</param>
/// <param name="Repeat">How long until a held button repeats, in seconds.</param>
/// <param name="Repeating">Whether the button repeats at all.</param>
sealed record CodecButton(float Buffer, float Repeat, bool Repeating);

/// <summary>
/// One row of a pause menu.
/// </summary>
/// <param name="Kind">The kind of the row.</param>
/// <param name="Label">The row's label.</param>
sealed record CodecPauseRow(int Kind, bool Hoverable, string Label);

/// <summary>
/// A pause menu.
/// </summary>
/// <param name="SelectedRow">The index of the highlighted row.</param>
sealed record CodecPauseMenu(int SelectedRow, List<CodecPauseRow> Rows);

/// <summary>
/// The name and version of a module.
/// </summary>
sealed record CodecModule(string Name, string Version);
