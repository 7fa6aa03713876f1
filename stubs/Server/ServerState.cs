// Stands in for the online server's data and rules: players and their names, best times with their
// replays, event joins, all kept in memory, and what each player may see of them.
using BindingFlags = System.Reflection.BindingFlags;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Online;
using Celeste.Mod.ClimbTrials.Replays;
using Celeste.Mod.ClimbTrials.UI;

namespace ClimbTrials.Server;

/// <summary>A refusal: the HTTP status and the error code the mod's ServerClient maps.</summary>
public sealed class Refusal(int status, string code, string text) : Exception(text)
{
    public int Status => status;
    public string Code => code;
}

public sealed class Player
{
    public string ClientId { get; init; }
    public string Name { get; set; }
    public bool Banned { get; set; }

    /// <summary>The events joined, each with the code it was joined with, which carries the team.</summary>
    public Dictionary<string, InviteCode> Joined { get; } = [];

    /// <summary>When wrong invite codes were tried, for the rate limit.</summary>
    public List<DateTime> WrongCodes { get; } = [];
}

// The answers whose mod classes cannot be written back as they are read (BoardRow takes its
// TeamColor only in), with the same property names.
public sealed record RowAnswer(int? Rank, string Name, long? Ticks, DateTime? AchievedAt, bool Me,
    string ReplayId, int? ReplayFormat, Medal? Medal, string TeamTag, string TeamColor);

public sealed record StandingAnswer(string TrialId, BoardMode BoardMode, int? Total, int? Rank, long? Ticks,
    DateTime? AchievedAt, List<RowAnswer> Window);

public sealed record BoardAnswer(BoardMode BoardMode, ReplayMode ReplayMode, int? Total, int Offset,
    List<RowAnswer> Rows, RowAnswer Me);

public sealed record SubmissionReply(bool Accepted, StandingAnswer Standing, CampaignStanding Campaign);

public sealed class ServerState
{
    private const int WrongCodesAllowed = 5;
    private static readonly TimeSpan WrongCodeWindow = TimeSpan.FromMinutes(1);

    // The mod's own name rule, read from OuiHub where it is private; OuiHub.Rename also refuses
    // a space at either end.
    private static readonly Regex NameRule = (Regex)typeof(OuiHub)
        .GetField("NameRule", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);

    // Names of the form the server gives new players are kept for them.
    private static readonly Regex AssignedName = new("^player ?[0-9]+$", RegexOptions.IgnoreCase);

    private readonly object gate = new();
    private readonly ServerContent content;
    private readonly HashSet<string> admins;
    private readonly Version minVersion;
    private readonly Dictionary<string, Player> players = [];
    private readonly Dictionary<string, Dictionary<Player, Best>> bests = [];
    private int playerCount;
    private int replayCount;
    private bool submissionsPaused;
    private int requests;

    private sealed record Best(long Ticks, DateTime AchievedAt, string ReplayId, byte[] Replay);

    // A ranked row of a board, before the asking player's view is applied.
    private sealed record Entry(Player Player, long Ticks, DateTime AchievedAt, Medal Medal, string ReplayId,
        byte[] Replay, int Rank = 0);

    // What the asking player may see of a board.
    private sealed record View(BoardMode Mode, ReplayMode Replays, bool TeamOnly, ServerEvent Event);

    /// <summary>Admins and organizers are players from the start, under the client ids given.</summary>
    public ServerState(ServerContent content, IEnumerable<string> admins, Version minVersion)
    {
        this.content = content;
        this.admins = [.. admins];
        this.minVersion = minVersion;
        foreach (string clientId in this.admins.Concat(content.Events.SelectMany(ev => ev.Organizers)))
            if (!players.ContainsKey(clientId))
                Add(clientId);
    }

    private static DateTime Now => DateTime.UtcNow;

    private static Refusal BadRequest(string text) => new(400, "bad_request", text);
    private static Refusal NotFound(string text) => new(404, "not_found", text);
    private static Refusal Rejected(string text) => new(422, "rejected", text);

    /// <summary>How many requests came in, refused ones included: every one passes through Admit.</summary>
    public int Requests => requests;

