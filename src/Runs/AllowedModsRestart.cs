using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Celeste.Mod.ClimbTrials.Replays;
using Monocle;

namespace Celeste.Mod.ClimbTrials.Runs;

// Restarts the game with every mod outside the allowed set switched off, through
// a blacklist file handed to the new process at launch.
public static class AllowedModsRestart
{
    private const string BlacklistName = "climbtrials-blacklist.txt";

    // Writes the blacklist, then exits; the new process is started once the game
    // has shut down.
    public static void Restart()
    {
        WriteBlacklist();
        // The new process starts only from the shutdown event, after this one has begun exiting.
        Everest.Events.Celeste.OnShutdown += StartGame;
        Engine.Scene = new Scene();
        Engine.Instance.Exit();
    }

    // Every mod folder and zip except the allowed mods' own and the cache.
    private static void WriteBlacklist()
    {
        var allowed = Everest.Modules
            .Where(module => ModCheck.Allowed.Contains(module.Metadata.Name))
            .Select(module => FileNameOf(module.Metadata));
        // Top-level folder and zip names in the Mods folder. Except compares these names against
        // the allowed mods' file names.
        var blacklist = Directory.GetDirectories(Everest.Loader.PathMods)
            .Concat(Directory.GetFiles(Everest.Loader.PathMods, "*.zip"))
            .Select(Path.GetFileName)
            .Except(allowed.Append("Cache"));

        // The file sits in the Mods folder, and the launch argument gives only its bare name.
        File.WriteAllLines(Path.Combine(Everest.Loader.PathMods, BlacklistName), blacklist);
    }

    // The zip or folder name a module was loaded from.
    private static string FileNameOf(EverestModuleMetadata metadata) =>
        Path.GetFileName(string.IsNullOrEmpty(metadata.PathArchive)
            ? metadata.PathDirectory : metadata.PathArchive);

    // Starts the game again with the same arguments plus the blacklist, leaving
    // out the FNA_ and FNA3D_ environment variables.
    private static void StartGame()
    {
        string exe = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? "Celeste.exe" : "Celeste";

        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, exe))
        {
            WorkingDirectory = AppContext.BaseDirectory,
        };
        // Skip(1) drops the executable path, which GetCommandLineArgs lists first.
        foreach (string argument in Environment.GetCommandLineArgs().Skip(1))
            start.ArgumentList.Add(argument);
        start.ArgumentList.Add("--blacklist");
        start.ArgumentList.Add(BlacklistName);

        // The keys are copied first because removing from the dictionary while enumerating it
        // would throw.
        foreach (string key in start.Environment.Keys.ToArray())
        {
            if (key.StartsWith("FNA_") || key.StartsWith("FNA3D_"))
                start.Environment.Remove(key);
        }

        Process.Start(start);
    }
}
