using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Celeste;
using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Online;
using Celeste.Mod.ClimbTrials.Replays;
using Celeste.Mod.ClimbTrials.Runs;
using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

/// <summary>
/// A line of text held for a set time. An age of -1 means hidden, and it shows only while age is
/// between 0 and the duration.
/// </summary>
public sealed class TransientText
{
    private const float FadeTime = 0.5f;
    private string text;
    private Color color;
    private float duration;
    /// <summary>
    /// Starts hidden. Update never advances a negative age, so a cleared text stays hidden until
    /// the next Show.
    /// </summary>
    private float age = -1f;

    public void Show(string shown, float seconds, bool warning = true)
    {
        text = shown;
        duration = seconds;
        age = 0f;
        // The warning colour and the invalid-press sound go together; a plain message is white and
        // silent.
        color = warning ? Colors.Warning : Color.White;
        if (warning)
            Audio.Play("event:/ui/main/button_invalid");
    }

    public bool Showing => age >= 0f && age < duration;

    public void Clear() => age = -1f;

    // Advances once shown.
    public void Update(float deltaTime)
    {
        if (age >= 0f)
            age += deltaTime;
    }

    // Fades over FadeTime at its end, so the row leaves by dissolving instead of vanishing.
    public void Render(Vector2 center, float scale, float alpha)
    {
        if (!Showing)
            return;
        // Alpha is full until the last FadeTime seconds. Example: duration 3 and age 2.75 leave
        // 0.25 s, which gives half alpha. A duration shorter than FadeTime starts part-faded.
        Color faded = color * (alpha * Calc.ClampedMap(duration - age, 0f, FadeTime));
        TextOutline.Draw(text, center, new Vector2(0.5f, 0.5f), scale, faded);
    }
}

public class TrialModeMenu : MenuOnTop
{
    private const float TitleScale = 1.2f;
    private const float TitleHeight = 100f;
    private const float PbScale = 1f;
    private const float PbHeight = 42f;
    private const float DateScale = 0.45f;
    private const float DateHeight = 32f;
    private const float IconGap = 16f;
    private const float LabelGap = 16f;
    private readonly Action closed;

    public TrialModeMenu(Trial trial, Action play, Action watch, Action race,
        Action submit, Action board, Action deletePb, Action closed) : base(false)
    {
        this.closed = closed;

        Position.Y -= MenuLift;

        Campaign campaign = Campaigns.CampaignOf(trial);
        var record = TrialRecords.Get(trial.Id);

        var serverRecord = Standings.RecordFor(trial);
        var state = Standings.State(campaign);

        Add(new TitleItem(trial));

        if (record is not null)
        {
            Add(new PbItem(record, serverRecord));
            Add(new DateItem(record));
        }

        // A gap between the title and the playing controls; none between playing
        // and the leaderboard, which read as one group.
        Add(new Gap(OptionsGap));
        // "Play" is the primary action, so it leads the group below the gap.
        Add(new Button(Dialog.Clean("climbtrials_play_trial")).Pressed(play));
        // Watching and racing exist only once there is a run to replay or race;
        // both need this trial's saved replay.
        if (ReplayStore.Exists(trial.Id))
        {
            Add(new Button(Dialog.Clean("climbtrials_trials_watch_pb")).Pressed(watch));
            Add(new Button(Dialog.Clean("climbtrials_race_pb_ghost")).Pressed(race));
        }
        // Submit and delete both appear only for a local record the board doesn't already match.
        bool submitShown = record is not null && !OnBoard(record, serverRecord);
        if (submitShown)
            AddSubmitRow(trial, record, state, submit);
        Add(new Button(Dialog.Clean("climbtrials_trials_leaderboard")).Pressed(board));
        // Placed after the leaderboard; locked while an upload is in flight or
        // accepted. Confirm-hold guards against an accidental press.
        if (submitShown)
            Add(new DimButton(Dialog.Clean("climbtrials_trials_delete_pb"), () =>
                {
                    UploadState uploadState = Uploader.UploadFor(trial.Id).State;
                    return uploadState != UploadState.Submitting && uploadState != UploadState.Accepted;
                },
                () => ConfirmHold.Start(this, "event:/ui/main/savefile_delete", deletePb)));

        OnCancel = Back;
        OnESC = Back;
        OnPause = Back;
    }

