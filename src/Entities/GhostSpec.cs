using Celeste.Mod.ClimbTrials.Replays;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.ClimbTrials.Entities;

/// <summary>
/// One ghost on screen: its replay, its colour and tag colour, and whether it counts as just a comparison.
/// </summary>
public readonly record struct GhostSpec(Replay Replay, Color Color, Color TagColor, bool Comparison);
