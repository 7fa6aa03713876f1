/*
 * Plays the recap that follows a finish as a HUD entity. The constructor prepares the delta text
 * and its width, the list of medals, and an age slot and spark list per medal, then starts
 * Routine. Routine waits, freezes the level, and for a personal best starts the time, then each
 * medal, then the prompts, by setting their ages to zero. Update advances those ages with raw
 * delta time, fires each medal's burst, and reads the prompt inputs, while Render draws whatever
 * has started. If the attempt stops being Finished, the entity unfreezes the level and removes
 * itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Runs;
using Celeste.Mod.ClimbTrials.UI;
using Monocle;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.ClimbTrials.Entities;

// What happens once the finish is reached: a short beat of play, then the level freezes. For a
// personal best the new time pops in over its backing board, with any medals earned by the attempt
// popping below it, each with a burst. Personal best or not, the prompts rise at the end.
public class FinishSequence : Entity
{
    /// <summary>
    /// Seconds of ordinary play after the finish before Routine sets level.Frozen.
    /// </summary>
    private const float FreezeDelay = 0.5f;

    private const float TimeFadeDuration = 0.1f;
    private const float PromptFadeDuration = 0.3f;

    /// <summary>
    /// HUD-space baselines; the x coordinate 960 used throughout is the centre of the 1920-wide
    /// HUD.
    /// </summary>
    private const float TimeBaselineY = 470f;
    private const float DeltaBaselineY = 488f;

    private const float DeltaStagger = 0.1f;
    private const float DeltaLabelScale = 0.6f;
    private const float DeltaLabelStroke = 1.5f;
    private const float DeltaLabelGap = 6f;
    private const float DeltaTimeScale = 0.75f;

    // The backing board behind the time and its delta.
    private const float BoxPaddingX = 80f;
    private const float BoxPaddingTop = 16f;
    private const float BoxPaddingBottom = 20f;
    private const float DeltaBoxPaddingBottom = 14f;
    private const float BoxAlpha = 0.7f;
    /// <summary>
    /// Null when the result has no previous best, and then RenderResult draws no delta line and
    /// ends the board just below the time.
    /// </summary>
    private readonly string deltaText;
    /// <summary>
    /// Label width plus gap plus delta time width, all at rest scale, so 0 without a previous best;
    /// DrawDeltaLine multiplies it by the pop to centre the line as it shrinks.
    /// </summary>
    private readonly float deltaRestWidth;
    private readonly Color boxColor;

    // Medal pops, staggered, each ending in a burst.
    private const float MedalsVisualDelay = 0.36f;
    private const float MedalStagger = 0.3f;
    private const float MedalPopDuration = 0.56f;
    private const float MedalY = 640f;
    private const float MedalHeight = 256f;
    private const float MedalSpacing = 110f;
    private const string BronzeMedalSound = "event:/game/07_summit/gem_unlock_1";
    private const string SilverMedalSound = "event:/game/07_summit/gem_unlock_3";
    private const string GoldMedalSound = "event:/game/07_summit/gem_unlock_4";
    private const string DiamondMedalSound = "event:/game/07_summit/gem_unlock_5";
    private const string MasterMedalSound = "event:/game/07_summit/gem_unlock_6";
    private const string PbSound = "event:/ui/postgame/strawberry_total";
    private const string TiedPbSound = "event:/char/theo/resort_ceilingvent_hey";
    private const string TiedPbLaughSound = "event:/char/granny/laugh_firstphrase";
    private const float TiedPbLaughDelay = 0.8f;
    private const float TiedPbLaughChance = 0.2f;
    private const string FinishSound = "event:/game/07_summit/checkpoint_confetti";

    // The confetti's lift above the player, and the medal bursts' sparks in game pixels.
    private const float ConfettiLift = 8f;
    private const float GamePixel = 6f;
    private const float SparkSpeedMin = 70f;
    private const float SparkLifeMin = 0.4f;
    private const float SparkSlowdown = 0.06f;
    private const float SparkFadeShare = 0.25f;
    private const float SparkBlinkInterval = 0.2f;
    private const float SparkLargeShare = 0.3f;
    private static readonly Random laughRandom = new Random();

    private readonly FinishResult result;
    private readonly Medal[] medals;
    /// <summary>
    /// A value of -1 means the medal has not popped yet; otherwise it is seconds since its pop
    /// began.
    /// </summary>
    private readonly float[] medalAges;
    /// <summary>
    /// Each medal's burst sparks, with positions in game pixels rather than HUD pixels.
    /// </summary>
    private readonly List<Spark>[] bursts;
    private readonly bool watcher;
    private Level level;
    private float timeAge;
    private float promptAge;

    public FinishSequence(FinishResult result)
    {
        // FrozenUpdate keeps Update and the coroutine running after Routine freezes the level; HUD
        // draws in screen space.
        Tag = Tags.HUD | Tags.FrozenUpdate | Tags.Persistent;
        boxColor = Colors.ForChapter(RunManager.Run.Area).Dark;
        // Ages of -1 mark a stage that has not started: Update only advances non-negative ages and
        // Render only draws them.
        timeAge = -1f;
        promptAge = -1f;
        this.result = result;
        if (result.PreviousBestTicks is { } previous)
        {
            // Negative when this run beat the previous best, e.g. 5000 - 5200 gives -200 ticks.
            deltaText = TimeText.FormatDelta(result.Ticks - previous);
            deltaRestWidth = ActiveFont.Measure(Dialog.Clean("climbtrials_pb_improved")).X * DeltaLabelScale +
                DeltaLabelGap + TimeText.Width(deltaText, TimeText.Hud.At(DeltaTimeScale));
        }
        // Read once here, so the spectator decision holds for the whole sequence.
        watcher = RunManager.Replaying;
        medals = result.UnlockedMedals().ToArray();
        medalAges = new float[medals.Length];
        Array.Fill(medalAges, -1f);
        bursts = new List<Spark>[medals.Length];
        for (int i = 0; i < bursts.Length; i++)
        {
            bursts[i] = new List<Spark>();
        }
        // The coroutine first waits FreezeDelay, so level has already been set by Added before
        // Routine touches it.
        Add(new Coroutine(Routine()));
    }

    public override void Added(Scene scene)
    {
        base.Added(scene);
        level = SceneAs<Level>();
    }

    // The summit checkpoint's confetti burst above the player, tagged so it keeps running while the
    // level is frozen and outlives a restart.
    public static void Confetti(Level level, Player player)
    {
        // The burst starts 8 pixels above the top centre of the player.
        Vector2 position = player.TopCenter + new Vector2(0f, -ConfettiLift);
        Audio.Play(FinishSound, position);
        SummitCheckpoint.ConfettiRenderer confetti = new SummitCheckpoint.ConfettiRenderer(position);
        confetti.Tag |= Tags.FrozenUpdate | Tags.Persistent | Tags.TransitionUpdate;
        // One less than the player's depth draws the confetti in front of the player.
        confetti.Depth = player.Depth - 1;
        level.Add(confetti);
    }

    // The player is held in place, and the finish sequence starts for the recorded result.
    public static void Begin(Level level, Player player)
    {
        // StDummy takes control away from the player for the rest of the sequence.
        player.StateMachine.State = Player.StDummy;
        // Without a recorded finish, the player is still held but no sequence is added.
        if (RunManager.LastFinish is { } finish)
        {
            level.Add(new FinishSequence(finish));
        }
    }

    private IEnumerator Routine()
    {
        // A float yielded in a Monocle coroutine waits that many seconds.
        yield return FreezeDelay;
        level.Frozen = true;
        if (watcher)
        {
            // A spectator gets no recap and no prompts.
            yield break;
        }
        // Tie and personal best are checked separately; unless IsPersonalBest is also set, a tie
        // gets only its sounds and goes straight to the prompts.
        if (result.TiesPersonalBest)
        {
            // The ceilingvent shout, then, by chance, Granny's laugh.
            Add(new Coroutine(PlayTiedPbSounds()));
        }
        if (result.IsPersonalBest)
        {
            // The personal-best fanfare, and the new time popping in.
            Audio.Play(PbSound);
            timeAge = 0f;
            yield return TimeFadeDuration;
            if (medals.Length > 0)
            {
                // Trace with two medals, from the moment the time pops: sound 0 at 0.1 s, pop 0 at
                // 0.46, sound 1 at 0.76, pop 1 at 1.12, then 0.28 more puts the prompts at 1.40.
                for (int i = 0; i < medals.Length; i++)
                {
                    if (i > 0)
                    {
                        yield return MedalStagger;
                    }
                    Audio.Play(SoundFor(medals[i]));
                    yield return MedalsVisualDelay;
                    medalAges[i] = 0f;
                }
                yield return 0.28f;
            }
        }
        // Every non-spectator path reaches here; without a personal best the prompts start right
        // after the freeze.
        promptAge = 0f;
    }

    // The laugh runs on its own coroutine so it doesn't hold up the rest of the sequence.
    private IEnumerator PlayTiedPbSounds()
    {
        Audio.Play(TiedPbSound);
        // With a chance of 0.2, about one tie in five gets the laugh.
        if (!Calc.Chance(laughRandom, TiedPbLaughChance))
        {
            yield break;
        }
        yield return TiedPbLaughDelay;
        Audio.Play(TiedPbLaughSound);
    }

    public override void Update()
    {
        base.Update();
        // Checked every frame, so leaving the finished state by any route releases the freeze.
        if (RunManager.Attempt.State != AttemptState.Finished)
        {
            // The finish ended some other way, so this entity must not be left holding the level frozen.
            level.Frozen = false;
            RemoveSelf();
            return;
        }
        if (watcher)
        {
            return;
        }
        if (timeAge >= 0f)
        {
            // Raw delta time keeps the animation at real speed whatever the game's time rate is.
            timeAge += Engine.RawDeltaTime;
        }
        for (int i = 0; i < medalAges.Length; i++)
        {
            if (medalAges[i] < 0f)
            {
                continue;
            }
            float age = medalAges[i];
            medalAges[i] += Engine.RawDeltaTime;
            // The burst fires once, on the frame the age crosses MedalPopDuration; at 60 fps an
            // age going from 0.55 to about 0.567 triggers it.
            if (age < MedalPopDuration && medalAges[i] >= MedalPopDuration)
            {
                Burst(i);
            }
            // Sparks keep moving and expiring after the burst; an empty list costs nothing.
            UpdateSparks(bursts[i]);
        }
        if (promptAge >= 0f)
        {
            promptAge += Engine.RawDeltaTime;
        }
        // Inputs are ignored until the prompts have started and while the game is paused.
        if (promptAge < 0f || level.Paused)
        {
            return;
        }
        // The branches are checked in order, so only one action runs per frame and confirm wins
        // over the others.
        if (Input.MenuConfirm.Pressed || RunManager.RetryPressed)
        {
            // A straight retry.
            RunManager.StartRun(RunManager.Run);
        }
        else if (Input.MenuJournal.Pressed && RunManager.LastReplay != null)
        {
            // Replay is offered only when LastReplay exists, which matches the prompt row that
            // RenderPrompts draws.
            Audio.Play("event:/ui/main/button_select");
            RunManager.StartReplay(RunManager.LastReplay);
        }
        else if (Input.MenuCancel.Pressed)
        {
            RunManager.LeaveToTrials();
        }
    }

    public override void Render()
    {
        // Watchers get no recap.
        if (watcher || level.Paused)
        {
            // Skipping while paused keeps the recap from drawing over the pause menu.
            return;
        }
        if (timeAge >= 0f)
        {
            RenderResult();
        }
        // RenderMedals skips medals that have not popped yet.
        RenderMedals();
        if (promptAge >= 0f)
        {
            RenderPrompts();
        }
    }

    /// <summary>
    /// Scale multiplier falling from 1.6 at age 0 to 1 at MedalPopDuration; BackIn dips below zero
    /// early on, so the scale briefly rises above 1.6 before it shrinks.
    /// </summary>
    private static float Pop(float age) =>
        1f + DeltaLabelScale * (1f - Ease.BackIn(Calc.ClampedMap(age, 0f, MedalPopDuration)));

    private void RenderResult()
    {
        string time = TimeText.Format(result.Ticks);
        string delta = deltaText;
        // The delta starts TimeFadeDuration after the time, so it is negative until the time has
        // finished fading in.
        float deltaAge = timeAge - TimeFadeDuration;
        // The board fades up to 0.7 alpha over the pop duration rather than the quicker text fade.
        float boardAlpha = BoxAlpha * Ease.CubeOut(Calc.ClampedMap(timeAge, 0f, MedalPopDuration));
        // Wider of the rest-size time and delta line, plus 80 on each side; the time's width here
        // ignores the pop, so the board does not change size.
        float boxWidth = Math.Max(TimeText.Width(time, TimeText.Large), deltaRestWidth) + BoxPaddingX * 2f;
        float top = TimeBaselineY - TimeText.Height(TimeText.Large) - BoxPaddingTop;
        // With a delta the board reaches down past the delta baseline, otherwise it ends 20 below
        // the time baseline.
        float bottom = delta == null ? TimeBaselineY + BoxPaddingBottom : DeltaBaselineY + DeltaBoxPaddingBottom;
        Draw.Rect(960f - boxWidth / 2f, top, boxWidth, bottom - top, boxColor * boardAlpha);
        float timeAlpha = Ease.CubeOut(Calc.ClampedMap(timeAge, 0f, TimeFadeDuration));
        DrawAnimated(time, TimeText.Large, TimeBaselineY, timeAge, Color.White * timeAlpha);
        if (delta == null || deltaAge < 0f)
        {
            return;
        }
        float deltaAlpha = Ease.CubeOut(Calc.ClampedMap(deltaAge, 0f, TimeFadeDuration));
        DrawDeltaLine(delta, deltaAge, deltaAlpha);
    }

    private void DrawDeltaLine(string delta, float age, float alpha)
    {
        float pop = Pop(age);
        string label = Dialog.Clean("climbtrials_pb_improved");
        float labelScale = DeltaLabelScale * pop;
        TimeStyle timeStyle = TimeText.Hud.At(DeltaTimeScale * pop);
        float labelWidth = ActiveFont.Measure(label).X * labelScale;
        float left = 960f - deltaRestWidth * pop / 2f;
        // At rest the time scale is 0.75 and the label scale 0.6, so the label sits at 488 - 12 +
        // 9.6 = 485.6 while the delta time stays on 488.
        float baselineY = DeltaBaselineY - BoxPaddingTop * timeStyle.Scale;
        Color colour = Color.White * alpha;
        ActiveFont.DrawOutline(label, new Vector2(left, baselineY + BoxPaddingTop * labelScale),
            new Vector2(0f, 1f), Vector2.One * labelScale, colour, DeltaLabelStroke, TextOutline.StrokeFor(colour));
        // The time follows the label and its pop-scaled gap, drawn in the Faster colour.
        TimeText.Draw(new Vector2(left + labelWidth + DeltaLabelGap * pop, DeltaBaselineY), delta, timeStyle, Colors.Faster * alpha);
    }

    // The text scaled by the pop and centred on the screen.
    private static void DrawAnimated(string text, TimeStyle style, float baselineY, float age, Color color)
    {
        // Width is measured at the popped scale so the text stays centred as it shrinks.
        TimeStyle animated = style.At(style.Scale * Pop(age));
        float width = TimeText.Width(text, animated);
        TimeText.Draw(new Vector2(960f - width / 2f, baselineY), text, animated, color);
    }

    private void RenderMedals()
    {
        for (int i = 0; i < medals.Length; i++)
        {
            if (medalAges[i] < 0f)
            {
                continue;
            }
            RenderSparks(bursts[i]);
            // Sparks draw first so the medal covers its own burst.
            MedalIcon.Draw(MedalCenter(i), medals[i], MedalHeight * Pop(medalAges[i]));
        }
    }

    // Every medal earned shares one centred row.
    private Vector2 MedalCenter(int medalIndex) =>
        new Vector2(960f - (medals.Length - 1) * MedalSpacing / 2f + medalIndex * MedalSpacing, MedalY);

    // The medal's burst, placed in game pixels at its screen position.
    private void Burst(int medalIndex)
    {
        Medal medal = medals[medalIndex];
        MedalIcon.Burst style = MedalIcon.PickBurst(medal);
        // Divided by the 6 HUD pixels per game pixel; RenderSparks multiplies back when drawing.
        Vector2 position = MedalCenter(medalIndex) / GamePixel;
        Color tint = MedalIcon.Tint(medal);
        Color shine = MedalIcon.Shine(medal);
        for (int j = 0; j < style.Count; j++)
        {
            // Count sparks are randomly tinted or shine-coloured, and ShineCount more are
            // shine-coloured and blink.
            bursts[medalIndex].Add(NewSpark(position, style, Calc.Choose(Calc.Random, tint, shine), blink: false));
        }
        for (int j = 0; j < style.ShineCount; j++)
        {
            bursts[medalIndex].Add(NewSpark(position, style, shine, blink: true));
        }
    }

    private static Spark NewSpark(Vector2 center, MedalIcon.Burst burst, Color color, bool blink)
    {
        // Life runs from 0.4 to the burst's LifeMax, speed from 70 to its SpeedMax, and the
        // direction is a random angle.
        float life = Calc.Range(Calc.Random, SparkLifeMin, burst.LifeMax);
        float speed = Calc.Range(Calc.Random, SparkSpeedMin, burst.SpeedMax);
        return new Spark
        {
            Position = center,
            Speed = Calc.AngleToVector(Calc.NextAngle(Calc.Random), speed),
            Life = life,
            StartLife = life,
            Color = color,
            Blink = blink,
            Size = Calc.Chance(Calc.Random, SparkLargeShare) ? 2 : 1,
        };
    }

    private static void UpdateSparks(List<Spark> sparks)
    {
        float dt = Engine.RawDeltaTime;
        // Speed is multiplied by 0.06 per second whatever the frame rate; at 60 fps that is about
        // 0.954 each frame.
        float drag = (float)Math.Pow(SparkSlowdown, dt);
        // Going backwards lets RemoveAt drop an expired spark without skipping the next one.
        for (int i = sparks.Count - 1; i >= 0; i--)
        {
            Spark spark = sparks[i];
            spark.Life -= dt;
            if (spark.Life <= 0f)
            {
                sparks.RemoveAt(i);
                continue;
            }
            spark.Speed *= drag;
            spark.Position += spark.Speed * dt;
            // Spark is a struct, so the changed copy must be written back into the list.
            sparks[i] = spark;
        }
    }

    private static void RenderSparks(List<Spark> sparks)
    {
        foreach (Spark spark in sparks)
        {
            float progress = spark.Life / spark.StartLife;
            // Full alpha until the last quarter of life, then a linear fade; at progress 0.125 the
            // alpha is 0.5.
            float alpha = Math.Min(1f, progress / SparkFadeShare);
            // Blinking sparks turn white during alternate 0.2 second stretches of their remaining
            // life.
            bool white = spark.Blink && Calc.BetweenInterval(spark.Life, SparkBlinkInterval);
            Color color = (white ? Color.White : spark.Color) * alpha;
            // Flooring to whole game pixels before scaling makes sparks snap to a 6-pixel grid.
            Vector2 floor = Calc.Floor(spark.Position) * GamePixel;
            float pixel = spark.Size * GamePixel;
            Draw.Rect(floor.X, floor.Y, pixel, pixel, color);
        }
    }

    /// <summary>
    /// A medal not listed here plays the personal-best sound.
    /// </summary>
    private static string SoundFor(Medal medal) => medal switch
    {
        Medal.Bronze => BronzeMedalSound,
        Medal.Silver => SilverMedalSound,
        Medal.Gold => GoldMedalSound,
        Medal.Diamond => DiamondMedalSound,
        Medal.Grandmaster => MasterMedalSound,
        _ => PbSound,
    };

    // The prompts fade in as a row of button hints, with the replay one only when a replay exists.
    private void RenderPrompts()
    {
        float alpha = Ease.CubeOut(Calc.ClampedMap(promptAge, 0f, PromptFadeDuration));
        // The replay prompt is added last, and only under the same LastReplay check that Update
        // uses to accept it.
        List<(string, VirtualButton)> prompts = [ButtonRow.MenuPrompt,
            (Dialog.Clean("climbtrials_return_to_trials"), Input.MenuCancel),
            (Dialog.Clean("climbtrials_finish_retry"), Input.MenuConfirm),
        ];
        if (RunManager.LastReplay != null)
        {
            prompts.Add((Dialog.Clean("climbtrials_watch_replay"), Input.MenuJournal));
        }
        ButtonRow.DrawRight(alpha, prompts);
    }

    /// <summary>
    /// Kept as a value type in the lists; updates go through copies that are written back.
    /// </summary>
    private struct Spark
    {
        public Vector2 Position;
        public Vector2 Speed;
        public float Life;
        public float StartLife;
        public Color Color;
        public bool Blink;
        public int Size;
    }
}
