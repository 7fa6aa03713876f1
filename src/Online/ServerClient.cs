using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.UI;
using Microsoft.Xna.Framework;
using Celeste.Mod.ClimbTrials.Replays;
using Monocle;

namespace Celeste.Mod.ClimbTrials.Online;

/// <summary>
/// HTTP client for the competition server. All network traffic lives here.
///
/// The rules it is built around:
///  * A request never throws — a flaky connection must not crash the game. Every
///    failure comes back as a ServerResult.
///  * Every request carries the installed module version and, once known, the
///    client id. The version is how a stale mod is cut off: when it falls outside
///    the server's allowed range the server refuses, and the answer says "update".
///  * Connection timeouts are deliberately short, so a dead server is noticed fast.
///  * Callbacks are handed to the main thread and never throw.
/// </summary>
public static class ServerClient
{
    private const string LogTag = "ClimbTrials/Server";
    private const double TimeoutSeconds = 5;
    private const double AdminReplaysTimeoutSeconds = 120;
    private static readonly HttpClient http = Build(TimeoutSeconds);
    // Admin replay listings can outlast an ordinary five-second request, hence a
    // longer deadline, and a separate client with it.
    private static readonly HttpClient adminReplaysHttp = Build(AdminReplaysTimeoutSeconds);
    private const string VersionHeader = "X-ClimbTrials-Version";
    private const string ClientIdHeader = "X-Client-Id";
    private const string PlayerNameHeader = "X-Player-Name";
    private const string UrlRefused = "server URL refused";
    private const string OfflineModeMessage = "offline mode";
    private const string BuiltInServerUrl = "https://climb-trials.example";

    /// <summary>
    /// The server to use — the player's own choice if they have one, else the
    /// built-in one. Reading it per request lets a changed URL take effect without
    /// a restart.
    /// </summary>
    private static string ResolvedServerUrl =>
        string.IsNullOrEmpty(Settings.ServerUrl) ? BuiltInServerUrl : Settings.ServerUrl;
    private static ClimbTrialsModuleSettings Settings => ClimbTrialsModule.Settings;

    private static HttpClient Build(double timeoutSeconds) {
        var client = new global::Celeste.Mod.Helpers.CompressedHttpClient {
            Timeout = TimeSpan.FromSeconds(timeoutSeconds),
        };
        // The version is read once, when each client is built, and is then sent on every request
        // through that client.
        string version = ClimbTrialsModule.Instance.Metadata.Version.ToString();
        client.DefaultRequestHeaders.Add(VersionHeader, version);
        return client;
    }

    /// <summary>
    /// Logs the configuration once at startup. Deliberately synchronous and tiny —
    /// no network — so it cannot slow the game's startup.
    /// </summary>
    public static void Load() {
        // This is the same address check Send applies, so a refused URL is reported here once and
        // then fails every request.
        if (TryBaseUri(out _)) {
            Logger.Info(LogTag, $"server {ResolvedServerUrl}, offline mode {Settings.OfflineMode}");
        } else {
            Logger.Warn(LogTag, $"ServerUrl '{ResolvedServerUrl}' refused: https, or http on localhost only");
        }
    }

    public static void Register(Action<ServerResult<Registration>> onDone) =>
        Send<Registration>(
            "/v1/register", HttpMethod.Post, Json("{}"), onDone
        );

    public static void Rename(string name, Action<ServerResult<RenameAnswer>> onDone) =>
        Send<RenameAnswer>(
            "/v1/me/name",
            HttpMethod.Put,
            Json(JsonSerializer.Serialize(new { name })),
            onDone
        );

    /// <summary>
    /// Joins a team event by its code.
    /// </summary>
    public static void JoinEvent(string code, Action<ServerResult<JoinAnswer>> onDone) =>
        Send<JoinAnswer>(
            "/v1/events/join",
            HttpMethod.Post,
            Json(JsonSerializer.Serialize(new { code })),
            onDone
        );

    /// <summary>
    /// One call for the player's hub: their name, their standing in each campaign,
    /// and their team events. The events the client already holds are sent along
    /// with their ids and hashes.
    /// </summary>
    public static void GetHub(
        IEnumerable<(string Id, string Hash)> heldEvents,
        Action<ServerResult<HubAnswer>> onDone
    ) {
        // heldEvents is enumerated here, on the calling thread, while the body is serialized.
        var bodyJson = JsonSerializer.Serialize(new {
            have = heldEvents.Select(held => new { id = held.Id, hash = held.Hash }),
        });
        // Passive requests raise the spinner only after the grace period.
        Send<HubAnswer>("/v1/hub", HttpMethod.Post, Json(bodyJson), onDone, passive: true);
    }

