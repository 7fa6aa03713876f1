namespace Celeste.Mod.ClimbTrials.Runs;

/// A split trigger area. It lives until taken, then stays inert for the rest
/// of the run.
public readonly record struct SplitPoint(SplitKey Key, SplitBox Box);
