using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Online;
using Celeste.Mod.ClimbTrials.Replays;
using Monocle;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.ClimbTrials.Runs;

/// <summary>
/// The ghosts set up for comparison against the current attempt.
/// </summary>
public static class GhostComparisons
{
    /// <summary>A colour for every ghost in use goes below.</summary>
    private static readonly Color[] Palette =
    {
        Calc.HexToColor("43bccd"),
        Calc.HexToColor("662e9b"),
        Calc.HexToColor("ea3546"),
        Calc.HexToColor("227702"),
        Calc.HexToColor("f9c80e"),
        Calc.HexToColor("f791fd"),
        Calc.HexToColor("2e79f5"),
        Calc.HexToColor("62b811"),
        Calc.HexToColor("be47b8"),
        Calc.HexToColor("f86624"),
    };

    // A replay of our own is keyed either as the current personal best or as the last attempt.
    private const string OwnKey = "own";
    /// <summary>
    /// An own replay that is not the personal best gets this key, so it never matches a row with Me
    /// set, which always maps to OwnKey.
    /// </summary>
    private const string LastAttemptKey = "last attempt";

    /// <summary>Lerps a ghost's own Color toward White to make its Ghost Name.</summary>
    private const float NameLighten = 0.5f;

    private static string trialId;
    private static SplitMap course;

    /// <summary>The splits of the replay being watched, kept until the watched replay changes.</summary>
    private static GhostSplits watchedSplits;

    /// <summary>The other ghost we are switching to. Only set when planning or switching.</summary>
    private sealed record Watched(string Key, Replay Replay, int Rank);

    private static Watched switchingTo;

    /// <summary>The ghost standing in for the replay being watched, while switched.</summary>
    private static ComparedGhost playingAsGhost;

    /// <summary>The chosen ghost, as it was before the switch.</summary>
    private static ComparedGhost chosenWas;

    /// <summary>The rank of the watching attempt.</summary>
    private static int rankOfPlaying;

    /// <summary>The Ghost Name color.</summary>
    public static Color NameColor(Color color) => Color.Lerp(color, Color.White, NameLighten);

    /// <summary>
    /// Gets the Key based on data from record.
    /// </summary>
    public static string KeyOf(BoardRow row) =>
        row.Me ? OwnKey : row.ReplayId;

    /// <summary>
    /// Gets the key of a replay. Either own, last attempt, or its own Server key.
    /// </summary>
    private static string KeyOf(Replay replay)
    {
        if (replay.IsOwn)
        {
            return replay.IsPersonalBest ? OwnKey : LastAttemptKey;
        }

        return replay.ServerReplayId;
    }

    /// <summary>
    /// Finds a ghost based on the provided leaderboard data.
    /// </summary>
    public static ComparedGhost Find(BoardRow row)
    {
        string key = KeyOf(row);

        // A row that is not our own and has no replay id has a null key and never matches a ghost.
        return key is null ? null : ghosts.Find(ghost => ghost.Key == key);
    }

    /// <summary>
    /// Gets whether the ghost being watched came from the row.
    /// </summary>
    public static bool IsWatched(BoardRow row)
    {
        string key = KeyOf(row);
        return key is not null && WatchedKey() == key;
    }

    /// <summary>
    /// The key of the ghost being watched.
    /// <see cref="switchingTo"/> when set, otherwise the replay currently running.
    /// </summary>
    private static string WatchedKey() =>
        switchingTo?.Key ?? (RunManager.Replay is { } watched ? KeyOf(watched) : null);

    /// <summary>
    /// Records a ghost selected to watch while no replay is running.
    /// Reversed with <see cref="CancelSwitch"/>.
    /// </summary>
    public static void Plan(BoardRow row, Replay replay, Trial trial)
    {
        // While a replay runs, Switch is used instead of a plan.
        if (RunManager.Replaying) return;

        // A plan always starts a new set of ghosts, dropping any earlier plan or switch.
        Forget();
        trialId = trial.Id;

        switchingTo = new Watched(KeyOf(row), replay, row.RankOrLast);
    }

