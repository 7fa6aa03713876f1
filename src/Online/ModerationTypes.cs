using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using Celeste.Mod.ClimbTrials.Replays;

namespace Celeste.Mod.ClimbTrials.Online;

public sealed class Report
{
    /// <summary>
    /// null! only silences the nullable warning. These stay null unless they are set on creation or
    /// by deserialization.
    /// </summary>
    public string ReporterClientId { get; init; } = null!;
    public string ReporterKey { get; init; } = null!;
    public string ReplayId { get; init; } = null!;
    public ReportReason Reason { get; init; }
}

public sealed class AdminReplays
{
    // Entries that carry no replay are counted rather than listed.
    public int NotVisible { get; set; }
    public int WithoutReplay { get; set; }
    public List<AdminReplay> Replays { get; set; } = [];
}

// One leaderboard row as the server keeps it, with its replay's bytes as a string.
public sealed class AdminReplay
{
    /// <summary>
    /// Each null! property stays null unless it is set.
    /// </summary>
    public string TrialId { get; set; } = null!;
    public int? Rank { get; set; }
    public string? Player { get; set; }
    public long Ticks { get; set; }
    public string Bytes { get; set; } = null!;
}
