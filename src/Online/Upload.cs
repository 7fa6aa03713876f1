using Celeste.Mod.ClimbTrials;
using Celeste.Mod.ClimbTrials.Content;

namespace Celeste.Mod.ClimbTrials.Online;

/// <summary>What an attempt's upload showed.</summary>
public readonly record struct Upload(UploadState State, int? Rank = null, string Message = null,
    SubmitRefusal Refusal = SubmitRefusal.None);
