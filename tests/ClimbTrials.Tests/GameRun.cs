using System.Diagnostics;

namespace ClimbTrials.Tests;

// Starts the stand-in game as its program does: in a fresh folder whose Mods folder links to the
// mod, with a script of actions, and gives back what it printed.
public sealed class GameRun : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("climbtrials-").FullName;
    public string Mods => Path.Combine(Folder, "Mods");
    public string Saves => Path.Combine(Folder, "Saves");

    public static string GameFolder
    {
        get
        {
            // The tests' own build folder names the configuration: .../bin/<Configuration>/net10.0/.
            string configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))!);
            return Path.Combine(Paths.Root, "stubs", "Celeste", "bin", configuration, "net10.0");
        }
    }

    public GameRun(bool offline = true)
    {
        Directory.CreateDirectory(Mods);
        Directory.CreateSymbolicLink(Path.Combine(Mods, "ClimbTrials"), Paths.Root);
        Directory.CreateDirectory(Saves);
        if (offline)
            Settings("OfflineMode: true");
    }

    // Writes a mod's settings file the game reads at start.
    public void Settings(string yaml, string module = "ClimbTrials") =>
        File.WriteAllText(Path.Combine(Saves, $"modsettings-{module}.celeste"), yaml + "\n");

    // Links another mod folder into the Mods folder, e.g. the Speedrun Tool stand-in's.
    public void LinkMod(string name, string folder) =>
        Directory.CreateSymbolicLink(Path.Combine(Mods, name), folder);

    public string Log => File.ReadAllText(Path.Combine(Saves, "log.txt"));

    public static string ShippedCampaign => File.ReadAllText(Path.Combine(Paths.Root, "ClimbTrials", "TrialGrounds.json"));

    // Puts a mod folder of its own in the Mods folder: the same mod, but with this campaign file.
    public void Campaign(string json)
    {
        string mod = Path.Combine(Folder, "ChangedMod");
        Directory.CreateDirectory(Path.Combine(mod, "ClimbTrials"));
        foreach (string part in new[] { "everest.yaml", "Dialog", "Graphics", "bin" })
            if (File.Exists(Path.Combine(Paths.Root, part)))
                File.CreateSymbolicLink(Path.Combine(mod, part), Path.Combine(Paths.Root, part));
            else
                Directory.CreateSymbolicLink(Path.Combine(mod, part), Path.Combine(Paths.Root, part));
        File.WriteAllText(Path.Combine(mod, "ClimbTrials", "TrialGrounds.json"), json);
        File.Delete(Path.Combine(Mods, "ClimbTrials"));
        Directory.CreateSymbolicLink(Path.Combine(Mods, "ClimbTrials"), mod);
    }

    // Runs the game with these script lines; a script without `quit` ends by the end of its lines.
    public string Play(params string[] script)
    {
        string file = Path.Combine(Folder, "script.txt");
        File.WriteAllLines(file, script);
        ProcessStartInfo start = new("dotnet")
        {
            WorkingDirectory = Folder,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (string argument in new[] { Path.Combine(GameFolder, "Celeste.dll"), "--mods", Mods, "--saves", Saves, "--script", file })
            start.ArgumentList.Add(argument);
        using Process game = Process.Start(start)!;
        Task<string> errors = game.StandardError.ReadToEndAsync();
        string output = game.StandardOutput.ReadToEnd();
        if (!game.WaitForExit(120_000))
            game.Kill(true);
        Assert.True(game.ExitCode == 0, $"the game failed: {errors.Result}\n{output}");
        Assert.DoesNotContain("Unhandled exception", errors.Result);
        return output;
    }

    public string SaveDataFile => Path.Combine(Saves, "-1-modsave-ClimbTrials.celeste");

    // From the main menu to the trial list of the shipped campaign.
    public static readonly string[] ToTrials =
        ["frames 10", "press MenuDown", "press MenuConfirm", "frames 60", "press MenuConfirm", "frames 60", "press MenuConfirm", "frames 60"];

    // From the main menu to a trial's card.
    public static string[] Card(int trial) =>
        [.. ToTrials, .. Enumerable.Repeat("press MenuDown", trial), "press MenuConfirm", "frames 60"];

    // From the main menu through the trial card's Play row, until the player has control.
    public static string[] Play(int trial) => [.. Card(trial), "press MenuConfirm", "frames 70"];

    // A card row chosen, then the level given time to load.
    public static string[] CardRow(int trial, int row) =>
        [.. Card(trial), .. Enumerable.Repeat("press MenuDown", row), "press MenuConfirm", "frames 70"];

    // The moves that take the player through each shipped trial to its finish (ClimbTrials/TrialGrounds.json).
    public static readonly string[][] Routes =
    [
        ["move 1 0", "frames 40", "move 1 -1", "frames 60", "move 1 0", "frames 69", "move 0 0"],
        ["move 1 -1", "frames 80", "move 1 0", "frames 53", "move 0 0"],
        ["move 1 1", "frames 60", "move 0 1", "frames 36", "move 0 0"],
    ];

    public void Dispose() => Directory.Delete(Folder, true);
}
