using System;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.ClimbTrials;
using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Runs;

namespace Celeste.Mod.ClimbTrials.Online;

/// <summary>
/// Holds the answers the server gave. There is no routine checking inside
/// this class; everything happens when a game menu asks to show them.
///
/// The hub answer covers every campaign, event and rank the map screen can
/// want; each trial's record comes under one campaign request at a time.
/// </summary>
public static class Standings
{
    /// <summary>How long an answer is trusted before it is fetched again.</summary>
    public const double FreshSeconds = 15;

    /// <summary>A board is fetched 150 rows at a time.</summary>
    public const int ChunkRows = 150;

    /// <summary>How a rank is written out: after a '#', its thousands set apart by commas.</summary>
    public const string RankFormat = @"\##,0";

    private static readonly Entry<HubAnswer> hub = new();
    private static readonly Dictionary<string, Entry<CampaignRecords>> records = new();
    private static readonly Dictionary<string, Entry<TrialStanding>> standings = new();

    private static readonly Dictionary<(string boardPath, int chunk), (DateTime fetchedAt, Board board)>
        chunks = new();

    /// <summary>
    /// Callbacks of chunk requests in flight; a key is present only while its request runs.
    /// </summary>
    private static readonly Dictionary<(string boardPath, int chunk), List<Action<ServerResult<Board>>>>
        waiting = new();
    private static int identityChangeCount;
    /// <summary>
    /// Raised by RefetchHub; a hub answer asked under an older number is fetched again.
    /// </summary>
    private static int hubRequestNumber;

    /// <summary>Board fetches that failed in a row. Reset on any success
    /// and when the identity changes.</summary>
    public static int FailedBoardFetchesInARow { get; private set; }

    /// <summary>Counts one failure; offline mode is not a connection problem.</summary>
    public static void CountFailedBoardFetch()
    {
        if (!Settings.OfflineMode)
            FailedBoardFetchesInARow++;
    }

    private static ClimbTrialsModuleSettings Settings => ClimbTrialsModule.Settings;

    /// <summary>Where a campaign's record answer stands; idle without a campaign.</summary>
    public static StandingsState State(Campaign campaign) =>
        campaign == null ? StandingsState.Idle : RecordsOf(campaign).State;

    /// <summary>Where the hub answer stands.</summary>
    public static StandingsState HubState => hub.State;

    /// <summary>Whether the hub answer is being fetched.</summary>
    public static bool HubFetching => hub.Fetching;

    /// <summary>Where a mini board's answer stands.</summary>
    public static StandingsState MiniBoardState(Trial trial) => StandingOf(trial.Id).State;

    /// <summary>Whether the server turned new times away during the last answer.</summary>
    public static bool SubmissionsPaused { get; set; }

    /// <summary>Whether an entry should be fetched: not already fetching, and not
    /// ready and fresh, unless offline mode is on.</summary>
    private static bool NeedsFetch<T>(Entry<T> entry)
    {
        if (entry.Fetching)
            return false;
        // In offline mode a ready answer is fetched again even while fresh; only the in-flight
        // check above holds it back.
        if (entry.State == StandingsState.Ready &&
            (DateTime.UtcNow - entry.FetchedAt).TotalSeconds < FreshSeconds)
            return Settings.OfflineMode;
        return true;
    }

    /// <summary>
    /// Fetches the hub when the last answer is missing or stale, or when an
    /// event boundary was crossed since it came.
    /// </summary>
    public static void EnsureFreshHub()
    {
        // Checked only when idle, so a crossed boundary never starts a second hub request beside
        // one in flight.
        var crossed = !hub.Fetching && Events.CrossedSinceAnswer();
        if (!NeedsFetch(hub) && !crossed)
            return;
        hub.Fetching = true;
        Identity.EnsureRegistered(() => FetchHub(false));
    }

    private static void FetchHub(bool retried)
    {
        var asked = hubRequestNumber;
        // Only the first attempt passes the not-found player answer through. A retried request
        // that sees the identity change is simply asked again.
        RequestAgainIfIdentityChanged<HubAnswer>(done => ServerClient.GetHub(Events.HeldDefinitions(), done),
            result => ReceiveHub(result, retried, asked), passDeleted: !retried);
    }

