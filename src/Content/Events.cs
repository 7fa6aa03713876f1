/*
 * Keeps the event campaigns the server announces, checks their definitions and caches them on disk
 * so they survive a restart. Receive takes each server answer: Accept parses any definition text
 * sent, holds ones seen before by hash, and records the ids it takes in listed. The displayed
 * list, shown, changes only when ApplyPending runs, and HasPending reports whether it would change
 * anything. Most public members call EnsureLoaded first, so the disk copy is read once before any
 * state is used. WriteCache saves the listed events and the phases already seen after each answer
 * and after each phase is marked seen.
 */
using Celeste.Mod.ClimbTrials.Replays;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Celeste.Mod.ClimbTrials.Content;

public static class Events {
    private const string LogTag = "ClimbTrials/Events";
    private const int CacheVersion = 1;
    private const string CacheFileName = "events.json";

    /// <summary>
    /// Enums are written as camelCase strings, and integer enum values are also accepted when
    /// reading; null properties are left out of the file.
    /// </summary>
    private static readonly JsonSerializerOptions cacheJson = new() {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) },
    };

    /// <summary>
    /// Parsed definitions by event id, held as long as the event is listed or shown, so an answer
    /// that repeats only the hash needs no text.
    /// </summary>
    private static readonly Dictionary<string, Definition> definitions = new();
    /// <summary>
    /// The latest details per event id, stored without the definition text, which lives in
    /// definitions instead.
    /// </summary>
    private static readonly Dictionary<string, EventInfo> infos = new();
    /// <summary>
    /// Ids whose definition failed to parse, mapped to the hash that failed, so an answer repeating
    /// that hash without text is not treated as missing.
    /// </summary>
    private static readonly Dictionary<string, string> unreadable = new();

    /// <summary>
    /// Ids taken from the latest answer, or from the disk copy before any answer arrives.
    /// </summary>
    private static List<string> listed = new();
    /// <summary>
    /// The events on display; it changes only in ApplyPending, so the list stays stable while a
    /// newer answer waits.
    /// </summary>
    private static List<EventCampaign> shown = new();
    private static List<UpcomingEvent> upcoming = new();
    /// <summary>
    /// The last phase marked seen per event or announcement id, used by IsNew.
    /// </summary>
    private static Dictionary<string, EventPhase> seenPhases = new();

    /// <summary>
    /// The server time of the latest answer; the phase boundaries that CrossedSinceAnswer looks for
    /// lie after it.
    /// </summary>
    private static DateTime answeredAt = DateTime.MinValue;
    /// <summary>
    /// Server time minus local UTC time; if the server reports 12:00:05 while the local clock reads
    /// 12:00:00, this is +5 s.
    /// </summary>
    private static TimeSpan serverOffset;
    private static bool loaded;
    /// <summary>
    /// The comparison string of the file last read or written, which lets WriteCache skip writes
    /// that would change nothing.
    /// </summary>
    private static string writtenComparison;

    private sealed record Definition(string Hash, string Text, Campaign Campaign);

    private sealed class CacheContent {
        public int Version { get; set; }
        public double ServerTimeOffsetSeconds { get; set; }
        public DateTime AnsweredAt { get; set; }
        public List<EventInfo> Events { get; set; } = new();
        public Dictionary<string, EventPhase> SeenPhases { get; set; } = new();
    }

    private static string CachePath => Path.Combine(ReplayStore.Folder, CacheFileName);

    public static DateTime Now {
        get {
            EnsureLoaded();
            return DateTime.UtcNow + serverOffset;
        }
    }

    public static IReadOnlyList<EventCampaign> All {
        get {
            EnsureLoaded();
            return shown;
        }
    }

    public static IReadOnlyList<UpcomingEvent> Upcoming => upcoming;

    public static bool HasPending {
        get {
            EnsureLoaded();
            return !SameAsShown();
        }
    }

    public static EventInfo InfoOf(string id) => infos.GetValueOrDefault(id);

    public static bool IsListed(string id) => listed.Contains(id);

    public static IEnumerable<string> TrialIdsOf(string id) =>
        definitions.TryGetValue(id, out Definition definition)
            ? definition.Campaign.Trials.Select(trial => trial.Id)
            : Array.Empty<string>();

    /// <summary>
    /// Matches by reference, which is why ApplyPending keeps the existing EventCampaign whenever
    /// its hash has not changed.
    /// </summary>
    public static EventCampaign Of(Campaign campaign) =>
        campaign == null ? null : All.FirstOrDefault(entry => ReferenceEquals(entry.Campaign, campaign));

    public static EventCampaign Of(Trial trial) =>
        trial == null ? null : All.FirstOrDefault(entry => entry.Campaign.Trials.Contains(trial));

    public static SubmitRefusal RefusalFor(Trial trial) => Of(trial)?.Refusal(Now) ?? SubmitRefusal.None;

    public static Trial FindTrial(string id) =>
        All.SelectMany(entry => entry.Campaign.Trials).FirstOrDefault(trial => trial.Id == id);

    public static List<Campaign> Ordered() =>
        OrderedEntries().Where(entry => entry.Event != null).Select(entry => entry.Event.Campaign).ToList();

    /// <summary>
    /// Drops announcements whose id is already a live event, then sorts by phase, then opening
    /// time, then id. For example, an open event comes before an upcoming one even if it opens
    /// later.
    /// </summary>
    public static List<EventListEntry> OrderedEntries() {
        DateTime now = Now;
        HashSet<string> listedIds = new();
        foreach (string id in All.Select(entry => entry.Id)) {
            listedIds.Add(id);
        }

        IEnumerable<EventListEntry> upcomingEntries = upcoming
            .Where(entry => !listedIds.Contains(entry.Id))
            .Select(entry => new EventListEntry(null, entry));

        return All.Select(entry => new EventListEntry(entry, null))
            .Concat(upcomingEntries)
            .OrderBy(entry => PhaseOrder(entry.Phase(now)))
            .ThenBy(entry => entry.OpensAt)
            .ThenBy(entry => entry.Id, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Open events come first, then upcoming ones; every other phase, closed included, comes last.
    /// </summary>
    private static int PhaseOrder(EventPhase phase) => phase switch {
        EventPhase.Open => 0,
        EventPhase.Upcoming => 1,
        _ => 2,
    };

    /// <summary>
    /// Pairs each listed id with its held hash, then each unreadable id with the hash it failed on,
    /// so definitions that failed to parse are also reported.
    /// </summary>
    public static List<(string Id, string Hash)> HeldDefinitions() {
        EnsureLoaded();
        return listed
            .Select(id => (id, definitions[id].Hash))
            .Concat(unreadable.Select(pair => (pair.Key, pair.Value)))
            .ToList();
    }

    /// <summary>
    /// True when an opening, closing or reveal time of a listed event, or the opening of an
    /// announcement, falls after the latest answer and at or before now.
    /// </summary>
    public static bool CrossedSinceAnswer() {
        EnsureLoaded();
        DateTime now = Now;
        foreach (string id in listed) {
            EventInfo info = infos[id];
            if (Crossed(info.OpensAt, now) || Crossed(info.ClosesAt, now) || Crossed(info.RevealAt, now)) {
                return true;
            }
        }

        return upcoming.Any(entry => Crossed(entry.OpensAt, now));
    }

    /// <summary>
    /// The interval is open at answeredAt and closed at now, so a boundary equal to the answer time
    /// does not count.
    /// </summary>
    private static bool Crossed(DateTime? moment, DateTime now) =>
        moment.HasValue && moment.Value > answeredAt && moment.Value <= now;

    /// <summary>
    /// A null answer counts as empty and unlists every event. Items without an id or hash are
    /// skipped, and so are unreadable or missing items, so none of them are listed.
    /// </summary>
    public static EventsReceived Receive(List<EventInfo> answer, DateTime serverTime) {
        EnsureLoaded();
        serverOffset = serverTime - DateTime.UtcNow;
        answeredAt = serverTime;

        List<string> listedIds = new();
        List<string> updatedIds = new();
        bool refetch = false;
        // Taken items are listed; a Missing item means a held hash does not match, so the result
        // asks for a refetch.
        foreach (EventInfo item in answer ?? new List<EventInfo>()) {
            if (item?.Id == null || item.DefinitionHash == null) {
                continue;
            }

            EventInfo current = infos.GetValueOrDefault(item.Id);
            switch (Accept(item)) {
                case Acceptance.Taken:
                    listedIds.Add(item.Id);
                    // An event counts as updated when it is new or when its board mode, replay
                    // mode or team-mate visibility changed.
                    if (current == null || current.BoardMode != item.BoardMode || current.ReplayMode != item.ReplayMode
                        || current.TeamMatesVisible != item.TeamMatesVisible) {
                        updatedIds.Add(item.Id);
                    }
                    break;
                case Acceptance.Missing:
                    refetch = true;
                    break;
            }
        }

        listed = listedIds;
        HashSet<string> answered = (answer ?? new List<EventInfo>())
            .Where(item => item?.Id != null)
            .Select(item => item.Id)
            .ToHashSet();
        // Unreadable marks are kept only for ids this answer still names.
        foreach (string id in unreadable.Keys.Where(id => !answered.Contains(id)).ToList()) {
            unreadable.Remove(id);
        }

        WriteCache();
        return new EventsReceived(updatedIds, refetch);
    }

    /// <summary>
    /// A closed phase is never new; any other phase is new until that exact phase has been marked
    /// seen.
    /// </summary>
    public static bool IsNew(string id, EventPhase phase) =>
        phase != EventPhase.Closed && (!seenPhases.TryGetValue(id, out EventPhase seen) || seen != phase);

    public static bool AnyNew() {
        DateTime now = Now;
        return OrderedEntries().Any(entry => IsNew(entry.Id, entry.Phase(now)));
    }

    public static void MarkSeen(string id, EventPhase phase) {
        if (!IsNew(id, phase)) {
            return;
        }

        seenPhases[id] = phase;
        WriteCache();
    }

    /// <summary>
    /// Announcements are not written to the disk copy, so they last only until the program exits.
    /// </summary>
    public static void ReceiveUpcoming(List<UpcomingEvent> answer) {
        upcoming = (answer ?? new List<UpcomingEvent>())
            .Where(entry => entry?.Id != null && entry.Name != null)
            .ToList();
    }

    private enum Acceptance { Taken, Unreadable, Missing }

    /// <summary>
    /// Text that comes with the item is parsed and replaces the held definition. Without text, the
    /// item is taken only if a held definition has the same hash.
    /// </summary>
    private static Acceptance Accept(EventInfo info) {
        if (info.Definition != null) {
            Definition definition = Parse(info.Id, info.DefinitionHash, info.Definition);
            if (definition == null) {
                unreadable[info.Id] = info.DefinitionHash;
                return Acceptance.Unreadable;
            }

            unreadable.Remove(info.Id);
            definitions[info.Id] = definition;
        } else {
            if (unreadable.GetValueOrDefault(info.Id) == info.DefinitionHash) {
                return Acceptance.Unreadable;
            }

            if (!definitions.TryGetValue(info.Id, out Definition held) || held.Hash != info.DefinitionHash) {
                return Acceptance.Missing;
            }
        }

        // The text is stripped here because definitions keeps it and WriteCache puts it back.
        infos[info.Id] = info with { Definition = null };
        return Acceptance.Taken;
    }

    /// <summary>
    /// Builds the new display list from listed, keeping each existing entry whose hash is
    /// unchanged, then forgets the definitions and details of every unlisted event.
    /// </summary>
    public static void ApplyPending() {
        EnsureLoaded();
        if (SameAsShown()) {
            return;
        }

        List<EventCampaign> next = new();
        foreach (string id in listed) {
            Definition definition = definitions[id];
            EventCampaign existing = shown.Find(entry => entry.Id == id && entry.DefinitionHash == definition.Hash);
            next.Add(existing ?? new EventCampaign(definition.Campaign, definition.Hash));
        }

        shown = next;
        foreach (string id in definitions.Keys.Except(listed).ToList()) {
            definitions.Remove(id);
            infos.Remove(id);
        }
    }

    private static bool SameAsShown() {
        return listed.Count == shown.Count && shown.All(entry =>
            listed.Contains(entry.Id) && definitions[entry.Id].Hash == entry.DefinitionHash);
    }

    /// <summary>
    /// The hash must be the lowercase hex SHA-256 of the UTF-8 text. Only parse and check errors
    /// are caught and logged; any other exception propagates.
    /// </summary>
    private static Definition Parse(string id, string hash, string text) {
        if (Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant() != hash) {
            Logger.Warn(LogTag, $"event '{id}' skipped: its definition hash differs");
            return null;
        }

        try {
            Campaign campaign = TrialFile.ParseCampaign(text, $"event '{id}'");
            Check(campaign, id);
            return new Definition(hash, text, campaign);
        } catch (Exception exception) when (exception is TrialFileException or InvalidOperationException) {
            Logger.Warn(LogTag, $"event '{id}' skipped: {exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// The campaign id must equal the event id and must not clash, ignoring case, with any shipped
    /// campaign or trial id or with any other held event or its trials. CheckTrials then adds this
    /// event's trial ids to the same set, so they may not clash either.
    /// </summary>
    private static void Check(Campaign campaign, string id) {
        if (campaign.Id != id) {
            throw new InvalidOperationException($"its campaign id is '{campaign.Id}'");
        }

        HashSet<string> ids = new(StringComparer.OrdinalIgnoreCase);
        foreach (Campaign other in Campaigns.All) {
            ids.Add(other.Id);
            ids.UnionWith(other.Trials.Select(trial => trial.Id));
        }

        // The event's own earlier definition is skipped so that a new version does not clash with
        // itself.
        foreach ((string otherId, Definition other) in definitions) {
            if (otherId != id) {
                ids.Add(otherId);
                ids.UnionWith(other.Campaign.Trials.Select(trial => trial.Id));
            }
        }

        if (ids.Contains(campaign.Id)) {
            throw new InvalidOperationException("its id is taken");
        }

        Campaigns.CheckTrials(campaign, ids);
    }

    public static void LoadCopyFromDisk() => EnsureLoaded();

    /// <summary>
    /// The flag is set before reading, so a read that fails is not retried on later calls.
    /// </summary>
    private static void EnsureLoaded() {
        if (loaded) {
            return;
        }

        loaded = true;
        ReadCache();
        ApplyPending();
    }

    private static void ReadCache() {
        string path = CachePath;
        if (!File.Exists(path)) {
            return;
        }

        try {
            CacheContent content = JsonSerializer.Deserialize<CacheContent>(File.ReadAllText(path), cacheJson);
            // A copy with another version is ignored, and the state starts empty.
            if (content == null || content.Version != CacheVersion) {
                return;
            }

            serverOffset = TimeSpan.FromSeconds(content.ServerTimeOffsetSeconds);
            answeredAt = content.AnsweredAt;
            foreach (EventInfo info in content.Events ?? new List<EventInfo>()) {
                // Cached entries must carry their text, since nothing else is held yet at startup.
                if (info?.Id != null && info.Definition != null && Accept(info) == Acceptance.Taken) {
                    listed.Add(info.Id);
                }
            }

            seenPhases = content.SeenPhases ?? new Dictionary<string, EventPhase>();
            writtenComparison = SerializeComparison(content);
            // Nothing from the disk copy is kept as unreadable, so an answer that later names such
            // an id without text counts as missing and asks for a refetch.
            unreadable.Clear();
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) {
            Logger.Warn(LogTag, $"the events copy on disk was not read: {exception.Message}");
        }
    }

    /// <summary>
    /// Covers only the events and seen phases, so a change to the time offset or answer time alone
    /// does not rewrite the file.
    /// </summary>
    private static string SerializeComparison(CacheContent content) =>
        JsonSerializer.Serialize(content.Events, cacheJson) + JsonSerializer.Serialize(content.SeenPhases, cacheJson);

    /// <summary>
    /// Total and Rank are dropped before saving, so the disk copy never holds them.
    /// </summary>
    private static void WriteCache() {
        CacheContent content = new() {
            Version = CacheVersion,
            ServerTimeOffsetSeconds = serverOffset.TotalSeconds,
            AnsweredAt = answeredAt,
            Events = listed.Select(id => infos[id] with { Definition = definitions[id].Text, Total = null, Rank = null }).ToList(),
            SeenPhases = seenPhases,
        };

        string comparison = SerializeComparison(content);
        if (comparison == writtenComparison) {
            return;
        }

        string json = JsonSerializer.Serialize(content, cacheJson);
        string path = CachePath;
        // The file is written to a temporary path and then moved over the old one; the comparison
        // is recorded only on success, so a failed write is tried again on the next call.
        string temporary = path + ".tmp";
        try {
            Directory.CreateDirectory(ReplayStore.Folder);
            File.WriteAllText(temporary, json);
            File.Move(temporary, path, true);
            writtenComparison = comparison;
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
            Logger.Warn(LogTag, $"the events copy on disk was not written: {exception.Message}");
        }
    }
}
