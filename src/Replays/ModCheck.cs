using System;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.ClimbTrials.Runs;
using Celeste.Mod.ClimbTrials.Interop;


namespace Celeste.Mod.ClimbTrials.Replays;


public static class ModCheck
{
    public const int NamesShown = 3;

    private const int NameLengthShown = 32;


    /// <summary>
    /// Names match case-sensitively, using the default string comparer.
    /// </summary>
    private static readonly IReadOnlySet<string> AlwaysAllowed = new HashSet<string> { "Celeste", "Everest", "ClimbTrials" };
    private static readonly IReadOnlySet<string> AlwaysAllowedAndSpeedrunTool = new HashSet<string>(AlwaysAllowed) { "SpeedrunTool" };


    /// <summary>
    /// SpeedrunTool is allowed only while its bridge is registered.
    /// </summary>
    public static IReadOnlySet<string> Allowed =>
        SpeedrunToolBridge.Registered ? AlwaysAllowedAndSpeedrunTool : AlwaysAllowed;

    public static List<ModuleRef> Modules()
    {
        return Everest.Modules.Select(module => new ModuleRef(module.Metadata.Name, module.Metadata.Version.ToString())).ToList();
    }

    public static List<string> Others()
    {
        // Allowed is re-read on every call, so the result follows the bridge's current
        // registration. A name loaded twice appears twice.
        return Everest.Modules.Where(module => !Allowed.Contains(module.Metadata.Name)).Select(module => module.Metadata.Name).ToList();
    }

    /// <summary>
    /// Rebuilds the whole list on each read.
    /// </summary>
    public static bool OthersLoaded => Others().Count > 0;

    /// <summary>"A, B and 2 more" - a name can be as long as its author likes, a count is the same length whatever it holds.</summary>
    public static string Describe(IReadOnlyList<string> names)
    {
        string head = string.Join(", ", names.Take(NamesShown).Select(ShortenName));

        // Five names give the first three plus "and 2 more". Exactly three gives no suffix, and an
        // empty list gives an empty string.
        return names.Count <= NamesShown
            ? head
            : $"{head} and {names.Count - NamesShown} more";
    }

    /// <summary>
    /// A name over 32 characters keeps its first 29 plus "...", 32 characters in all.
    /// </summary>
    private static string ShortenName(string name) =>
        name.Length <= NameLengthShown
            ? name
            : name[..(NameLengthShown - 3)] + "...";

    public static string RunWarning() => Warning("climbtrials_recording_mods");

    public static string MenuWarning() => Warning("climbtrials_menu_mods");

    /// <summary>"A potentially-cheated run is being recorded, with: A, B and 2 more."</summary>
    private static string Warning(string leadKey) =>
        $"{Dialog.Clean(leadKey)} {Describe(Others())}. ";
}