    /// <summary>
    /// Switches the watched replay to the row's ghost, putting the replay that was
    /// watched among the ghosts in the chosen ghost's place.
    /// </summary>
    public static void Switch(
        BoardRow row, Replay replay, Trial trial, int watchedRank
    )
    {
        // While planning, a second choice only moves the plan along and never touches a running
        // replay.
        if (Planning)
        {
            SwitchPlan(row, replay, trial);
            return;
        }

        // A switch needs a running replay, and choosing the row already watched does nothing.
        if (!RunManager.Replaying || RunManager.Replay is not { } watched || IsWatched(row)) return;
        // A different trial drops every ghost and any switch before switching.
        if (trial.Id != trialId) Forget();
        trialId = trial.Id;

        // Once already re-switched to the attempt being watched its true rank has been lost, reuse it.
        int original = switchingTo is null ? watchedRank : rankOfPlaying;
        // Read before UndoSwitch, which clears switchingTo and would make every later switch take
        // the caller's rank.
        rankOfPlaying = original;

        // Start from the state prior to any earlier switch.
        UndoSwitch();

        // After the undo, switchingTo stays null, so the attempt is simply watched again with its
        // ghosts back as they were.
        if (KeyOf(row) == KeyOf(watched)) // back to own attempt
        {
            RunManager.ShowGhosts();
            return;
        }

        ComparedGhost chosen = Find(row);
        if (chosen is not null)
        {
            ghosts.Remove(chosen);

            // The replay being watched takes the chosen ghost's place and colour.
            GhostSplits watchedAt = GhostSplits.Compute(watched, CourseOf(trial));
            playingAsGhost = new(KeyOf(watched), watched, chosen.Color, watchedAt, original);
            ghosts.Add(playingAsGhost);
        }

        // Kept so UndoSwitch can put the chosen ghost back.
        chosenWas = chosen;
        switchingTo = new Watched(KeyOf(row), replay, row.RankOrLast);
        RunManager.ShowGhosts();
    }

    /// <summary>
    /// Switches a planned ghost: the ghost selected before takes the chosen ghost's place and colour.
    /// </summary>
    private static void SwitchPlan(BoardRow row, Replay replay, Trial trial)
    {
        // Unlike Switch, a plan for another trial is ignored rather than forgotten.
        if (IsWatched(row) || trial.Id != trialId) return;

        // Convert the last selected ghost into a switch.
        Watched last = switchingTo;
        ComparedGhost chosen = Find(row);
        if (chosen is not null)
        {
            ghosts.Remove(chosen);

            GhostSplits lastSplits = GhostSplits.Compute(last.Replay, CourseOf(trial));

            // The earlier selection takes the chosen ghost's place and colour, much like
            // playingAsGhost in Switch.
            playingAsGhost = new(last.Key, last.Replay, chosen.Color, lastSplits, last.Rank);
            ghosts.Add(playingAsGhost);
            // Kept so CancelSwitch can put the chosen ghost back.
            chosenWas = chosen;
        }

        switchingTo = new Watched(KeyOf(row), replay, row.RankOrLast);
    }

    /// <summary>
    /// Reverses a switch in effect, or a selected ghost left unreplayed.
    /// Reverses both <see cref="Plan"/> and <see cref="Switch"/>.
    /// </summary>
    public static void CancelSwitch()
    {
        UndoSwitch();
        RunManager.ShowGhosts();
    }

    /// <summary>Reverses a switch to its base state.
    /// Effectively removes replaying ghost and restores chosen ghost.
    /// </summary>
    private static void UndoSwitch()
    {
        // Nothing to undo when no plan or switch is in effect.
        if (switchingTo is null)
        {
            return;
        }

        // playingAsGhost is null when the chosen row had no ghost; the list holds no nulls, so
        // nothing is removed then.
        ghosts.Remove(playingAsGhost);
        // The key check keeps the chosen ghost from being added twice if a ghost with its key was
        // added again in the meantime.
        if (chosenWas is not null && !ghosts.Exists(ghost => ghost.Key == chosenWas.Key))
        {
            ghosts.Add(chosenWas);
        }

        ForgetSwitch();
    }

    /// <summary>
    /// Drops any switch running.
    /// </summary>
    private static void ForgetSwitch()
    {
        switchingTo = null;
        playingAsGhost = null;
        chosenWas = null;
    }

