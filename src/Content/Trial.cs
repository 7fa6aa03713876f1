using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Celeste.Mod.ClimbTrials.Replays;
using Celeste.Mod.ClimbTrials.Runs;

namespace Celeste.Mod.ClimbTrials.Content;

/// <summary>
/// A trial: a run definition with its goal times and replay limit.
/// </summary>
/// <remarks>
/// <see cref="ReplayLimitSeconds"/> is in seconds. The listed
/// <see cref="PreviousTrialHashes"/> are hashes of earlier definitions of the same trial.
/// </remarks>
public sealed class Trial
{
    public int ReplayLimitSeconds { get; init; } = DefaultReplayLimitSeconds;

    public IReadOnlyList<byte[]> PreviousTrialHashes { get; init; } = [];

    /// <summary>The length of <see cref="DefinitionHash"/></summary>
    public const int DefinitionHashBytes = 32;

    /// <summary>
    /// The replay limit of a trial that sets none.
    /// </summary>
    public const int DefaultReplayLimitSeconds = 120;

    /// <summary>
    /// The largest replay limit a trial may set.
    /// </summary>
    public const int MaxReplayLimitSeconds = 600;

    byte[] definitionHash;
    byte[][] acceptedTrialHashes;

    public string Id { get; init; }
    public string Name { get; init; }
    public Difficulty Difficulty { get; init; }
    public RunDefinition Run { get; init; }
    public GoalTimes Goals { get; init; }

    /// <summary>
    /// Ticks are 100 ns units, ten million to the second, and the product is taken in long because
    /// 600 s is 6,000,000,000 ticks, past int range. A run exactly at the limit fits, so the
    /// default 120 s allows 1,200,000,000 ticks.
    /// </summary>
    public bool FitsReplayLimit(long ticks) => ticks <= ReplayLimitSeconds * TimeSpan.TicksPerSecond;

    /// <summary>
    /// Computed once and cached, so the definition must not change after first use. SHA-256 gives
    /// the 32 bytes of DefinitionHashBytes.
    /// </summary>
    public byte[] DefinitionHash => definitionHash ??= SHA256.HashData(Encoding.UTF8.GetBytes(DefinitionText()));

    /// <summary>
    /// The short hash of this definition first, then the hashes of the trial as it
    /// once stood.
    /// </summary>
    public IReadOnlyList<byte[]> AcceptedTrialHashes => acceptedTrialHashes ??= [Replays.Replay.ShortTrialHash(DefinitionHash), .. PreviousTrialHashes];

    /// <summary>
    /// The skull sprite for this trial's difficulty.
    /// </summary>
    public string SkullTexture => Difficulty switch
    {
        Difficulty.Normal => "collectables/skullBlue",
        Difficulty.Hard => "collectables/skullRed",
        Difficulty.Expert => "collectables/skullGold",
        _ => "collectables/skullBlue",
    };

    /// <summary>
    /// The definition's every condition, one line each in a fixed order, the form
    /// <see cref="DefinitionHash"/> is computed from.
    /// </summary>
    public string DefinitionText()
    {
        RunDefinition run = Run;
        // The hash covers these lines in this order and form. Reordering, adding or reformatting
        // one changes every trial's hash, and with it the key of its replays and boards.
        string[] lines =
        [
            run.Sid,
            Int((int)run.Mode),
            run.StartRoom,
            Vec(run.Spawn),
            run.SpawnFacing is { } facing ? Int((int)facing) : "",
            run.FinishRoom,
            Int((int)run.FinishKind),
            $"{Int(run.Finish.X)},{Int(run.Finish.Y)},{Int(run.Finish.Width)},{Int(run.Finish.Height)}",
            string.Join(";", run.Waypoints.Select(waypoint => $"{waypoint.Room}|{Vec(waypoint.Position)}|{(waypoint.Spawn is { } aim ? Vec(aim) : "")}|{Bool(waypoint.SetsSpawn)}")),
            string.Join(";", run.CameraOffsets.Select(offset => $"{offset.Room}|{Vec(offset.Offset)}")),
            Int(run.RequiredStrawberries),
            Int(run.RequiredSummitGems),
            run.Dashes is { } dashes ? Int(dashes) : "",
            Bool(run.Grabless),
            Bool(run.NoRefills),
            run.CoreMode is { } mode ? Int((int)mode) : "",
            run.DreamDash is { } dream ? Bool(dream) : "",
            Int((int)run.IntroType),
        ];
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Invariant culture keeps the text, and so the hash, the same under every player locale.
    /// </summary>
    static string Int(int value) => value.ToString(CultureInfo.InvariantCulture);
    static string Vec(Vector2 vector) => Float(vector.X) + "," + Float(vector.Y);

    static string Bool(bool value) => value ? "true" : "false";
    /// <summary>
    /// Negative zero is folded into zero so both hash alike. "R" gives round-trip text, so distinct
    /// floats never share a line.
    /// </summary>
    static string Float(float value) => (value == 0 ? 0 : value).ToString("R", CultureInfo.InvariantCulture);
}
