// Stands in for the online server's catalogue: the campaigns it ranks, read from the mod's own
// ClimbTrials/*.json with the mod's TrialFile, and the events of the events file named at start.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Celeste.Mod.ClimbTrials.Content;

namespace ClimbTrials.Server;

/// <summary>An invite code of an event, and the team it puts its players in.</summary>
public sealed class InviteCode
{
    public string Code { get; set; }

    /// <summary>How many players may join with it; null for no limit.</summary>
    public int? Uses { get; init; }

    /// <summary>The tag drawn beside its players' names and its colour as #rrggbb; both may be left out.</summary>
    public string Team { get; init; }
    public string Color { get; init; }

    public int Used { get; set; }

    /// <summary>As the mod cleans a typed code: ASCII letters and digits only, upper case.</summary>
    public static string Clean(string typed) => string.Concat(typed.Where(char.IsAsciiLetterOrDigit)).ToUpperInvariant();
}

/// <summary>An event: a campaign definition with its times, its rules and its codes.</summary>
public sealed class ServerEvent
{
    public Campaign Campaign { get; init; }
    public string Id => Campaign.Id;

    /// <summary>The definition as the client gets it, and the lowercase hex SHA-256 of its UTF-8 bytes.</summary>
    public string Text { get; init; }
    public string Hash { get; init; }

    public DateTime OpensAt { get; init; }
    public DateTime? ClosesAt { get; init; }
    public DateTime? RevealAt { get; init; }
    public Participation Participation { get; init; }
    public BoardMode BoardBeforeReveal { get; init; }
    public ReplayMode ReplaysBeforeReveal { get; init; }
    public bool TeamMatesVisible { get; init; }
    public HashSet<string> Organizers { get; init; }
    public List<InviteCode> Codes { get; init; }
}

public sealed class ServerContent
{
    public IReadOnlyList<Campaign> Shipped { get; private init; }
    public IReadOnlyList<ServerEvent> Events { get; private init; }

    private static readonly JsonSerializerOptions fileJson = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    // The events file: times are seconds from the server's start, negative for the past.
    private sealed record EventsFile(List<EventEntry> Events);

    private sealed record EventEntry(JsonElement Definition, double OpensInSeconds, double? ClosesInSeconds,
        double? RevealInSeconds, Participation Participation, BoardMode BoardBeforeReveal,
        ReplayMode ReplaysBeforeReveal, bool TeamMatesVisible, List<string> Organizers, List<InviteCode> Codes);

    /// <param name="modFolder">The folder holding everest.yaml and ClimbTrials/*.json.</param>
    /// <param name="eventsFile">The events file, or null for none.</param>
    public static ServerContent Load(string modFolder, string eventsFile, DateTime start)
    {
        string folder = Path.Combine(modFolder, TrialFile.Folder);
        List<Campaign> shipped = Directory.GetFiles(folder, "*.json").Order(StringComparer.Ordinal)
            .Select(path => TrialFile.ParseCampaign(File.ReadAllText(path), Path.GetFileName(path))).ToList();

        // Checked as the mod's Campaigns.Validate checks them.
        HashSet<string> campaignIds = [], trialIds = [];
        foreach (Campaign campaign in shipped)
        {
            if (!campaignIds.Add(campaign.Id))
                throw new InvalidOperationException($"duplicate campaign id '{campaign.Id}'");
            Campaigns.CheckTrials(campaign, trialIds);
        }

        // Events are checked as the mod's Events.Check does: no id shared with a campaign, a trial
        // or another event, case aside.
        HashSet<string> ids = new(campaignIds.Concat(trialIds), StringComparer.OrdinalIgnoreCase);
        List<ServerEvent> events = [];
        HashSet<string> codeTexts = [];
        EventsFile file = eventsFile == null ? new EventsFile([])
            : JsonSerializer.Deserialize<EventsFile>(File.ReadAllText(eventsFile), fileJson);
        foreach (EventEntry entry in file.Events ?? [])
        {
            if (entry.Definition.ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException($"{eventsFile}: every event needs its definition");
            string text = entry.Definition.GetRawText();
            Campaign campaign = TrialFile.ParseCampaign(text, $"{eventsFile}, event {events.Count}");
            if (!ids.Add(campaign.Id))
                throw new InvalidOperationException($"{eventsFile}: event id '{campaign.Id}' is taken");
            Campaigns.CheckTrials(campaign, ids);

            List<InviteCode> codes = entry.Codes ?? [];
            foreach (InviteCode code in codes)
            {
                code.Code = InviteCode.Clean(code.Code ?? "");
                if (!codeTexts.Add(code.Code))
                    throw new InvalidOperationException($"{eventsFile}: invite code '{code.Code}' is given twice");
            }
            events.Add(new ServerEvent
            {
                Campaign = campaign,
                Text = text,
                Hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant(),
                OpensAt = start.AddSeconds(entry.OpensInSeconds),
                ClosesAt = entry.ClosesInSeconds is { } closes ? start.AddSeconds(closes) : null,
                RevealAt = entry.RevealInSeconds is { } reveal ? start.AddSeconds(reveal) : null,
                Participation = entry.Participation,
                BoardBeforeReveal = entry.BoardBeforeReveal,
                ReplaysBeforeReveal = entry.ReplaysBeforeReveal,
                TeamMatesVisible = entry.TeamMatesVisible,
                Organizers = [.. entry.Organizers ?? []],
                Codes = codes,
            });
        }

        return new ServerContent { Shipped = shipped, Events = events };
    }
}
