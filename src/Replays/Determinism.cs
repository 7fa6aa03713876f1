/*
 * Makes level loading and the frames after it reproducible by substituting a seeded Random for
 * Calc.Random and a private counter for Engine.FrameCounter. CreateSeededLoader builds the
 * LevelLoader under the load seed, with threads it starts run inline, and then arms a small state
 * machine. Once the engine's scene is that loader, every Engine.Update runs with the seeded random
 * pushed and the counter swapped, and both are restored afterwards. StopSeeding turns this off and
 * undoes any push still in place.
 */
using System;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.Replays;


public static class Determinism
{
    /// <summary>
    /// The private counter restarts from 1 &lt;&lt; 40 (1,099,511,627,776) on every seeded load.
    /// </summary>
    public const ulong FrameBase = 1L << 40;

    private enum SeedingState { Off, WaitingForLoader, SeedingFrames }


    private static SeedingState state = SeedingState.Off;
    private static LevelLoader? seededLoader;
    /// <summary>
    /// True only while the LevelLoader constructor runs.
    /// </summary>
    private static bool loadingInline;

    private static Random random = null!;
    private static Random? pushedRandom;
    private static ulong frame;
    /// <summary>
    /// The real Engine.FrameCounter, saved at the start of a seeded update.
    /// </summary>
    private static ulong savedFrameCounter;


    #region Initialisation & Unloading

    public static void Load()
    {
        On.Monocle.Engine.Update += OnEngineUpdate;
        On.Celeste.RunThread.Start += OnRunThreadStart;
    }

    public static void Unload()
    {
        On.Monocle.Engine.Update -= OnEngineUpdate;
        On.Celeste.RunThread.Start -= OnRunThreadStart;
    }
    #endregion


    /// <summary>
    /// Builds the loader under a seeded random, with any thread it starts run inline.
    /// </summary>
    public static LevelLoader CreateSeededLoader(int loadSeed, Session session, Vector2 spawn)
    {
        random = new Random(loadSeed);
        frame = FrameBase;

        // Popped in finally, so a throwing constructor still leaves the random stack balanced.
        Calc.PushRandom(loadSeed);
        loadingInline = true;
        try
        {
            seededLoader = new LevelLoader(session, spawn);
        }
        finally
        {
            loadingInline = false;
            Calc.PopRandom();
        }

        state = SeedingState.WaitingForLoader;

        return seededLoader;
    }

    public static void Reseed(int runSeed) => random = new Random(runSeed);

    public static void StopSeeding()
    {
        state = SeedingState.Off;
        seededLoader = null;

        if (pushedRandom is null)
        {
            return;
        }

        // Popped only if still on top, so something pushed by other code is not removed in its
        // place.
        if (Calc.Random == pushedRandom)
        {
            Calc.PopRandom();
        }

        pushedRandom = null;
        Engine.FrameCounter = savedFrameCounter + 1;
    }

    private static void OnEngineUpdate(On.Monocle.Engine.orig_Update orig, Engine self, GameTime gameTime)
    {
        // Reference match: only this exact loader starts frame seeding, after which the reference
        // is dropped.
        if (state == SeedingState.WaitingForLoader && Engine.Scene == seededLoader)
        {
            state = SeedingState.SeedingFrames;
            seededLoader = null;
        }

        if (state == SeedingState.SeedingFrames)
        {
            pushedRandom = random;
            Calc.PushRandom(pushedRandom);
            savedFrameCounter = Engine.FrameCounter;
            // The game sees the private counter during the update; the first seeded frame sees 1
            // << 40.
            Engine.FrameCounter = frame;
        }

        orig(self, gameTime);

        if (pushedRandom is null)
        {
            return;
        }

        if (Calc.Random == pushedRandom)
        {
            Calc.PopRandom();
        }

        pushedRandom = null;

        // The private counter continues from wherever orig left it.
        frame = Engine.FrameCounter;
        // The real counter resumes one past its saved value, as if one ordinary frame had passed.
        Engine.FrameCounter = savedFrameCounter + 1;
    }

    private static void OnRunThreadStart(On.Celeste.RunThread.orig_Start orig, Action method, string name, bool highPriority)
    {
        if (!loadingInline)
        {
            orig(method, name, highPriority);
            return;
        }

        // Runs the work synchronously under the pushed seed, so random calls happen in a fixed
        // order; Current is cleared afterwards.
        RunThread.RunThreadWithLogging(method);
        RunThread.Current = null;
    }
}