    /// <summary>One call for a campaign's rank on every board it has.</summary>
    public static void GetRecords(string campaignId, Action<ServerResult<CampaignRecords>> onDone) =>
        Send<CampaignRecords>($"/v1/campaigns/{campaignId}/records", HttpMethod.Get, null, onDone,
            passive: true);

    /// <summary>One trial's standing: the leader board's page around the player's own rank.</summary>
    public static void GetTrialStanding(string trialId, Action<ServerResult<TrialStanding>> onDone) =>
        Send<TrialStanding>($"/v1/trials/{trialId}/standing", HttpMethod.Get, null, onDone,
            passive: true);

    /// <summary>
    /// One page of a board. <paramref name="boardPath"/> is "trials/{id}" or
    /// "campaigns/{id}"; the mode is the server's to say, and comes back with the page.
    /// </summary>
    public static void GetBoard(
        string boardPath,
        int offset,
        int limit,
        Action<ServerResult<Board>> onDone
    ) =>
        Send<Board>(
            $"/v1/{boardPath}/board?offset={offset}&limit={limit}",
            HttpMethod.Get, null, onDone, passive: true
        );

    public static void Download(string replayId, Action<ServerResult<DownloadedReplay>> onDone) {
        Send<DownloadedReplay>(
            $"/v1/replays/{replayId}", HttpMethod.Get, null, onDone,
            read: ReadReplay
        );
    }

    /// <summary>
    /// Submits a completion. Do not retry on a server refusal; the answer is in the result.
    /// </summary>
    public static void Submit(
        string trialId,
        byte[] replay,
        Action<ServerResult<SubmissionAnswer>> onDone
    ) {
        // The replay goes up as raw bytes, not JSON.
        var body = new ByteArrayContent(replay);
        body.Headers.ContentType = new("application/octet-stream");
        Send<SubmissionAnswer>($"/v1/trials/{trialId}/submissions", HttpMethod.Post, body, onDone);
    }

    /// <summary>
    /// Submits a bare time with no replay: its ticks, when it was achieved, and the
    /// trial's content hash. Do not retry on a server refusal, same as Submit.
    /// </summary>
    public static void SubmitTime(
        string trialId,
        TimeSubmission time,
        Action<ServerResult<SubmissionAnswer>> onDone
    ) {
        var body = JsonSerializer.Serialize(new {
            ticks = time.Ticks,
            achievedAtUtcTicks = time.AchievedAtUtcTicks,
            trialHash = time.TrialHash,
        });
        Send<SubmissionAnswer>($"/v1/trials/{trialId}/times", HttpMethod.Post, Json(body), onDone);
    }

    /// <summary>
    /// Asks for every ranked replay of a trial or a campaign's board. Admins only;
    /// the server answers not_admin to anyone else.
    /// </summary>
    public static void GetAdminReplays(
        string scope,
        string id,
        int? maxRank,
        Action<ServerResult<AdminReplays>> onDone
    ) {
        var body = JsonSerializer.Serialize(new { scope, id, maxRank });
        // This uses the long-deadline client; every other request uses the five-second one.
        Send<AdminReplays>("/v1/admin/replays", HttpMethod.Post, Json(body), onDone,
            client: adminReplaysHttp);
    }

    private static StringContent Json(string text) => new(text, Encoding.UTF8, "application/json");