    /// <summary>The player a request comes from, or null without a client id; refuses an old mod
    /// version, a deleted player and a banned one.</summary>
    public Player Admit(string version, string clientId)
    {
        Interlocked.Increment(ref requests);
        if (minVersion != null && !(Version.TryParse(version, out Version sent) && sent >= minVersion))
            throw new Refusal(426, "update_required", $"version {minVersion} or later is needed");
        if (string.IsNullOrEmpty(clientId))
            return null;
        lock (gate)
        {
            if (!players.TryGetValue(clientId, out Player player))
                throw new Refusal(410, "player_deleted", "no player has this client id");
            if (player.Banned)
                throw new Refusal(403, "banned", "this player is banned");
            return player;
        }
    }

    public void RequireAdmin(Player player)
    {
        if (player == null || !admins.Contains(player.ClientId))
            throw new Refusal(403, "not_admin", "admins only");
    }

    // ---- players and names ----

    private Player Add(string clientId)
    {
        var player = new Player { ClientId = clientId, Name = $"Player {++playerCount}" };
        players[clientId] = player;
        return player;
    }

    public Registration Register()
    {
        lock (gate)
        {
            Player player = Add("ct_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant());
            return new Registration { ClientId = player.ClientId, Name = player.Name };
        }
    }

    public RenameAnswer Rename(Player me, string name)
    {
        lock (gate)
        {
            if (name == null || !NameRule.IsMatch(name) || name.Trim() != name)
                throw new Refusal(422, "name_invalid", "1 to 20 letters, digits, spaces, dots, dashes or underscores");
            if (AssignedName.IsMatch(name))
                throw new Refusal(409, "name_reserved", "names like the ones new players get are reserved");
            if (players.Values.Any(other => other != me && string.Equals(other.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new Refusal(409, "name_taken", "another player has this name");
            me.Name = name;
            return new RenameAnswer { Name = name };
        }
    }

    /// <summary>Removes a player with their times and replays; their client id then gets player_deleted.</summary>
    public void Delete(string clientId)
    {
        lock (gate)
        {
            if (!players.Remove(clientId, out Player player))
                throw NotFound($"no player '{clientId}'");
            foreach (Dictionary<Player, Best> board in bests.Values)
                board.Remove(player);
        }
    }

    /// <summary>A banned player is refused on every request and left off every board.</summary>
    public void Ban(string clientId, bool banned)
    {
        lock (gate)
            (players.GetValueOrDefault(clientId) ?? throw NotFound($"no player '{clientId}'")).Banned = banned;
    }

    public void Pause(bool paused)
    {
        lock (gate)
            submissionsPaused = paused;
    }

    // ---- events ----

    private static bool Organizer(Player player, ServerEvent ev) => player != null && ev.Organizers.Contains(player.ClientId);

    // Organizers count as invited, so the mod lets them submit while the event is open.
    private static bool Invited(Player player, ServerEvent ev) =>
        player != null && (player.Joined.ContainsKey(ev.Id) || Organizer(player, ev));

    // Whom an event is listed for: its invited players and organizers, and, once it opens, everyone
    // unless it is for the invited only.
    private static bool Listed(Player player, ServerEvent ev) =>
        Invited(player, ev) || (ev.Participation != Participation.InvitedOnly && Now >= ev.OpensAt);

    // Organizers, and everyone after the reveal, see all; players before it see what the event allows.
    private static View ViewOf(Player player, ServerEvent ev) =>
        ev == null || Organizer(player, ev) || ev.RevealAt <= Now
            ? new View(BoardMode.FullTimes, ReplayMode.Anyone, false, ev)
            : new View(ev.BoardBeforeReveal, ev.ReplaysBeforeReveal, ev.TeamMatesVisible, ev);

    public JoinAnswer Join(Player me, string typed)
    {
        lock (gate)
        {
            DateTime now = Now;
            me.WrongCodes.RemoveAll(at => now - at > WrongCodeWindow);
            if (me.WrongCodes.Count >= WrongCodesAllowed)
                throw new Refusal(429, "rate_limited", "too many wrong codes, wait a minute");

            string code = InviteCode.Clean(typed ?? "");
            var (ev, invite) = content.Events.SelectMany(each => each.Codes.Select(c => (each, c)))
                .FirstOrDefault(pair => pair.c.Code == code);
            if (invite == null)
            {
                me.WrongCodes.Add(now);
                throw new Refusal(404, "code_invalid", "no event has this code");
            }

            bool already = Invited(me, ev);
            if (!already)
            {
                if (invite.Used >= invite.Uses)
                    throw new Refusal(409, "code_used_up", "this code has been used up");
                invite.Used++;
                me.Joined[ev.Id] = invite;
            }

            return new JoinAnswer { EventId = ev.Id, Name = ev.Campaign.Name, OpensAt = ev.OpensAt, Already = already };
        }
    }

    // ---- finding trials and campaigns ----

    // Shipped campaigns first, then events, as the mod looks them up.
    private IEnumerable<(Campaign Campaign, ServerEvent Event)> AllCampaigns() =>
        content.Shipped.Select(campaign => (campaign, (ServerEvent)null))
            .Concat(content.Events.Select(ev => (ev.Campaign, ev)));

    private (Trial Trial, Campaign Campaign, ServerEvent Event) FindTrial(Player me, string id, bool seeAll = false)
    {
        foreach (var (campaign, ev) in AllCampaigns())
            if (campaign.Trials.FirstOrDefault(trial => trial.Id == id) is { } found)
                return ev == null || seeAll || Listed(me, ev) ? (found, campaign, ev) : throw NotFound($"no trial '{id}'");
        throw NotFound($"no trial '{id}'");
    }

    private (Campaign Campaign, ServerEvent Event) FindCampaign(Player me, string id, bool seeAll = false)
    {
        foreach (var (campaign, ev) in AllCampaigns())
            if (campaign.Id == id)
                return ev == null || seeAll || Listed(me, ev) ? (campaign, ev) : throw NotFound($"no campaign '{id}'");
        throw NotFound($"no campaign '{id}'");
    }

    // ---- boards ----

    private static List<Entry> Ranked(IEnumerable<Entry> entries)
    {
        List<Entry> sorted = entries.OrderBy(entry => entry.Ticks).ThenBy(entry => entry.AchievedAt).ToList();
        // Equal times share a rank: 1, 2, 2, 4.
        for (int i = 0; i < sorted.Count; i++)
            sorted[i] = sorted[i] with { Rank = i > 0 && sorted[i].Ticks == sorted[i - 1].Ticks ? sorted[i - 1].Rank : i + 1 };
        return sorted;
    }

    private Best BestOf(Trial trial, Player player) => bests.GetValueOrDefault(trial.Id)?.GetValueOrDefault(player);

    // Every player's best on the trial, banned players left out.
    private List<Entry> TrialEntries(Trial trial) => Ranked(
        from pair in bests.GetValueOrDefault(trial.Id) ?? []
        where !pair.Key.Banned
        select new Entry(pair.Key, pair.Value.Ticks, pair.Value.AchievedAt, trial.Goals.MedalReached(pair.Value.Ticks),
            pair.Value.ReplayId, pair.Value.Replay));

    // The sum of each player's bests, for those with a best on every trial, and the lowest medal
    // among them, as the mod's TrialRecords.Totals counts a campaign.
    private List<Entry> CampaignEntries(Campaign campaign)
    {
        List<Entry> entries = [];
        foreach (Player player in players.Values.Where(player => !player.Banned))
        {
            var held = campaign.Trials.Select(trial => (trial, best: BestOf(trial, player))).ToList();
            if (held.Any(pair => pair.best == null))
                continue;
            entries.Add(new Entry(player, held.Sum(pair => pair.best.Ticks), held.Max(pair => pair.best.AchievedAt),
                held.Min(pair => pair.trial.Goals.MedalReached(pair.best.Ticks)), null, null));
        }

        return Ranked(entries);
    }

    private static InviteCode CodeOf(Player player, ServerEvent ev) =>
        player == null || ev == null ? null : player.Joined.GetValueOrDefault(ev.Id);

    // One row as the asking player may see it: their own and, where the event shows them, their
    // team mates' times always; everyone's only on a full board; replays only with a shown time.
    private static RowAnswer Shape(Entry entry, Player me, View view)
    {
        bool own = entry.Player == me;
        InviteCode code = CodeOf(entry.Player, view.Event);
        bool mate = view.TeamOnly && code?.Team != null && code.Team == CodeOf(me, view.Event)?.Team;
        bool timeShown = own || mate || (view.Mode == BoardMode.FullTimes && !view.TeamOnly);
        bool replayShown = entry.ReplayId != null && timeShown && (own || mate || view.Replays == ReplayMode.Anyone);
        bool rankShown = view.Mode is BoardMode.FullTimes or BoardMode.RanksOnly;
        return new RowAnswer(rankShown ? entry.Rank : null, entry.Player.Name,
            timeShown ? entry.Ticks : null, timeShown ? entry.AchievedAt : null, own,
            replayShown ? entry.ReplayId : null, replayShown ? entry.Replay[0] : null,
            timeShown ? entry.Medal : null, code?.Team, code?.Color);
    }

    // The rows a board lists for the asking player, and their own row apart.
    private static (List<RowAnswer> Listed, RowAnswer Me) Show(List<Entry> entries, Player me, View view)
    {
        List<RowAnswer> shaped = entries.Select(entry => Shape(entry, me, view)).ToList();
        List<RowAnswer> listed = shaped.Where(row => view.Mode switch
        {
            BoardMode.FullTimes or BoardMode.RanksOnly => true,
            // Only the team mates' times; the player's own comes as Me.
            BoardMode.OwnTimeOnly => row.Ticks != null && !row.Me,
            _ => false,
        }).ToList();
        return (listed, shaped.FirstOrDefault(row => row.Me));
    }

    private bool ReplayShown(Entry entry, Player me, ServerEvent ev) =>
        (ev == null || Listed(me, ev)) && Shape(entry, me, ViewOf(me, ev)).ReplayId != null;

    private static BoardAnswer Page(List<Entry> entries, Player me, View view, int offset, int limit)
    {
        if (offset < 0 || limit < 1 || limit > 1000)
            throw BadRequest("offset from 0, limit from 1 to 1000");
        var (listed, own) = Show(entries, me, view);
        return new BoardAnswer(view.Mode, view.Replays, listed.Count, offset, listed.Skip(offset).Take(limit).ToList(), own);
    }

    public BoardAnswer TrialBoard(Player me, string trialId, int offset, int limit)
    {
        lock (gate)
        {
            var (trial, _, ev) = FindTrial(me, trialId);
            return Page(TrialEntries(trial), me, ViewOf(me, ev), offset, limit);
        }
    }

    public BoardAnswer CampaignBoard(Player me, string campaignId, int offset, int limit)
    {
        lock (gate)
        {
            var (campaign, ev) = FindCampaign(me, campaignId);
            return Page(CampaignEntries(campaign), me, ViewOf(me, ev), offset, limit);
        }
    }

    // The top three rows, then the player's own with its neighbours.
    private StandingAnswer StandingOf(Player me, Trial trial, ServerEvent ev)
    {
        View view = ViewOf(me, ev);
        var (listed, own) = Show(TrialEntries(trial), me, view);
        int mine = listed.FindIndex(row => row.Me);
        List<RowAnswer> window = listed.Where((row, i) => i < 3 || (mine >= 0 && Math.Abs(i - mine) <= 1)).ToList();
        if (mine < 0 && own != null && view.Mode == BoardMode.OwnTimeOnly)
            window.Add(own);
        return new StandingAnswer(trial.Id, view.Mode, listed.Count, own?.Rank, own?.Ticks, own?.AchievedAt, window);
    }

    public StandingAnswer Standing(Player me, string trialId)
    {
        lock (gate)
        {
            var (trial, _, ev) = FindTrial(me, trialId);
            return StandingOf(me, trial, ev);
        }
    }

    private CampaignStanding CampaignStandingOf(Player me, Campaign campaign, ServerEvent ev)
    {
        var (listed, own) = Show(CampaignEntries(campaign), me, ViewOf(me, ev));
        return new CampaignStanding { CampaignId = campaign.Id, Total = listed.Count, Rank = own?.Rank };
    }

    public CampaignRecords Records(Player me, string campaignId)
    {
        lock (gate)
        {
            var (campaign, ev) = FindCampaign(me, campaignId);
            View view = ViewOf(me, ev);
            return new CampaignRecords
            {
                // The mod takes this as the player's own name (Standings.ReceiveRecords).
                Name = me?.Name,
                Trials = campaign.Trials.Select(trial => Show(TrialEntries(trial), me, view).Me is { } own
                    ? new ServerRecord { TrialId = trial.Id, Rank = own.Rank, Ticks = own.Ticks, AchievedAt = own.AchievedAt }
                    : new ServerRecord { TrialId = trial.Id }).ToList(),
                SubmissionsPaused = submissionsPaused,
            };
        }
    }

    // ---- the hub ----

    /// <param name="held">The events the client holds, by id and definition hash; their text is not sent again.</param>
    public HubAnswer Hub(Player me, IEnumerable<(string Id, string Hash)> held)
    {
        lock (gate)
        {
            HashSet<(string, string)> have = [.. held];
            return new HubAnswer
            {
                Name = me.Name,
                ServerTime = Now,
                Campaigns = content.Shipped.Select(campaign => CampaignStandingOf(me, campaign, null)).ToList(),
                Events = content.Events.Where(ev => Listed(me, ev))
                    .Select(ev => InfoOf(me, ev, have.Contains((ev.Id, ev.Hash)))).ToList(),
                UpcomingEvents = content.Events.Where(ev => !Listed(me, ev) && Now < ev.OpensAt)
                    .Select(ev => new UpcomingEvent { Id = ev.Id, Name = ev.Campaign.Name, OpensAt = ev.OpensAt }).ToList(),
                SubmissionsPaused = submissionsPaused,
            };
        }
    }

    private EventInfo InfoOf(Player me, ServerEvent ev, bool textHeld)
    {
        View view = ViewOf(me, ev);
        CampaignStanding standing = CampaignStandingOf(me, ev.Campaign, ev);
        return new EventInfo
        {
            Id = ev.Id,
            DefinitionHash = ev.Hash,
            Definition = textHeld ? null : ev.Text,
            OpensAt = ev.OpensAt,
            ClosesAt = ev.ClosesAt,
            RevealAt = ev.RevealAt,
            Participation = ev.Participation,
            Organizer = Organizer(me, ev),
            Invited = Invited(me, ev),
            BoardMode = view.Mode,
            ReplayMode = view.Replays,
            BoardBeforeReveal = ev.BoardBeforeReveal,
            ReplaysBeforeReveal = ev.ReplaysBeforeReveal,
            TeamMatesVisible = ev.TeamMatesVisible,
            Total = standing.Total,
            Rank = standing.Rank,
        };
    }

    // ---- submissions ----

    // The trial, if this player may submit to it now.
    private (Trial Trial, Campaign Campaign, ServerEvent Event) Submittable(Player me, string trialId)
    {
        if (submissionsPaused)
            throw new Refusal(503, "submissions_paused", "submissions are paused");
        var found = FindTrial(me, trialId);
        if (found.Event is { } ev)
        {
            DateTime now = Now;
            if (ev.ClosesAt <= now)
                throw new Refusal(403, "event_closed", "the event has closed");
            if (now < ev.OpensAt && !Organizer(me, ev))
                throw Rejected("the event has not opened yet");
            if (ev.Participation != Participation.Everyone && !Invited(me, ev))
                throw new Refusal(403, "not_invited", "this event takes runs from invited players only");
        }

        return found;
    }

    // Only a better time replaces the player's best.
    private SubmissionReply Keep(Player me, Trial trial, Campaign campaign, ServerEvent ev, Best best)
    {
        if (!bests.TryGetValue(trial.Id, out Dictionary<Player, Best> board))
            bests[trial.Id] = board = [];
        bool better = !board.TryGetValue(me, out Best old) || best.Ticks < old.Ticks;
        if (better)
            board[me] = best;
        return new SubmissionReply(better, StandingOf(me, trial, ev), CampaignStandingOf(me, campaign, ev));
    }

    public SubmissionReply Submit(Player me, string trialId, byte[] bytes)
    {
        lock (gate)
        {
            var (trial, campaign, ev) = Submittable(me, trialId);
            Replay replay;
            try
            {
                replay = Replay.FromBytes(bytes);
            }
            catch (Exception e)
            {
                throw BadRequest("the replay could not be read: " + e.Message);
            }

            if (replay.TrialId != trial.Id)
                throw Rejected($"the replay is of trial '{replay.TrialId}'");
            // The mod allows Speedrun Tool where it is loaded (ModCheck.Allowed); this process loads
            // none, so it is taken off the list before the mod's own check.
            replay.Modules.RemoveAll(module => module.Name == "SpeedrunTool");
            ValidationResult check = ReplayValidator.Check(replay, trial);
            if (!check.Passes)
                throw Rejected(check.Describe());
            return Keep(me, trial, campaign, ev, new Best(replay.Ticks, replay.AchievedAtUtc, $"r{++replayCount}", bytes));
        }
    }

    public SubmissionReply SubmitTime(Player me, string trialId, long ticks, string achievedAtUtcTicks, string trialHash)
    {
        lock (gate)
        {
            var (trial, campaign, ev) = Submittable(me, trialId);
            if (ticks <= 0 || !long.TryParse(achievedAtUtcTicks, out long achieved)
                || achieved < DateTime.MinValue.Ticks || achieved > DateTime.MaxValue.Ticks)
                throw BadRequest("ticks and achievedAtUtcTicks must be times");
            byte[] hash;
            try
            {
                hash = Convert.FromHexString(trialHash ?? "");
            }
            catch (FormatException)
            {
                hash = [];
            }

            if (hash.Length != Trial.DefinitionHashBytes)
                throw BadRequest("trialHash must be a SHA-256 in hex");
            if (!trial.AcceptedTrialHashes.Any(accepted => accepted.AsSpan().SequenceEqual(Replay.ShortTrialHash(hash))))
                throw Rejected(ReplayValidator.TrialHashMismatch);
            // A time within the replay limit was recorded, and goes up with its replay.
            if (trial.FitsReplayLimit(ticks))
                throw Rejected($"a time within the trial's replay limit of {trial.ReplayLimitSeconds} s goes up with its replay");
            return Keep(me, trial, campaign, ev, new Best(ticks, new DateTime(achieved, DateTimeKind.Utc), null, null));
        }
    }

    // ---- replays ----

    /// <summary>A best's replay and its owner's name, if the asking player may watch it.</summary>
    public (string Owner, byte[] Bytes) StoredReplay(Player me, string replayId)
    {
        lock (gate)
        {
            foreach (var (campaign, ev) in AllCampaigns())
                foreach (Trial trial in campaign.Trials)
                    if (TrialEntries(trial).FirstOrDefault(entry => entry.ReplayId == replayId) is { } found)
                        return ReplayShown(found, me, ev) ? (found.Player.Name, found.Replay) : throw NotFound($"no replay '{replayId}'");
            throw NotFound($"no replay '{replayId}'");
        }
    }

    /// <summary>The ranked replays of a trial, a campaign or event, or every shipped campaign, up to
    /// a rank; those the admin may not watch and times without a replay are only counted.</summary>
    public AdminReplays AdminReplays(Player me, string scope, string id, int? maxRank)
    {
        RequireAdmin(me);
        lock (gate)
        {
            var answer = new AdminReplays();
            foreach (var (trial, ev) in TrialsIn(me, scope, id))
                foreach (Entry entry in TrialEntries(trial).Where(entry => maxRank == null || entry.Rank <= maxRank))
                {
                    if (entry.ReplayId == null)
                        answer.WithoutReplay++;
                    else if (!ReplayShown(entry, me, ev))
                        answer.NotVisible++;
                    else
                        answer.Replays.Add(new AdminReplay
                        {
                            TrialId = trial.Id, Rank = entry.Rank, Player = entry.Player.Name, Ticks = entry.Ticks,
                            Bytes = Convert.ToBase64String(entry.Replay),
                        });
                }

            return answer;
        }
    }

    private IEnumerable<(Trial Trial, ServerEvent Event)> TrialsIn(Player me, string scope, string id)
    {
        switch (scope)
        {
            case "trial":
                var (trial, _, ev) = FindTrial(me, id, seeAll: true);
                return [(trial, ev)];
            case "campaign":
                var (campaign, campaignEvent) = FindCampaign(me, id, seeAll: true);
                return campaign.Trials.Select(each => (each, campaignEvent));
            case "allCampaigns":
                return content.Shipped.SelectMany(each => each.Trials.Select(inCampaign => (inCampaign, (ServerEvent)null)));
            default:
                throw BadRequest("scope is trial, campaign or allCampaigns");
        }
    }
}
