using Celeste.Mod.ClimbTrials.Entities;

namespace Celeste.Mod.ClimbTrials.Runs;

/// <summary>
/// Finishes an attempt when the trial's goal heart, in its finish room, is collected.
/// Until the trial's requirements are met, dashing into the goal heart only
/// bounces the player off it.
/// </summary>
public static class HeartGoal
{
    private const string BounceSound = "event:/game/general/crystalheart_bounce";

    // The goal heart just collected, removed in AfterUpdate.
    private static HeartGem pendingCut;

    /// <summary>Whether the poem shown for the heart still has to be removed.</summary>
    private static bool poemPending;

    public static void Load()
    {
        // Each hook added here must be removed in Unload, or a reload would run it twice.
        On.Celeste.HeartGem.Collect += OnCollect;
        On.Celeste.HeartGem.IsCompleteArea += OnIsCompleteArea;
        On.Celeste.HeartGem.RegisterAsCollected += OnRegisterAsCollected;
    }

    public static void Unload()
    {
        On.Celeste.HeartGem.Collect -= OnCollect;
        On.Celeste.HeartGem.IsCompleteArea -= OnIsCompleteArea;
        On.Celeste.HeartGem.RegisterAsCollected -= OnRegisterAsCollected;
    }

    /// <summary>Drops a cut in progress, the level was left out of.</summary>
    public static void Reset()
    {
        pendingCut = null;
        poemPending = false;
    }

    /// <summary>Whether the heart is this attempt's goal.</summary>
    private static bool IsGoalHeart(HeartGem heart) =>
        RunManager.Run is
        {
            // Fake hearts, hearts outside the finish room and hearts touched with no attempt in
            // progress are never the goal.
            FinishKind: FinishKind.Heart
        } run && RunManager.AttemptInProgress && !heart.IsFake && heart.SceneAs<Level>() is { } level
                                                               && level.Session.Level == run.FinishRoom;

    /// <summary>
    /// Bounces the player off the goal heart while the trial's requirements are not met;
    /// otherwise collects it with music and ambience stopped.
    /// </summary>
    private static void OnCollect(
        On.Celeste.HeartGem.orig_Collect orig,
        HeartGem self, Player player
    )
    {
        // Every heart that is not the goal collects as usual.
        if (!IsGoalHeart(self)) { orig(self, player); return; }

        if (!RunManager.Progress.Met(RunManager.Run))
        {
            // Touching the goal heart without a dash attack neither bounces nor collects it.
            if (!player.DashAttacking) return;

            player.PointBounce(self.Center);
            Audio.Play(BounceSound, self.Position);
            Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);
            return;
        }

        // Music and ambience stop before the original collect runs.
        Audio.SetMusic(null);
        Audio.SetAmbience(null);
        orig(self, player);
    }

    /// <summary>Keeps the goal heart from completing the area.</summary>
    private static bool OnIsCompleteArea(
        On.Celeste.HeartGem.orig_IsCompleteArea orig,
        HeartGem self, bool value
    ) =>
        !IsGoalHeart(self) && orig(self, value);

    /// <summary>
    /// Finishes the trial once the goal heart has been collected and begins the finish sequence.
    /// The heart is cut afterwards, in <see cref="AfterUpdate"/>.
    /// </summary>
    private static void OnRegisterAsCollected(
        On.Celeste.HeartGem.orig_RegisterAsCollected orig,
        HeartGem self, Level level, string poemID
    )
    {
        // The original runs first, so the heart registers as collected even when the attempt does
        // not finish.
        orig(self, level, poemID);

        // When Finish returns false, no sequence starts and the heart is not cut here.
        if (!IsGoalHeart(self) || !RunManager.Finish()) return;

        Player player = level.Tracker.GetEntity<Player>();
        // With no player the finish still stands, but there is no sequence and the heart is left
        // in place.
        if (player is null) return;

        FinishSequence.Confetti(level, player);
        FinishSequence.Begin(level, player);

        // The heart is not removed inside this hook; AfterUpdate cuts it.
        pendingCut = self;
    }

    /// <summary>Cuts a goal heart having just been collected, then its poem on the next update.</summary>
    public static void AfterUpdate(Level level)
    {
        if (pendingCut is not null)
        {
            // The heart's sound may be missing; when present its "end" parameter is set before
            // removal.
            pendingCut.sfx?.Source.Param("end", 1f);

            pendingCut.RemoveSelf();
            pendingCut = null;

            poemPending = true;
            // Returns so the poem is removed on the following update, not the same one.
            return;
        }

        if (!poemPending) return;

        // Nothing is removed when no poem is found.
        level.Entities.FindFirst<Poem>()?.RemoveSelf();
        poemPending = false;
    }
}