    /// <summary>
    /// Refuses anything that is not a sane server address. The scheme rule is the
    /// point: names, times and replays must not travel in the clear, so http is
    /// allowed only on this machine.
    /// </summary>
    private static bool TryBaseUri(out Uri uri) =>
        Uri.TryCreate(ResolvedServerUrl, UriKind.Absolute, out uri)
        && (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback));

    private static void Send<T>(
        string path,
        HttpMethod method,
        HttpContent? body,
        Action<ServerResult<T>> onDone,
        bool passive = false,
        Func<HttpResponseMessage, Task<T?>>? read = null,
        HttpClient? client = null
    ) {
        if (Settings.OfflineMode) {
            // Offline mode and a refused URL both report ServerError.Offline and differ only in
            // the message. The callback runs at once on the caller's thread, and no icon is
            // raised.
            RunCallback(path, new(default, ServerError.Offline, OfflineModeMessage), onDone);
            return;
        }
        if (!TryBaseUri(out var baseUri)) {
            RunCallback(path, new(default, ServerError.Offline, UrlRefused), onDone);
            return;
        }

        // Captured once, so the header that is sent and the id handed to UpdateFromAnswer are the
        // same value even if Identity.ClientId changes while the request is in flight.
        var clientId = Identity.ClientId;
        var url = new Uri(baseUri, path);
        // Decided here, on the calling thread: RunWithoutIcon sets iconSuppressed
        // around the calls that start requests, not around the work in Task.Run.
        bool showsIcon = BeginRequest(passive);

        // The request runs off the calling thread and is never awaited. Request turns every
        // failure into a result, and all follow-up work, including the icon release, is scheduled
        // back onto the main thread.
        _ = Task.Run(async () => {
            var result = await Request(client ?? http, url, method, body, clientId, read ?? ReadJson<T>);
            await MainThreadHelper.Schedule(() => {
                // Balances the count taken in BeginRequest, and only when BeginRequest took one; a
                // suppressed request never touched the count, so it must not release it.
                if (showsIcon) ReleaseIcon();
                if (!result.Ok) Logger.Info(LogTag, $"{path}: {result.Error}, {result.Message}");
                // This runs for every answer, failures included, and always before onDone.
                Identity.UpdateFromAnswer(result.Error, clientId);
                RunCallback(path, result, onDone);
            });
        });
    }

    /// <summary>
    /// Starts requests without the spinner: a fan-out of many requests would
    /// otherwise raise one per request and flicker for as long as it is open.
    /// </summary>
    public static void RunWithoutIcon(Action startRequests) {
        var previous = iconSuppressed;
        iconSuppressed = true;
        // The earlier value is restored rather than false, so a nested RunWithoutIcon keeps the
        // outer suppression in force. The finally block restores it even if starting a request
        // throws.
        try { startRequests(); } finally { iconSuppressed = previous; }
    }

    // Usually passive work settles inside the grace period and no icon is raised at all.
    private static bool BeginRequest(bool passive) {
        // Suppressed requests leave the count untouched and report false, so their completion
        // skips ReleaseIcon.
        if (iconSuppressed) return false;
        // The grace period is machine time, so it holds whatever fps the player runs.
        const int PassiveIconDelayMs = 300;
        // Passive requests also count from the start, though their spinner is delayed. If the
        // answer arrives within 300 ms, the count is back to zero when the delayed show runs, and
        // ShowIconWhileLoading does nothing.
        loadsShowingIcon++;
        if (!passive) {
            ShowIconWhileLoading();
            return true;
        }
        _ = Task.Run(async () => {
            await Task.Delay(PassiveIconDelayMs);
            await MainThreadHelper.Schedule(ShowIconWhileLoading);
        });
        return true;
    }

    private static int loadsShowingIcon;
    private static bool iconSuppressed;
    private static LoadingIcon? icon;

    /// <summary>
    /// Shows the spinner until ReleaseIcon, for waits the caller already knows are
    /// long, as against work that usually finishes inside BeginRequest's grace period.
    /// </summary>
    public static void HoldIcon() {
        loadsShowingIcon++;
        ShowIconWhileLoading();
    }

    public static void ReleaseIcon() {
        // Only the last outstanding load hides the icon. For example, two requests plus a HoldIcon
        // make a count of 3, and the icon hides on the third release.
        if (--loadsShowingIcon > 0) return;
        icon?.Hide();
    }

    private static void ShowIconWhileLoading() {
        // Returns when nothing is loading any more, which covers a passive show that arrives late.
        // It also returns when the current icon agrees to stay, so overlapping requests share one
        // spinner instead of stacking new ones.
        if (loadsShowingIcon == 0 || (icon?.TryToKeep() ?? false)) return;
        icon = new();
        (WatcherOverlay.Scene ?? Engine.Scene).Add(icon);
    }

    private static async Task<ServerResult<T>> Request<T>(
        HttpClient client,
        Uri url,
        HttpMethod method,
        HttpContent? body,
        string? clientId,
        Func<HttpResponseMessage, Task<T?>> read
    ) {
        try {
            // Disposing the request also disposes its content, so a body can be sent only once.
            using var request = new HttpRequestMessage(method, url);
            request.Content = body;
            if (clientId != null) request.Headers.Add(ClientIdHeader, clientId);

            using var response = await client.SendAsync(request);
            if (!response.IsSuccessStatusCode) {
                // On a non-success status the body is read as an error answer, never as T.
                return ReadError<T>(await response.Content.ReadAsStringAsync());
            }
            var value = await read(response);
            // A body that deserializes to null, such as JSON "null", counts as a failure, so a
            // successful result always carries a value.
            if (value == null) return new(default, ServerError.Offline, "empty answer");
            return new(value, ServerError.None);
        } catch (Exception e) {
            return new(default, ServerError.Offline, e.Message);
        }
    }

    private static async Task<T?> ReadJson<T>(HttpResponseMessage response) =>
        JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync(), json);

    private static async Task<DownloadedReplay?> ReadReplay(HttpResponseMessage response) {
        var downloaded = new DownloadedReplay();
        // The whole replay is buffered in memory before the callback sees it.
        downloaded.Bytes = await response.Content.ReadAsByteArrayAsync();
        // Only the first header value is used. A missing header leaves OwnerName null.
        downloaded.OwnerName = response.Headers.TryGetValues(PlayerNameHeader, out var names)
            ? names.FirstOrDefault()
            : null;
        return downloaded;
    }

    private static ServerResult<T> ReadError<T>(string text) {
        ErrorBody? body = null;
        // Only malformed JSON is caught. An empty body also lands here, and a body of "null"
        // leaves body null; both fall through to Offline with no message.
        try { body = JsonSerializer.Deserialize<ErrorBody>(text, json); }
        catch (JsonException) { /* not JSON — report it as offline */ }

        // Any code not listed, or no code at all, is reported as Offline. bad_request and
        // payload_too_large share Refused.
        var error = body?.Error switch {
            "player_deleted" => ServerError.PlayerDeleted,
            "update_required" => ServerError.UpdateRequired,
            "name_taken" => ServerError.NameTaken,
            "name_invalid" => ServerError.NameInvalid,
            "name_reserved" => ServerError.NameReserved,
            "rejected" => ServerError.Rejected,
            "rate_limited" => ServerError.RateLimited,
            "banned" => ServerError.Banned,
            "submissions_paused" => ServerError.SubmissionsPaused,
            "event_closed" => ServerError.EventClosed,
            "not_invited" => ServerError.NotInvited,
            "not_found" => ServerError.NotFound,
            "code_invalid" => ServerError.CodeInvalid,
            "code_used_up" => ServerError.CodeUsedUp,
            "not_admin" => ServerError.NotAdmin,
            "bad_request" or "payload_too_large" => ServerError.Refused,
            _ => ServerError.Offline,
        };
        return new(default, error, body?.Message);
    }

    /// <summary>
    /// Case-insensitive matching lets camelCase server fields fill PascalCase properties. Enums
    /// accept camelCase names or plain integers.
    /// </summary>
    private static readonly JsonSerializerOptions json = new() {
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(
            JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };

    private static void RunCallback<T>(string path, ServerResult<T> result, Action<ServerResult<T>> onDone) {
        try {
            // A throwing callback is logged and swallowed, so it cannot escape the scheduled
            // main-thread action or the caller of Send.
            onDone(result);
        } catch (Exception e) {
            Logger.Error(LogTag, $"{path}: callback threw {e}");
        }
    }

    private sealed class ErrorBody {
        public string? Error { get; set; }
        public string? Message { get; set; }
    }
}