    /// <summary>
    /// A null server record makes the lifted comparison false, so the trial counts as not on the
    /// board. Equal ticks count as on it.
    /// </summary>
    private static bool OnBoard(TrialRecord record, ServerRecord serverRecord) =>
        serverRecord?.Ticks <= record.BestTicks;

    private void AddSubmitRow(Trial trial, TrialRecord record, StandingsState state, Action submit)
    {
        Upload upload = Uploader.UploadFor(trial.Id);

        // Null means nothing blocks the submit; the row is enabled only then.
        string blocked = SubmitBlockedReason(trial, record, state, upload);
        var row = new DimButton(Dialog.Clean("climbtrials_trials_submit_pb"),
            blocked is null, submit);
        Add(row);

        // A failed upload leaves the row enabled for another try, but its reason is attached. A
        // refusal's own reason wins over the server message.
        string reason = blocked;
        if (reason is null && upload.State == UploadState.Failed)
            reason = (upload.Refusal is not SubmitRefusal.None)
                ? Uploader.RefusalReason(upload.Refusal) : upload.Message;
        if (reason is not null)
            RowDescription.Attach(this, row, reason);
    }

    private static string SubmitBlockedReason(Trial trial, TrialRecord record, StandingsState state,
        Upload upload)
    {
        // The checks run in priority order, and only the first match is shown. The refusal is
        // fetched here but consulted only after the ban and replay checks.
        SubmitRefusal refusal = Events.RefusalFor(trial);

        // Banned is not Offline — say which it is, or a player facing a ban is
        // told to check their connection.
        if (Identity.Banned)
            return Dialog.Clean("climbtrials_submit_banned");

        if (!record.Submittable)
            return Dialog.Clean("climbtrials_submit_unsubmittable");

        // A run whose replay is gone but that fits the replay limit needs its
        // replay to be submitted.
        if (!ReplayStore.Exists(trial.Id) && trial.FitsReplayLimit(record.BestTicks))
            return Dialog.Clean("climbtrials_submit_no_replay");

        // A date gate reads as the whole reason — showing it alongside "Offline"
        // would say the same thing twice.
        if (refusal != SubmitRefusal.None)
            return Uploader.RefusalReason(refusal);

        if (ClimbTrialsModule.Settings.OfflineMode)
            return Dialog.Clean("climbtrials_offline_mode");
        if (state == StandingsState.Offline)
            return Dialog.Clean("climbtrials_offline");

        if (state == StandingsState.Loading)
            return Dialog.Clean("climbtrials_submit_loading");
        if (Identity.Registering)
            return Dialog.Clean("climbtrials_connecting");
        if (!Identity.Registered)
            return Dialog.Clean("climbtrials_not_connected");

        if (Standings.SubmissionsPaused)
            return Dialog.Clean("climbtrials_submit_paused");

        // The row stays disabled while an upload is in flight. Any other upload state leaves it
        // enabled.
        return upload.State == UploadState.Submitting
            ? Dialog.Clean("climbtrials_submitting")
            : null;
    }

    // Cancel, Escape and Pause all back out of the menu.
    private void Back()
    {
        Audio.Play("event:/ui/main/button_back");
        Dismiss();
    }

    public override void Update()
    {
        base.Update();

        // The closed callback runs only after the menu has removed itself, on the update where
        // closing completes.
        if (!Closed)
            return;
        RemoveSelf();
        closed?.Invoke();
    }

    // The trial name beside its skull, centered as a unit.
    private class TitleItem : TextMenu.Item
    {
        public TitleItem(Trial trial)
        {
            Trial = trial;
        }

