// Stands in for the game's online server: the HTTP paths, headers and JSON answers that the mod's
// src/Online/ServerClient.cs uses, answered from state kept in memory (ServerState).
//   dotnet run --project stubs/Server -- --urls http://127.0.0.1:PORT [--events FILE]
//       [--admin CLIENTID]... [--min-version V] [--content DIR]
// The mod reaches it when its ServerUrl setting is http://127.0.0.1:PORT.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ClimbTrials.Server;

public static class StandInServer
{
    private const string VersionHeader = "X-ClimbTrials-Version";
    private const string ClientIdHeader = "X-Client-Id";
    private const string PlayerNameHeader = "X-Player-Name";
    private const int MaxReplayBytes = 1 << 20;

    private sealed record NameBody(string Name);
    private sealed record CodeBody(string Code);
    private sealed record HeldEvent(string Id, string Hash);
    private sealed record HubBody(List<HeldEvent> Have);
    private sealed record TimeBody(long Ticks, string AchievedAtUtcTicks, string TrialHash);
    private sealed record AdminReplaysBody(string Scope, string Id, int? MaxRank);
    private sealed record BanBody(bool Banned);
    private sealed record PauseBody(bool Paused);

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// Builds the server from the command line's arguments. A test may start it in-process: with
    /// port 0 a free port is taken, read back from <c>app.Urls</c> once started, and
    /// <c>app.Services.GetRequiredService&lt;ServerState&gt;()</c> deletes, bans and pauses.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        string url = "http://127.0.0.1:5000", eventsFile = null, modFolder = null;
        Version minVersion = null;
        List<string> admins = [];
        for (int i = 0; i < args.Length; i += 2)
        {
            string value = i + 1 < args.Length ? args[i + 1] : throw new ArgumentException($"{args[i]} needs a value");
            switch (args[i])
            {
                case "--urls": url = value; break;
                case "--events": eventsFile = value; break;
                case "--admin": admins.Add(value); break;
                case "--min-version": minVersion = Version.Parse(value); break;
                case "--content": modFolder = value; break;
                default: throw new ArgumentException($"unknown argument {args[i]}");
            }
        }

        if (new Uri(url).Host != "127.0.0.1")
            throw new ArgumentException("the server stand-in listens on 127.0.0.1 only");

        var state = new ServerState(ServerContent.Load(modFolder ?? FindModFolder(), eventsFile, DateTime.UtcNow),
            admins, minVersion);
        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(options =>
        {
            options.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
            options.SerializerOptions.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
        });
        builder.Services.AddSingleton(state);
        WebApplication app = builder.Build();

        // Every request: the version and the player it comes from first; a refusal becomes the
        // error answer the client reads.
        app.Use(async (context, next) =>
        {
            try
            {
                context.Items[nameof(Player)] = state.Admit(context.Request.Headers[VersionHeader],
                    context.Request.Headers[ClientIdHeader]);
                await next(context);
            }
            catch (Refusal refusal)
            {
                context.Response.StatusCode = refusal.Status;
                await context.Response.WriteAsJsonAsync(new { error = refusal.Code, message = refusal.Message });
            }
        });

