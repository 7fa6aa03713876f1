namespace Celeste.Mod.ClimbTrials.Replays.Codec;

// What the player sprite is showing: which animation, which of its frames, and the timer that steps it.
internal readonly record struct Animation(uint Id, uint AnimationFrame, int Timer);
