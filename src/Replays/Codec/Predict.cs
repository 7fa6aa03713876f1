/*
 * Signature of a function yielding a uint from a frame table, frame index and trackers.
 */
namespace Celeste.Mod.ClimbTrials.Replays.Codec;

internal delegate uint Predict(FrameTable table, int frame, Trackers trackers);