        private readonly Trial Trial;

        private MTexture Skull => GFX.Gui[Trial.SkullTexture];

        public override float Height() => TitleHeight;
        /// <summary>
        /// This is the full skull, gap and scaled name width, so Render can centre them as one.
        /// Example: skull 64, gap 16 and name 300 × 1.2 = 360 give 440. In a 1000-wide container
        /// the unit starts 280 in.
        /// </summary>
        public override float LeftWidth() =>
            Skull.Width + IconGap + ActiveFont.Measure(Trial.Name).X * TitleScale;

        public override void Render(Vector2 position, bool highlighted)
        {
            float alpha = Container.Alpha;
            float left = position.X + (Container.Width - LeftWidth()) / 2f;

            Skull.DrawCentered(
                new Vector2(left + Skull.Width / 2f, position.Y),
                Color.White * alpha);

            var namePos = new Vector2(left + Skull.Width + IconGap, position.Y);
            TextOutline.Draw(Trial.Name, namePos, new Vector2(0f, 0.5f), TitleScale,
                Color.White * alpha);
        }
    }

    // The status line: PB time, then rank.
    private class PbItem : TextMenu.Item
    {
        public PbItem(TrialRecord record, ServerRecord serverRecord)
        {
            label = Dialog.Clean("climbtrials_time_pb") + ":";
            time = TimeText.Format(record.BestTicks);
            // With no server record the rank is empty. RankWidth is then zero, so the line stays
            // centred with no trailing gap.
            rankText = serverRecord is { } server
                ? server.Rank?.ToString(Standings.RankFormat) ?? "" : "";
        }

        private readonly string label;
        private readonly string rankText;
        private readonly string time;

        // The HUD time style at the PB's size.
        private static TimeStyle Style => TimeText.Hud.At(PbScale);

        private float LabelWidth => ActiveFont.Measure(label).X * PbScale;
        private float RankWidth => rankText.Length == 0
            ? 0f
            : LabelGap + ActiveFont.Measure(rankText).X * PbScale;

        public override float Height() => PbHeight;
        public override float LeftWidth() =>
            LabelWidth + IconGap + TimeText.Width(time, Style) + RankWidth;

        public override void Render(Vector2 position, bool highlighted)
        {
            float alpha = Container.Alpha;
            float left = position.X + (Container.Width - LeftWidth()) / 2f;

            TextOutline.Draw(label, new Vector2(left, position.Y), new Vector2(0f, 0.5f),
                PbScale, Color.White * alpha);

            float x = left + LabelWidth + IconGap;
            // Offset by half the time's height to line up vertically with the label.
            TimeText.Draw(new Vector2(x, position.Y + TimeText.Height(Style) / 2f),
                time, Style, Color.White * alpha);

            if (rankText.Length == 0)
                return;
            // The same widths LeftWidth sums, so the drawn line matches the width used for
            // centring.
            x += TimeText.Width(time, Style) + LabelGap;
            TextOutline.Draw(rankText, new Vector2(x, position.Y), new Vector2(0f, 0.5f),
                PbScale, Color.White * alpha);
        }
    }

    // When the PB was set, dim beneath the PB line.
    private class DateItem : TextMenu.Item
    {
        private readonly string text;

        public DateItem(TrialRecord record)
        {
            text = Dialog.Clean("climbtrials_replay_played_date")
                + " " + TimeText.FormatDate(record.AchievedAtUtc);
        }

        public override float Height() => DateHeight;
        public override float LeftWidth() => ActiveFont.Measure(text).X * DateScale;

        public override void Render(Vector2 position, bool highlighted)
        {
            float left = position.X + (Container.Width - LeftWidth()) / 2f;
            TextOutline.DrawDim(text, new Vector2(left, position.Y),
                new Vector2(0f, 0.5f), DateScale, Container.Alpha);
        }
    }
}