    /// <summary>
    /// Compares <paramref name="replay"/> against the current run. A different trial starts a new set of ghosts.
    /// </summary>
    public static void Add(BoardRow row, Replay replay, Trial trial)
    {
        // Ghosts can only be added while replaying or planning.
        if (!RunManager.Replaying && !Planning) return;
        // One ghost per key; the row already compared against is not added again.
        if (Find(row) is not null)
        {
            return;
        }

        // The replay being watched is never added as a ghost of itself.
        if (IsWatched(row)) return;

        if (trial.Id != trialId) Forget();
        trialId = trial.Id;

        GhostSplits splits = GhostSplits.Compute(replay, CourseOf(trial));
        
        ComparedGhost added = new(KeyOf(row), replay, NextColor(), splits, row.RankOrLast);
        ghosts.Add(added);

        // Bind the now recorded replay to its ghost, used by the switch path against RunManager.Replay.
        if (switchingTo is not null && RunManager.Replay is { } watched && added.Key == KeyOf(watched))
        {
            playingAsGhost = added;
        }
            
        RunManager.ShowGhosts();
    }

    /// <summary>
    /// Removes the ghost added by <see cref="Add"/> for the row.
    /// </summary>
    public static void Remove(BoardRow row)
    {
        if (Find(row) is not { } ghost) return;

        ghosts.Remove(ghost);
        RunManager.ShowGhosts();
    }

    /// <summary>Removes every ghost being compared against.</summary>
    public static void Clear()
    {
        // The trial and switch stay, but chosenWas is dropped so a later UndoSwitch does not bring
        // back a ghost just cleared.
        ghosts.Clear();
        chosenWas = null;
        RunManager.ShowGhosts();
    }

    /// <summary>Forgets every ghost, the trial and any switch.</summary>
    public static void Forget()
    {
        ghosts.Clear();
        trialId = null;
        course = null;
        watchedSplits = null;
        ForgetSwitch();
    }

    /// <summary>
    /// Drops the switch and the watched replay's ghost. Forgets all comparisons if there has been
    /// another trial in the meantime.
    /// </summary>
    public static void KeepFor(Trial trial, Replay watched)
    {
        // The watched splits are dropped even when the trial is the same, as the watched replay is
        // about to change.
        watchedSplits = null;
        ForgetSwitch();

        if (trial.Id != trialId)
        {
            Forget();
            return;
        }

        string key = KeyOf(watched);
        // Removes the watched replay's ghost so the next attempt is not shown alongside its own
        // replay as a ghost.
        ghosts.RemoveAll(ghost => ghost.Key == key);
    }

    /// <summary>
    /// The splits of the replay being watched, for comparing a later attempt against, null if there is none.
    /// </summary>
    public static GhostSplits WatchedSplits()
    {
        if (RunManager.Replay is not { } watched || RunManager.Trial is not { } trial) return null;

        // Splits are only recomputed once the watched replay changes.
        if (watchedSplits?.Replay != watched)
        {
            // A null watchedSplits also leads here, so the first call always computes.
            watchedSplits = GhostSplits.Compute(watched, CourseOf(trial));
        }

        return watchedSplits;
    }

    /// <summary>The split map of the trial's run, rebuilt when the run changes.</summary>
    private static SplitMap CourseOf(Trial trial)
    {
        // One split map is kept for one run at a time and is also dropped by Forget.
        if (course?.Run != trial.Run)
        {
            course = SplitMap.Build(trial.Run);
        }

        return course;
    }

    /// <summary>
    /// The first palette colour no ghost has yet.
    /// Running out of colours falls back to the rotation using amount of ghosts.
    /// </summary>
    private static Color NextColor()
    {
        foreach (Color color in Palette)
            if (!ghosts.Exists(ghost => ghost.Color == color))
                return color;

        // With all ten colours in use, colours repeat by count: 10 ghosts give Palette[0], 12 give
        // Palette[2].
        return Palette[ghosts.Count % Palette.Length];
    }

    // One empty collection instead of a null check at every point of use.
    private static readonly List<ComparedGhost> ghosts = new();

    /// <summary>Every ghost, own included.</summary>
    public static IReadOnlyList<ComparedGhost> All => ghosts;

    /// <summary>
    /// The ghosts that are currently shown: every ghost but the replay being watched.
    /// </summary>
    public static IEnumerable<ComparedGhost> Shown => ghosts.Where(ghost => ghost.Replay != RunManager.Replay);

    /// <summary>Whether any ghost is being compared at all.</summary>
    public static bool Showing => RunManager.Replaying && ghosts.Exists(ghost => ghost.Replay != RunManager.Replay);

    /// <summary>
    /// The replay selected to switch to, if any.
    /// </summary>
    public static Replay SwitchingTo => switchingTo?.Replay;

    /// <summary>Whether a ghost is selected that the attempt has not been switched to yet.</summary>
    public static bool Planning => !RunManager.Replaying && switchingTo is not null;
}
