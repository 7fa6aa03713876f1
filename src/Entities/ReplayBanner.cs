/*
 * Shows a HUD banner while a replay runs and removes itself once RunManager.Replaying turns false.
 * Its tags keep it through transitions and freezes. Each Render eases its alpha toward 0.3 while
 * playing and 1 otherwise, draws the content through a full-screen FadeBuffer unless the replay
 * menu is open, and always draws WatcherOverlay. DrawContent builds the title from the stop,
 * desync and pause state, an info line, the run time and the button prompts.
 */
using System.Collections.Generic;
using Celeste.Mod.ClimbTrials.Online;
using Celeste.Mod.ClimbTrials.Replays;
using Celeste.Mod.ClimbTrials.Runs;
using Celeste.Mod.ClimbTrials.UI;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.Entities;

[Tracked]
public class ReplayBanner : Entity {
    private const float TitleY = 48f;
    private const float TimeBaselineY = 128f;
    private const float InfoY = 138f;

    private const float TitleStroke = 3f;

    private const float PlayingAlpha = 0.3f;
    /// <summary>
    /// Alpha moves by RawDeltaTime/0.15 per frame, so going from 1 to 0.3 takes about 0.105
    /// seconds.
    /// </summary>
    private const float FadeTime = 0.15f;

    private static readonly TimeStyle TimeStyle = TimeText.Hud.At(0.8f);
    private static readonly Color TitleColor = Calc.HexToColor("ffd54f");
    private static readonly Color DesyncColor = Calc.HexToColor("f0777a");

    private readonly FadeBuffer layer;

    /// <summary>
    /// Starting at the target alpha avoids a fade when the banner appears.
    /// </summary>
    private float alpha = TargetAlpha();

    public ReplayBanner() {
        Tag = Tags.HUD | Tags.Persistent | Tags.TransitionUpdate | Tags.FrozenUpdate;
        Depth = Depths.Top;

        Add(layer = new FadeBuffer("climbtrials-replay-banner", 1920, 1080, DrawContent));
    }

    public override void Update() {
        base.Update();

        if (!RunManager.Replaying) {
            RemoveSelf();
        }
    }

    private static float TargetAlpha() {
        return Replayer.State == ReplayState.Playing ? PlayingAlpha : 1f;
    }

    public override void Render() {
        // Raw delta keeps the fade moving at the same pace when game time is slowed or frozen.
        alpha = Calc.Approach(alpha, TargetAlpha(), Engine.RawDeltaTime / FadeTime);

        if (RunManager.Replay is null) {
            return;
        }

        // An open replay menu hides the banner, but the watcher overlay still draws.
        if (!Replayer.MenuOpen) {
            layer.Alpha = alpha;
            base.Render();
        }

        WatcherOverlay.Render();
    }

    private void DrawContent() {
        Replay? replay = RunManager.Replay;
        if (replay is null) {
            return;
        }

        // A stop caused by reload uses the desync color too.
        bool desynced = Replayer.Desynced || Replayer.StoppedByReload;

        // The title priority is reload stop, then desync, then paused or pause queued, then the
        // normal title.
        string titleKey = Replayer.StoppedByReload ? "climbtrials_replay_stopped_reload" :
            Replayer.Desynced ? "climbtrials_replay_desynced" :
            Replayer.State == ReplayState.Paused || Replayer.PauseQueued ? "climbtrials_replay_paused" : "climbtrials_replay_title";
        Color titleColor = desynced ? DesyncColor : TitleColor;

        TextOutline.DrawRoundOutline(Dialog.Clean(titleKey), new Vector2(960f, TitleY), new Vector2(0.5f, 0.5f),
            Vector2.One * 1.1f, titleColor, TitleStroke, TextOutline.StrokeFor(titleColor));

        string when = Dialog.Clean("climbtrials_replay_played_date");
        string who = Identity.NameOf(replay);
        // An empty name is dropped along with its comma, leaving the played label and the date.
        string info = (string.IsNullOrEmpty(who) ? "" : who + ", ") + when + " " + TimeText.FormatDate(replay.AchievedAtUtc);
        // The recorded game version is appended only when the replay does not match the running
        // game.
        if (!replay.MatchesGame()) {
            info += ",  " + Dialog.Clean("climbtrials_replay_recorded_on") + " " + replay.CelesteVersion;
        }

        TextOutline.DrawDim(info, new Vector2(960f, InfoY), new Vector2(0.5f, 0.5f), 0.5f);

        string time = TimeText.Format(replay.Ticks);
        float width = TimeText.Width(time, TimeStyle);
        // The time is centred by measuring its width and starting half of it left of 960.
        TimeText.Draw(new Vector2(960f - width / 2f, TimeBaselineY), time, TimeStyle, Color.White, false);

        // Prompts show whenever playback isn't actively running, including while waiting to start.
        if (Replayer.State != ReplayState.Playing || Replayer.WaitingToStart) {
            RenderPrompts(1f);
        }
    }

    private static void RenderPrompts(float alpha) {
        ClimbTrialsModuleSettings settings = ClimbTrialsModule.Settings;

        string pauseKey = Replayer.State == ReplayState.Paused || Replayer.PauseQueued ?
            "climbtrials_replay_resume" : "climbtrials_pause";

        // The menu prompt always comes first. Return appears only when finished, restart always,
        // play/pause unless finished, and frame advance only while paused.
        var entries = new List<(string Text, VirtualButton Button)> {
            ButtonRow.MenuPrompt,
        };

        if (Replayer.State == ReplayState.Finished) {
            entries.Add((Dialog.Clean("climbtrials_return_to_trials"), Input.MenuCancel));
        }

        entries.Add((Dialog.Clean("climbtrials_replay_restart"), settings.ReplayRestart.Button));

        if (Replayer.State != ReplayState.Finished) {
            entries.Add((Dialog.Clean(pauseKey), settings.ReplayPlayPause.Button));
        }

        if (Replayer.State == ReplayState.Paused) {
            entries.Add((Dialog.Clean("climbtrials_replay_frame_advance"), settings.ReplayFrameAdvance.Button));
        }

        ButtonRow.DrawRight(alpha, entries);
    }
}