    private static void ReceiveHub(ServerResult<HubAnswer> result, bool retried, int asked)
    {
        // A copied save replaces the local identity; re-register quietly
        // before this answer is kept, like the write path does.
        if (result.Error == ServerError.PlayerDeleted && !retried)
        {
            // hub.Fetching stays set through re-registration. The second PlayerDeleted is not
            // retried and ends in Accept as offline.
            Identity.EnsureRegistered(() => FetchHub(true));
            return;
        }
        // An answer asked before the list was marked stale is already old.
        if (asked != hubRequestNumber && result.Ok)
        {
            FetchHub(retried);
            return;
        }

        if (!Accept(hub, result)) return;

        var answer = result.Value;
        AdoptName(answer.Name);
        SubmissionsPaused = answer.SubmissionsPaused;

        // Replace this player's own event run records with the list's.
        var received = Events.Receive(answer.Events, answer.ServerTime);
        Events.ReceiveUpcoming(answer.UpcomingEvents);
        Uploader.ForgetRefusals();
        // Accept has just set FetchedAt; this undoes it so the next EnsureFreshHub fetches again.
        if (received.Missing)
            MarkHubStale();
        // An event whose mode changed has its boards dropped.
        foreach (var eventId in received.ModesChanged)
            DropEventBoards(eventId);

        // The hub's event entries are the same rows as the campaign
        // standings; only the progress screen draws them.
        foreach (var announced in answer.Events ?? [])
        {
            // Event rows go into the campaign list so CampaignStandingFor finds them by event id.
            answer.Campaigns.Add(new CampaignStanding
            {
                CampaignId = announced.Id,
                Total = announced.Total,
                Rank = announced.Rank
            });
        }
    }

    /// <summary>Makes the next hub check fetch again.</summary>
    public static void MarkHubStale()
    {
        hub.FetchedAt = DateTime.MinValue;
    }

    /// <summary>
    /// Starts a new answer when the server reports the list changed;
    /// an answer already asked for is fetched again when it arrives.
    /// </summary>
    public static void RefetchHub()
    {
        // Bumped even while fetching, so the answer in flight is discarded and fetched again on
        // arrival instead of starting a second request.
        hubRequestNumber++;
        if (hub.Fetching)
            return;
        MarkHubStale();
        EnsureFreshHub();
    }

    /// <summary>Drops a changed event's boards and marks its trials' standings stale.</summary>
    private static void DropEventBoards(string eventId)
    {
        DropChunks(CampaignBoardPath(eventId));
        foreach (var trialId in Events.TrialIdsOf(eventId))
        {
            DropChunks(TrialBoardPath(trialId));
            // Its record answer goes too; a real time on it must wait for
            // the next answer rather than for the cache to run out.
            if (standings.TryGetValue(trialId, out var trialEntry))
            {
                // TriedAt is reset too, otherwise RefreshMiniBoard's retry wait would still hold
                // off the refetch.
                trialEntry.FetchedAt = DateTime.MinValue;
                trialEntry.TriedAt = DateTime.MinValue;
            }
        }
    }

    /// <summary>Runs a request again when the player's identity was replaced before the answer came;
    /// with <paramref name="passDeleted"/> set, the not-found answer itself still goes to the caller so
    /// it can re-register and ask once more.</summary>
    private static void RequestAgainIfIdentityChanged<T>(Action<Action<ServerResult<T>>> request,
        Action<ServerResult<T>> receive, bool passDeleted = false)
    {
        // Answers are matched to identities by this counter. An answer that arrives after
        // MarkStale is asked for again under the new identity, as often as the identity keeps
        // changing.
        var identityChangesAtRequest = identityChangeCount;
        request(result =>
        {
            // With passDeleted, a not-found player answer reaches the caller even across an
            // identity change, so the caller decides whether to re-register.
            var seenByCaller = passDeleted && result.Error == ServerError.PlayerDeleted;
            if (identityChangesAtRequest != identityChangeCount && !seenByCaller)
            {
                RequestAgainIfIdentityChanged(request, receive, passDeleted);
                return;
            }

            receive(result);
        });
    }

