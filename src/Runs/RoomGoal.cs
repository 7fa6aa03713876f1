using Celeste.Mod.ClimbTrials.Entities;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.ClimbTrials.Runs;

/// <summary>
/// Finishes an attempt upon entering the trial's goal room.
/// </summary>
public static class RoomGoal
{
    /// <summary>
    /// The sequence runs once the transition has ended, and
    /// not while the player is still standing in the room they came from.
    /// </summary>
    private static bool sequencePending;

    public static void Load()
    {
        Everest.Events.Level.OnTransitionTo += OnTransitionTo;
    }

    public static void Unload()
    {
        Everest.Events.Level.OnTransitionTo -= OnTransitionTo;
    }

    /// <summary>Drops a sequence still waiting, the level was left out of.</summary>
    public static void Reset() => sequencePending = false;

    private static bool IsFinishRoom(string room) =>
        RunManager.Run?.FinishKind == FinishKind.RoomEnter
        && room == RunManager.Run.FinishRoom;

    private static void OnTransitionTo(Level level, LevelData next, Vector2 direction)
    {
        // Fires as the transition into the finish room begins, while the player is still in the
        // room they came from.
        if (IsFinishRoom(next.Name)) TryToFinish(level);
    }

    /// <summary>Tries to finish the attempt; once finished, throws confetti and waits to begin the sequence.</summary>
    private static void TryToFinish(Level level)
    {
        // Confetti and the pending sequence only follow a successful Finish.
        if (level.Tracker.GetEntity<Player>() is not { } player || !RunManager.Finish()) return;

        FinishSequence.Confetti(level, player);
        sequencePending = true;
    }

    /// <summary>Runs a finish, once the transition it waited on has ended.</summary>
    public static void AfterUpdate(Level level)
    {
        // Also finishes when standing in the finish room outside a transition; this runs on every
        // such update, not only the first.
        if (!level.Transitioning && IsFinishRoom(level.Session.Level)) TryToFinish(level);

        // The sequence waits until the transition has ended.
        if (!sequencePending || level.Transitioning) return;

        // Cleared before Begin so the sequence begins once; with no player it is dropped.
        sequencePending = false;
        if (level.Tracker.GetEntity<Player>() is { } player) FinishSequence.Begin(level, player);
    }
}
