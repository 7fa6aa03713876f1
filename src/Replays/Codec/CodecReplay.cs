namespace Celeste.Mod.ClimbTrials.Replays.Codec;

/// <summary>
/// A replay as the codec sees it: its header and its frames.
/// </summary>
internal sealed record CodecReplay(CodecHeader Header, FrameTable Frames);
