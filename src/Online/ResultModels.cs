using System.Text.Json;
using System.Text.Json.Serialization;
using Celeste.Mod.ClimbTrials.Replays;

namespace Celeste.Mod.ClimbTrials.Online;

// What a call says. One type rather than one per operation.
public readonly record struct ServerResult<T>(T Value, ServerError Error, string Message = null)
{
    /// <summary>
    /// Ok depends only on Error. Value may be default when Ok is false, so read it only after
    /// checking Ok.
    /// </summary>
    public bool Ok => Error == ServerError.None;
}

// What the server needs to know about a finished run besides the file itself.
public sealed record TimeSubmission(
    long Ticks,
    string AchievedAtUtcTicks,
    string TrialHash);

// A downloaded replay and the name the server has for whoever uploaded it.
public sealed class DownloadedReplay
{
    public byte[] Bytes { get; set; } = null!;
    public string OwnerName { get; set; } = null!;
}
