using ClimbTrials.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace ClimbTrials.Tests;

// The server stand-in started in the test's own process on a free loopback port, with the example
// events file and one admin id.
public sealed class ServerRun : IDisposable
{
    public const string Admin = "ct_admin";

    private readonly WebApplication app;

    public string Url { get; }
    public ServerState State => app.Services.GetRequiredService<ServerState>();

    // Asked before each request is answered: true leaves it without the server's answer (a bare
    // 503, as from a proxy in front of a server that is down). A test may also change the state
    // there, at the moment a request comes in.
    public Func<HttpRequest, bool> Unanswered { get; set; } = _ => false;

    // The test's thread waits on the game meanwhile; with the pool's few threads the server would
    // answer late, once the pool grows.
    static ServerRun() => ThreadPool.SetMinThreads(Math.Max(16, Environment.ProcessorCount), Math.Max(16, Environment.ProcessorCount));

    public ServerRun(params string[] extra)
    {
        app = StandInServer.Build(["--urls", "http://127.0.0.1:0", "--events", Path.Combine(Paths.Root, "stubs", "Server", "events.json"),
            "--admin", Admin, .. extra]);
        app.Use(async (context, next) =>
        {
            if (Unanswered(context.Request))
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            else
                await next(context);
        });
        app.StartAsync().GetAwaiter().GetResult();
        Url = app.Urls.First();
    }

    // A game whose mod reaches this server, as the given client id when there is one.
    public GameRun Game(string clientId = null)
    {
        GameRun game = new(offline: false);
        game.Settings($"ServerUrl: {Url}" + (clientId == null ? "" : $"\nClientId: {clientId}"));
        return game;
    }

    public void Dispose() => app.StopAsync().GetAwaiter().GetResult();
}
