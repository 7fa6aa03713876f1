/*
 * HUD entity that shows short notices during a run and a status line at the bottom of the screen
 * chosen by StatusText. Notices go through TransientText and are rendered in the watcher's
 * language; the status line is drawn by a FadeBuffer that calls DrawStatus. The entity removes
 * itself once RunManager.Run is null.
 */
using Celeste.Mod.ClimbTrials.Replays;
using Celeste.Mod.ClimbTrials.Runs;
using Celeste.Mod.ClimbTrials.UI;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.Entities;

[Tracked]
public class RunNotice : Entity
{
    private const float NoticeDuration = 3f;
    private const float NoticeY = 200f;
    private const float NoticeScale = 0.8f;
    private const int StatusHeight = 80;
    private const float StatusAlpha = 0.7f;

    private readonly TransientText notice = new TransientText();

    public RunNotice()
    {
        // Persistent keeps it across scene changes; the update tags keep notices ticking during
        // room transitions and frozen frames.
        Tag = Tags.HUD | Tags.Persistent | Tags.TransitionUpdate | Tags.FrozenUpdate;

        Add(new FadeBuffer("climbtrials-run-status", 1920, StatusHeight, DrawStatus)
        {
            Origin = new Vector2(0, 1020f),
            Alpha = StatusAlpha,
        });
    }

    public void Show(string dialogKey)
    {
        // Notices shown from a dialog key always carry the warning flag.
        notice.Show(Dialog.Clean(dialogKey), NoticeDuration, true);
    }

    public void ShowText(string text, bool warning)
    {
        notice.Show(text, NoticeDuration, warning);
    }

    public override void Update()
    {
        base.Update();

        if (RunManager.Run is null)
        {
            RemoveSelf();
            return;
        }

        // RawDeltaTime lets the notice time out at real speed, unaffected by the game's time rate.
        notice.Update(Engine.RawDeltaTime);
    }

    public override void Render()
    {
        if (RunManager.Run is null || SceneAs<Level>().Paused)
        {
            return;
        }

        // The watcher's language is used only for the notice text and restored immediately
        // afterwards.
        Replayer.UseWatcherLanguage();
        notice.Render(new Vector2(960f, NoticeY), NoticeScale, 1f);
        Replayer.UseReplayLanguage();

        base.Render();
    }

    private void DrawStatus()
    {
        string text = StatusText();
        if (text is null)
        {
            return;
        }

        TextOutline.Draw(text, new Vector2(960f, 1060f), new Vector2(0.5f, 0.5f),
            0.45f, Color.White);
    }

    private static string StatusText()
    {
        // Checks run in priority order and the first match wins: nothing while replaying, then
        // practice, recorder stop reasons, debug use, then other loaded mods; null draws no status
        // line.
        if (RunManager.Replaying)
        {
            return null;
        }

        if (RunManager.Practice)
        {
            return Dialog.Clean("climbtrials_practice_status");
        }

        if (Recorder.Stopped == StopReason.Limit)
        {
            return Dialog.Clean("climbtrials_replay_limit") + " " +
                   TimeText.FormatSeconds(RunManager.Trial.ReplayLimitSeconds);
        }

        if (Recorder.Stopped == StopReason.Reload)
        {
            return Dialog.Clean("climbtrials_replay_reloaded");
        }

        if (Recorder.Stopped == StopReason.State)
        {
            return Dialog.Clean("climbtrials_replay_state");
        }

        if (DebugUse.Causes != DebugCause.None)
        {
            return DebugUse.RunWarning();
        }

        return ModCheck.OthersLoaded ? ModCheck.RunWarning() : null;
    }
}