    /// <summary>
    /// Fetches a campaign's records when the last answer is missing or
    /// stale.
    /// </summary>
    public static void EnsureFresh(Campaign campaign)
    {
        var entry = RecordsOf(campaign);
        if (!NeedsFetch(entry)) return;
        entry.Fetching = true;
        RequestAgainIfIdentityChanged<CampaignRecords>(done => ServerClient.GetRecords(campaign.Id, done),
            result => ReceiveRecords(entry, result));
    }

    private static void ReceiveRecords(Entry<CampaignRecords> entry, ServerResult<CampaignRecords> result)
    {
        // A campaign this client has that the server does not know means
        // the hub is out of date; fetch a new one.
        if (result.Error == ServerError.NotFound)
            MarkHubStale();

        if (!Accept(entry, result)) return;

        AdoptName(result.Value.Name);
        SubmissionsPaused = result.Value.SubmissionsPaused;

        // Rows without a time are skipped; a missing achieved time is taken as now.
        TrialRecords.Adopt(
            from record in result.Value.Trials
            where record.Ticks.HasValue
            select (record.TrialId, record.Ticks.Value, record.AchievedAt ?? DateTime.UtcNow));
    }

    /// <summary>
    /// Fetches one trial's record when the mini board is about to be shown.
    /// The board itself is fetched 150 rows at a time when opened.
    /// </summary>
    public static void RefreshMiniBoard(Trial trial)
    {
        if (trial == null || Settings.OfflineMode ||
            Settings.HudSettings.Leaderboard == LeaderboardMode.Off) return;

        var entry = StandingOf(trial.Id);
        var now = DateTime.UtcNow;
        var fresh = entry.State == StandingsState.Ready &&
                    (now - entry.FetchedAt).TotalSeconds < FreshSeconds;
        // TriedAt limits tries, failed ones included, to one per 15 seconds. A try at t=0 blocks
        // the next until t=15.
        if (entry.Fetching || fresh || (now - entry.TriedAt).TotalSeconds < FreshSeconds)
            return;

        entry.Fetching = true;
        entry.TriedAt = now;
        ServerClient.RunWithoutIcon(() =>
        {
            RequestAgainIfIdentityChanged<TrialStanding>(done => ServerClient.GetTrialStanding(trial.Id, done),
                result => ReceiveStanding(entry, result));
        });
    }

    /// <summary>A mini board draws the changed standing line and fetches the shown rows itself.</summary>
    private static void ReceiveStanding(Entry<TrialStanding> entry, ServerResult<TrialStanding> result)
    {
        // Unlike Accept, a failure keeps any earlier standing and its state; the entry turns
        // offline only when nothing is held.
        entry.Fetching = false;
        if (!result.Ok)
        {
            if (result.Error == ServerError.NotFound)
                MarkHubStale();
            if (entry.Value == null)
                entry.State = StandingsState.Offline;
            return;
        }

        StoreStanding(result.Value);
        if (result.Value.Ticks.HasValue)
            TrialRecords.Adopt(new (string, long, DateTime)[]
            {
                (result.Value.TrialId, result.Value.Ticks.Value, result.Value.AchievedAt ?? DateTime.UtcNow)
            });
    }

    // ---------------------------------------------------------------
    //  Getting an answer. A failed answer marks the entry offline.
    // ---------------------------------------------------------------

    private static bool Accept<T>(Entry<T> entry, ServerResult<T> result)
    {
        entry.Fetching = false;
        if (!result.Ok)
        {
            // In offline mode nothing from earlier answers is kept.
            if (Settings.OfflineMode)
                entry.Value = default;
            entry.State = StandingsState.Offline;
            return false;
        }

        entry.Value = result.Value;
        entry.FetchedAt = DateTime.UtcNow;
        entry.State = StandingsState.Ready;
        return true;
    }

    private static void AdoptName(string name)
    {
        // Takes over a name the server holds for this identity.
        if (name != null && name != Settings.PlayerName)
            Identity.AdoptName(name);
    }

    public static void ForgetPlayer()
    {
        ClearValue(hub);
        foreach (var entry in records.Values) ClearValue(entry);
        foreach (var entry in standings.Values) ClearValue(entry);
        // The values are cleared first; MarkStale then forces every entry and board to be fetched
        // again.
        MarkStale();
    }

    private static void ClearValue<T>(Entry<T> entry)
    {
        // Nothing known for this identity.
        entry.Value = default;
        entry.State = StandingsState.Idle;
    }

