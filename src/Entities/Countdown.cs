using System;
using System.Collections;
using Celeste.Mod.ClimbTrials.UI;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.Entities;

/// <summary>
/// The countdown before an attempt: the remaining count, then "GO". While it
/// counts, it freezes the level and pauses the world's sound. It calls back
/// when it reaches "GO", and removes itself shortly after.
///
/// The pace and the length come from the player's settings.
/// </summary>
public class Countdown : Entity
{
    private readonly Action onDone;
    private readonly float beat;
    private readonly float go;

    private int remaining;
    private float beatAge;
    private bool showingGo;
    private Level level = null!;

    /// <summary>The cassette blocks' switch sounds.</summary>
    private const string BeatSound = "event:/game/general/cassette_block_switch_1";
    private const string GoSound = "event:/game/general/cassette_block_switch_2";

    private const float RestScale = 3f;
    private const float PeakScale = 5f;

    private static readonly Color GoColor = Calc.HexToColor("6ded87");

    /// <summary>
    /// How long a count lasts, and how long <c>GO</c> does, for the chosen mode.
    /// </summary>
    private static (float Beat, float Go) PaceFor(CountdownMode mode) => mode switch
    {
        CountdownMode.Slow => (0.6f, 0.4f),
        CountdownMode.Fast => (0.35f, 0.25f),
        CountdownMode.VeryFast => (0.2f, 0.2f),
        _ => (0.35f, 0.25f),
    };

    public Countdown(Action onDone)
    {
        this.onDone = onDone;
        (beat, go) = PaceFor(ClimbTrialsModule.Settings.CountdownMode);
        // A length of 0 goes straight to GO.
        remaining = ClimbTrialsModule.Settings.CountdownLength;
        // FrozenUpdate keeps this running while the level it froze stays frozen.
        Tag = Tags.HUD | Tags.FrozenUpdate;
        Add(new Coroutine(Routine()));
    }

    public override void Added(Scene scene)
    {
        base.Added(scene);
        level = SceneAs<Level>();
        level.Frozen = true;
        SetWorldAudioPaused(true);
    }

    private void CountdownDone()
    {
        level.Frozen = false;
        SetWorldAudioPaused(false);
        onDone?.Invoke();
    }

    private IEnumerator Routine()
    {
        while (remaining > 0)
        {
            beatAge = 0f;
            Audio.Play(BeatSound);
            // A float yielded to a Coroutine waits that many seconds. The count drops after its
            // beat, so a length of 3 shows 3, 2, 1.
            yield return beat;
            remaining--;
        }

        showingGo = true;
        beatAge = 0f;
        Audio.Play(GoSound);
        // The level is unfrozen at GO, while GO stays on screen for its own time.
        CountdownDone();
        yield return go;
        RemoveSelf();
    }

    public override void Update()
    {
        base.Update();
        // Raw time, so the shrink keeps its pace even though the level is frozen.
        beatAge += Engine.RawDeltaTime;
    }

    public override void Render()
    {
        if (Scene.Paused)
            return;

        // Each number shrinks from 5 to 3 over the first 60% of a beat, 0.21 s at the Fast pace.
        // GO shrinks over the same beat.
        float t = Calc.ClampedMap(beatAge, 0f, beat * 0.6f, 0f, 1f);
        float scale = PeakScale - (PeakScale - RestScale) * Ease.CubeOut(t);

        string text = showingGo ? "GO" : $"{remaining}";
        Color color = showingGo ? GoColor : Color.White;

        // A round outline that scales with the glyphs as they shrink on each
        // beat.
        TextOutline.DrawRoundOutline(
            text,
            new Vector2(1920f / 2f, 324f),
            new Vector2(0.5f, 0.5f),
            Vector2.One * scale,
            color,
            stroke: 4f,
            TextOutline.StrokeFor(color));
    }

    /// <summary>
    /// Pauses or resumes the chapters' sound effects and the ambience buses,
    /// so the world is silent during the countdown.
    /// </summary>
    public static void SetWorldAudioPaused(bool paused)
    {
        Audio.BusPaused("bus:/gameplay_sfx/game/chapters", paused);
        Audio.BusPaused("bus:/gameplay_sfx/ambience", paused);
    }
}
