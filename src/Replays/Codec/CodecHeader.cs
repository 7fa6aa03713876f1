/*
 * Holds the values of one replay header as plain mutable fields that the header walk fills in
 * order. Its lists start empty, so decoding can append modules, buttons, animation names and pause
 * menus as it reads them.
 */
using System.Collections.Generic;

namespace Celeste.Mod.ClimbTrials.Replays.Codec;

internal sealed class CodecHeader
{
    public string TrialId;
    public byte[] TrialHash;
    public string Language;
    public int GrabMode;
    public int CrouchDashMode;
    public int ScreenShake;
    public int DebugCauses;
    public int IntroType;
    public float TimeActive;
    public float RawTimeActive;
    public float RawDeltaTime;
    public int LoadSeed;
    public int RunSeed;
    public long Ticks;
    public long AchievedAtUtcTicks;
    public int WallMilliseconds;
    public List<CodecModule> Modules = new();
    public List<CodecButton> Buttons = new();
    public List<string> ExtraAnimations = new();
    public List<CodecPauseMenu> PauseMenus = new();
}