    /// <summary>
    /// The local identity was replaced; answers taken under the old one are
    /// still on screen, but the next fetch will identify itself as
    /// the new one.
    /// </summary>
    public static void MarkStale()
    {
        // Bumping this makes every request still in flight ask again under the new identity.
        identityChangeCount++;
        // A new identity is a fresh player for the popup's purposes.
        FailedBoardFetchesInARow = 0;
        hub.FetchedAt = DateTime.MinValue;
        foreach (var entry in records.Values) entry.FetchedAt = DateTime.MinValue;
        foreach (var entry in standings.Values)
        {
            entry.FetchedAt = DateTime.MinValue;
            entry.TriedAt = DateTime.MinValue;
        }
        // Cached board chunks hold the old player's rows; a fresh identity
        // cannot own any of them.
        chunks.Clear();
    }

    // ---------------------------------------------------------------
    //  Boards. A board is fetched 150 rows at a time; a chunk already
    //  being fetched is not asked for twice.
    // ---------------------------------------------------------------

    private static string TrialBoardPath(string trialId) => "trials/" + trialId;
    private static string CampaignBoardPath(string campaignId) => "campaigns/" + campaignId;

    /// <summary>Fetches one trial's board chunk. The state goes with the answer.</summary>
    public static void FetchTrialBoard(Trial trial, int chunk, Action<ServerResult<Board>> onDone)
    {
        FetchChunk(TrialBoardPath(trial.Id), chunk, onDone);
    }

    public static void DropTrialBoard(Trial trial) => DropChunks(TrialBoardPath(trial.Id));

    /// <summary>Whether a trial's board chunk is already held; no packet is implied.</summary>
    public static bool IsTrialChunkCached(Trial trial, int chunk) => IsChunkCached(TrialBoardPath(trial.Id), chunk);

    /// <summary>Whether a campaign's board chunk is already held; opening it costs no packet then.</summary>
    public static bool IsCampaignChunkCached(Campaign campaign, int chunk) => IsChunkCached(CampaignBoardPath(campaign.Id), chunk);

    /// <summary>Nothing counts as cached in offline mode.</summary>
    private static bool IsChunkCached(string boardPath, int chunk)
        => !Settings.OfflineMode && chunks.ContainsKey((boardPath, chunk));

    /// <summary>Fetches one campaign's board chunk. The state goes with the answer.</summary>
    public static void FetchCampaignBoard(Campaign campaign, int chunk, Action<ServerResult<Board>> onDone)
    {
        FetchChunk(CampaignBoardPath(campaign.Id), chunk, onDone);
    }

    private static void FetchChunk(string boardPath, int chunk, Action<ServerResult<Board>> onDone)
    {
        var key = (boardPath, chunk);
        // A cached chunk is handed over at once. When it is stale the fetch still runs, so this
        // caller gets a second callback with the new rows. Offline mode always goes to the server.
        if (chunks.TryGetValue(key, out var cached) && !Settings.OfflineMode)
        {
            onDone(new ServerResult<Board>(cached.board, ServerError.None));
            if ((DateTime.UtcNow - cached.fetchedAt).TotalSeconds < FreshSeconds)
                return;
        }

        // A rider gets only the fetched answer, not a cached one.
        if (waiting.TryGetValue(key, out var queued))
        {
            // Already being fetched; ride along rather than asking twice.
            queued.Add(onDone);
            return;
        }

        waiting[key] = [onDone];
        RequestAgainIfIdentityChanged<Board>(
            done => ServerClient.GetBoard(boardPath, chunk * ChunkRows, ChunkRows, done),
            result =>
            {
                // The entry is removed before callbacks run, so a callback that asks for the same
                // chunk starts a new request rather than joining a finished one.
                var callbacks = waiting[key];
                waiting.Remove(key);
                if (result.Ok)
                {
                    chunks[key] = (DateTime.UtcNow, result.Value);
                    // Failures are not counted here; callers report them through
                    // CountFailedBoardFetch.
                    FailedBoardFetchesInARow = 0;
                }

                foreach (var callback in callbacks) callback(result);
            });
    }

    /// <summary>A trial's ranked value; null until it is fetched.</summary>
    public static TrialStanding StandingFor(Trial trial) => StandingOf(trial.Id).Value;