public sealed class Registration {
    public string ClientId { get; set; }
    public string Name { get; set; }
}

public sealed class RenameAnswer {
    public string Name { get; set; }
}

public sealed class JoinAnswer {
    public string EventId { get; set; }
    public string Name { get; set; }
    public DateTime OpensAt { get; set; }

    // True when the player had already joined.
    public bool Already { get; set; }
}

public sealed class BoardRow {
    public int? Rank { get; set; }
    public string? Name { get; set; }
    public long? Ticks { get; set; }
    public DateTime? AchievedAt { get; set; }
    public bool Me { get; set; }

    /// <summary>
    /// The row's replay, when the server holds one. Null for a bare time, which
    /// has nothing to play back.
    /// </summary>
    public string? ReplayId { get; set; }

    /// <summary>
    /// The format the row's replay was recorded in. No replay, no format.
    /// </summary>
    public int? ReplayFormat { get; set; }

    /// <summary>Team events only: the medal this team took on the trial.</summary>
    public Medal? Medal { get; set; }

    /// <summary>
    /// Team events only: the tag to draw beside the name, and its colour as
    /// #rrggbb. A malformed colour is dropped here.
    /// </summary>
    public string? TeamTag { get; set; }

    public string? TeamColor {
        init {
            // This is write-only: it exists to receive the wire value and turn it into
            // TeamTagColor. "#1a2b3c" is accepted, while "1a2b3c", "#abc" and null all leave the
            // colour null, which turns ShowsTeamTag off.
            TeamTagColor = value != null && HexColor.IsMatch(value)
                ? Calc.HexToColor(value)
                : null;
        }
    }