        // Handlers take the HttpRequest: one taking only an HttpContext would be taken for a
        // RequestDelegate, and its answer dropped.
        app.MapPost("/v1/register", () => state.Register());
        app.MapPut("/v1/me/name", async (HttpRequest request) =>
            state.Rename(Registered(request), (await Body<NameBody>(request)).Name));
        app.MapPost("/v1/events/join", async (HttpRequest request) =>
            state.Join(Registered(request), (await Body<CodeBody>(request)).Code));
        app.MapPost("/v1/hub", async (HttpRequest request) =>
            state.Hub(Registered(request), ((await Body<HubBody>(request)).Have ?? []).Select(held => (held.Id, held.Hash))));
        app.MapGet("/v1/campaigns/{id}/records", (HttpRequest request, string id) => state.Records(Caller(request), id));
        app.MapGet("/v1/trials/{id}/standing", (HttpRequest request, string id) => state.Standing(Caller(request), id));
        app.MapGet("/v1/trials/{id}/board", (HttpRequest request, string id) =>
            state.TrialBoard(Caller(request), id, Query(request, "offset"), Query(request, "limit")));
        app.MapGet("/v1/campaigns/{id}/board", (HttpRequest request, string id) =>
            state.CampaignBoard(Caller(request), id, Query(request, "offset"), Query(request, "limit")));
        app.MapGet("/v1/replays/{id}", (HttpRequest request, string id) =>
        {
            var (owner, bytes) = state.StoredReplay(Caller(request), id);
            request.HttpContext.Response.Headers[PlayerNameHeader] = owner;
            return Results.Bytes(bytes, "application/octet-stream");
        });
        app.MapPost("/v1/trials/{id}/submissions", async (HttpRequest request, string id) =>
            state.Submit(Registered(request), id, await ReplayBody(request)));
        app.MapPost("/v1/trials/{id}/times", async (HttpRequest request, string id) =>
        {
            Player me = Registered(request);
            TimeBody time = await Body<TimeBody>(request);
            return state.SubmitTime(me, id, time.Ticks, time.AchievedAtUtcTicks, time.TrialHash);
        });
        app.MapPost("/v1/admin/replays", async (HttpRequest request) =>
        {
            AdminReplaysBody body = await Body<AdminReplaysBody>(request);
            return state.AdminReplays(Caller(request), body.Scope, body.Id, body.MaxRank);
        });

        // Not called by the mod: how an admin (a test) deletes or bans a player and pauses submissions.
        app.MapDelete("/v1/admin/players/{clientId}", (HttpRequest request, string clientId) =>
        {
            state.RequireAdmin(Caller(request));
            state.Delete(clientId);
            return Results.NoContent();
        });
        app.MapPut("/v1/admin/players/{clientId}", async (HttpRequest request, string clientId) =>
        {
            state.RequireAdmin(Caller(request));
            state.Ban(clientId, (await Body<BanBody>(request)).Banned);
            return Results.NoContent();
        });
        app.MapPut("/v1/admin/submissions", async (HttpRequest request) =>
        {
            state.RequireAdmin(Caller(request));
            state.Pause((await Body<PauseBody>(request)).Paused);
            return Results.NoContent();
        });
        return app;
    }

    // The repository's root, where the mod's everest.yaml and ClimbTrials/*.json are.
    private static string FindModFolder()
    {
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder != null; folder = folder.Parent)
            if (File.Exists(Path.Combine(folder.FullName, "everest.yaml")))
                return folder.FullName;
        throw new InvalidOperationException($"no folder above {AppContext.BaseDirectory} holds everest.yaml; give --content DIR");
    }

    private static Player Caller(HttpRequest request) => request.HttpContext.Items[nameof(Player)] as Player;

    private static Player Registered(HttpRequest request) =>
        Caller(request) ?? throw new Refusal(400, "bad_request", $"no {ClientIdHeader}: register first");

    private static async Task<T> Body<T>(HttpRequest request)
    {
        try
        {
            return await request.ReadFromJsonAsync<T>() ?? throw new JsonException("the body is empty");
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            throw new Refusal(400, "bad_request", e.Message);
        }
    }

    private static int Query(HttpRequest request, string name) =>
        int.TryParse(request.Query[name], out int value) ? value : throw new Refusal(400, "bad_request", $"{name} must be a number");

    private static async Task<byte[]> ReplayBody(HttpRequest request)
    {
        using var body = new MemoryStream();
        byte[] chunk = new byte[81920];
        int read;
        while ((read = await request.Body.ReadAsync(chunk)) > 0)
        {
            body.Write(chunk, 0, read);
            if (body.Length > MaxReplayBytes)
                throw new Refusal(413, "payload_too_large", $"a replay is at most {MaxReplayBytes} bytes");
        }

        return body.ToArray();
    }
}