    /// <summary>This identity's server record for a trial; null until its campaign's records are fetched.</summary>
    public static ServerRecord RecordFor(Trial trial)
    {
        // A trial without a campaign has no answer to look it up under.
        var campaign = Campaigns.CampaignOf(trial);
        return campaign == null
            ? null
            : RecordsOf(campaign).Value?.Trials.Find(record => record.TrialId == trial.Id);
    }

    /// <summary>This identity's one campaign total and rank, from one hub answer; null without it.</summary>
    public static CampaignStanding CampaignStandingFor(Campaign campaign)
    {
        return campaign == null
            ? null
            : hub.Value?.Campaigns.Find(hubCampaign => hubCampaign.CampaignId == campaign.Id);
    }

    /// <summary>
    /// Swaps in the answer an upload returned, so the next board shows the
    /// new record; the trial's and its campaign's boards are dropped.
    /// </summary>
    public static void Replace(SubmissionAnswer answer)
    {
        if (answer?.Standing == null)
            return;

        var trial = Campaigns.FindTrial(answer.Standing.TrialId);
        var campaign = trial == null ? null : Campaigns.CampaignOf(trial);
        // Both boards are dropped so the next open fetches rows that include the new record.
        DropChunks(TrialBoardPath(answer.Standing.TrialId));
        if (campaign != null)
            DropChunks(CampaignBoardPath(campaign.Id));
        StoreStanding(answer.Standing);
        // The campaign entry from the same answer carries the new total.
        if (answer.Campaign != null)
            StoreCampaignStanding(answer.Campaign);
    }

    /// <summary>Stores the trial's standing entry and the row it adopts into the cached records.</summary>
    private static void StoreStanding(TrialStanding standing)
    {
        var entry = StandingOf(standing.TrialId);
        entry.Value = standing;
        entry.FetchedAt = DateTime.UtcNow;
        entry.State = StandingsState.Ready;

        var trial = Campaigns.FindTrial(standing.TrialId);
        var campaign = trial == null ? null : Campaigns.CampaignOf(trial);
        // The row is merged only when the campaign's records are already held; otherwise they
        // arrive with the next records fetch.
        var records = campaign == null ? null : RecordsOf(campaign).Value?.Trials;
        if (records == null) return;
        var row = new ServerRecord
        {
            TrialId = standing.TrialId,
            Rank = standing.Rank,
            Ticks = standing.Ticks,
            AchievedAt = standing.AchievedAt
        };
        var index = records.FindIndex(r => r.TrialId == standing.TrialId);
        if (index < 0) records.Add(row);
        else records[index] = row;
    }

    /// <summary>Replaces the hub's entry for the answering campaign; its other rows are kept.</summary>
    private static void StoreCampaignStanding(CampaignStanding standing)
    {
        var campaigns = hub.Value?.Campaigns;
        // Without a hub answer the new campaign total is dropped until the next hub fetch.
        if (campaigns == null) return;
        var index = campaigns.FindIndex(row => row.CampaignId == standing.CampaignId);
        if (index < 0) campaigns.Add(standing);
        else campaigns[index] = standing;
    }

    private static void DropChunks(string boardPath)
    {
        // The keys are copied first because the dictionary cannot change while it is enumerated.
        foreach (var key in chunks.Keys.Where(key => key.boardPath == boardPath).ToList())
            chunks.Remove(key);
    }

    private static Entry<CampaignRecords> RecordsOf(Campaign campaign) => EntryIn(records, campaign.Id);
    private static Entry<TrialStanding> StandingOf(string trialId) => EntryIn(standings, trialId);

    private static Entry<T> EntryIn<T>(Dictionary<string, Entry<T>> entries, string id)
    {
        // A lookup creates the entry, so asking the state of an unseen campaign or trial adds one
        // with default state and the minimum time.
        if (!entries.TryGetValue(id, out var entry))
            entries[id] = entry = new Entry<T>();
        return entry;
    }

    /// <summary>
    /// TriedAt is used only by mini board standings, to space out retries.
    /// </summary>
    private sealed class Entry<T>
    {
        public T Value;
        public DateTime FetchedAt;
        public StandingsState State;
        public bool Fetching;
        public DateTime TriedAt;
    }
}