    // The shown tag's colour, validated at the wire boundary.
    public Color? TeamTagColor { get; private set; }

    /// <summary>
    /// Both fields or neither: a tag without its colour has nothing to draw.
    /// </summary>
    public bool ShowsTeamTag =>
        !string.IsNullOrEmpty(TeamTag) && TeamTagColor != null;

    private static readonly System.Text.RegularExpressions.Regex HexColor = new("^#[0-9a-fA-F]{6}$");

    /// <summary>
    /// The rank to sort and compare by, whether or not the player placed: a
    /// rank-less row goes to the end.
    /// </summary>
    public int RankOrLast => Rank ?? int.MaxValue;
}

public sealed class TrialStanding {
    public string TrialId { get; set; }

    /// <summary>The mode decides which value each row's Ticks holds; the UI labels it.</summary>
    public BoardMode BoardMode { get; set; }

    public int? Total { get; set; }

    /// <summary>
    /// The player's own rank, apart from Window.
    /// </summary>
    public int? Rank { get; set; }

    public long? Ticks { get; set; }
    public DateTime? AchievedAt { get; set; }

    /// <summary>The leader board's page around this player — the player's row is in it.</summary>
    public List<BoardRow> Window { get; set; } = new();
}

public sealed class Board {
    public BoardMode BoardMode { get; set; }

    /// <summary>
    /// How the board's replays play back.
    /// </summary>
    public ReplayMode ReplayMode { get; set; }

    public int? Total { get; set; }
    public int Offset { get; set; }
    public List<BoardRow> Rows { get; set; } = new();

    /// <summary>
    /// The asking player's own entry, apart from Rows, which may sit past this page.
    /// </summary>
    public BoardRow? Me { get; set; }
}

/// <summary>The player's standing on one trial.</summary>
public sealed class ServerRecord {
    public string TrialId { get; set; }
    public int? Rank { get; set; }
    public long? Ticks { get; set; }
    public DateTime? AchievedAt { get; set; }
}

public sealed class CampaignRecords {
    /// <summary>The campaign's name at the answer's moment, which is what the menu shows.</summary>
    public string Name { get; set; }

    /// <summary>The player's standing on every board the campaign has.</summary>
    public List<ServerRecord> Trials { get; set; } = new();

    /// <summary>
    /// True while submissions are paused.
    /// </summary>
    public bool SubmissionsPaused { get; set; }
}

public sealed class CampaignStanding {
    public string CampaignId { get; set; }
    public int? Total { get; set; }
    public int? Rank { get; set; }
}

public sealed class HubAnswer {
    public string Name { get; set; }
    public DateTime ServerTime { get; set; }

    /// <summary>The player's standing in each campaign, one row per campaign.</summary>
    public List<CampaignStanding> Campaigns { get; set; } = new();

    /// <summary>Team events this player belongs to, with each one's own standing.</summary>
    public List<EventInfo> Events { get; set; } = new();

    /// <summary>Team events that have not opened yet.</summary>
    public List<UpcomingEvent> UpcomingEvents { get; set; } = new();

    /// <summary>True while submissions are paused.</summary>
    public bool SubmissionsPaused { get; set; }
}

public sealed class SubmissionAnswer {
    public bool Accepted { get; set; }
    public TrialStanding? Standing { get; set; }
    public CampaignStanding? Campaign { get; set; }
}
