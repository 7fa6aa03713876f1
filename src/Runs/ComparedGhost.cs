using Celeste.Mod.ClimbTrials.Replays;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.ClimbTrials.Runs;

/// <summary>
/// A ghost the player is comparing themself against, and the colour it is drawn in.
/// </summary>
public sealed record ComparedGhost(string Key, Replay Replay, Color Color, GhostSplits Splits, int Rank);
