using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Celeste;
using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Replays;
using Celeste.Mod.ClimbTrials.Runs;
using Celeste.Mod.ClimbTrials.Replays.Codec;

namespace Celeste.Mod.ClimbTrials.Online;

/// <summary>
/// Takes a finished run and tries to submit it to the server, without
/// disturbing the run that has just finished. Everything here happens in the
/// background, and the screens only look at the state, so being able to play
/// never depends on the network.
/// </summary>
public static class Uploader
{
    // A run that never reached the server is worth several attempts, a second
    // apart. Any answer from the server is taken as final.
    private const int Tries = 3;
    private const int RetryDelayMs = 1000;
    private const string LogTag = "ClimbTrials/Upload";

    /// <summary>
    /// The state of the last upload made for this trial, or null if there is
    /// none. Uploads are kept while the process runs.
    /// </summary>
    public static Upload UploadFor(string trialId) =>
        uploads.GetValueOrDefault(trialId);

    /// <summary>
    /// Forgets the uploads that were refused for the hub's reasons: an event
    /// that closed, one the player is not invited to, or one that has gone.
    /// The answer for those runs could have changed. Other failures are kept.
    /// </summary>
    public static void ForgetRefusals()
    {
        // The list is a copy, so entries can be removed from the dictionary while it is walked.
        // Removing during a direct enumeration would throw.
        foreach (var (trialId, upload) in uploads.ToList())
            if (upload.Refusal != SubmitRefusal.None)
                uploads.Remove(trialId);
    }

    /// <summary>
    /// Starts the upload of a finished run. It sends the replay when there is
    /// one, and otherwise only the time of the trial's record.
    /// <paramref name="report"/> is called back with the state of the upload
    /// each time it changes.
    /// </summary>
    public static void Start(Trial trial, Replay? replay, Action<Upload> report)
    {
        // The first upload for a trial gets version 1, because a missing entry reads as 0. The
        // counter moves on even when this upload fails before sending, so an earlier one still
        // waiting on the server can no longer report.
        var version = versions.GetValueOrDefault(trial.Id) + 1;
        versions[trial.Id] = version;

        // The replay is checked before anything else, so that a bad copy is
        // not sent only to be refused.
        byte[]? replayBytes = null;
        TimeSubmission? timeSubmission = null;
        if (replay is not null)
        {
            var result = ReplayValidator.Check(replay, trial);
            if (!result.Passes)
            {
                StoreAndReport(trial.Id, new Upload(
                    UploadState.Failed, null, result.Describe()), report);
                return;
            }
            replayBytes = EncodeToSubmit(replay, trial.Id);
        }
        else
        {
            // A run without a replay still goes up as its time alone, if there
            // is a record of it.
            var record = TrialRecords.Get(trial.Id);
            if (record is not null)
                timeSubmission = BuildTimeSubmission(trial, record);
        }

        // At most one of the two is set here. The replay path never builds a time, and the time
        // path runs only without a replay.
        if (replayBytes is null && timeSubmission is null)
        {
            // Either the replay would not encode, or there is no record to send
            // as a time. There is nothing to send, and saying so is better than
            // a screen that keeps waiting.
            var message = Dialog.Clean("climbtrials_submit_failed");
            StoreAndReport(trial.Id, new Upload(UploadState.Failed, null, message), report);
            return;
        }

        // Submitting is stored and reported before the request goes out, so a screen that asks
        // straight after sees the wait.
        StoreAndReport(trial.Id, new Upload(UploadState.Submitting), report);
        TryToPublish(trial.Id, replayBytes, timeSubmission, 1, version, report);
    }

    private static byte[]? EncodeToSubmit(Replay replay, string trialId)
    {
        try
        {
            return replay.ToBytes();
        }
        catch (StartingValuesException e)
        {
            // There is nothing to send. The caller reports the failure.
            Logger.Error(LogTag, $"could not encode the replay of '{trialId}' to submit: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// The time a record is sent as. It holds the record's best ticks, the
    /// moment the record was achieved in UTC ticks, and the hash of the
    /// trial's definition.
    /// </summary>
    private static TimeSubmission BuildTimeSubmission(Trial trial, TrialRecord record)
    {
        var achievedAtUtc = record.AchievedAtUtc;
        // A Local time is converted so that the ticks count in UTC. Any other kind is sent as it
        // stands.
        if (achievedAtUtc.Kind == DateTimeKind.Local)
            achievedAtUtc = achievedAtUtc.ToUniversalTime();
        // Ticks go as a decimal string and the hash as lowercase hex, so hash bytes 0xAB, 0x01
        // become "ab01".
        return new TimeSubmission(
            record.BestTicks,
            achievedAtUtc.Ticks.ToString(),
            Convert.ToHexString(trial.DefinitionHash).ToLowerInvariant());
    }

    /// <summary>
    /// The line to show about an upload, and whether it reports a problem.
    /// </summary>
    public static (string Message, bool IsProblem) Describe(Upload upload) => upload.State switch
    {
        UploadState.Submitting => (Dialog.Clean("climbtrials_submitting"), false),
        UploadState.Accepted => (Dialog.Clean("climbtrials_submitted"), false),
        // Anything else is a failure, shown with its own message.
        _ => (upload.Message!, true),
    };

    private static void StoreAndReport(string trialId, Upload upload, Action<Upload> report)
    {
        uploads[trialId] = upload;
        report(upload);
    }

    private static void TryToPublish(
        string trialId, byte[]? replayBytes, TimeSubmission? timeSubmission, int attempt, int version,
        Action<Upload> report)
    {
        // Start has always set this trial's version before any answer can arrive. The answer is
        // compared with the version captured here, which retries pass on unchanged.
        Action<ServerResult<SubmissionAnswer>> handle = result =>
        {
            // A newer upload has been started since this one, and only the
            // latest one gets to report.
            if (versions[trialId] != version)
                return;

            if (result.Ok)
            {
                // The run is up. The standings are replaced with the ones the
                // answer carries, and the run's rank is reported.
                Standings.SubmissionsPaused = false;
                Standings.Replace(result.Value);
                StoreAndReport(
                    trialId, new Upload(UploadState.Accepted, result.Value.Standing?.Rank), report);
                return;
            }

            // Getting no answer at all is tried again a little later. The other
            // errors are answers from the server, so they are not retried.
            if (result.Error == ServerError.Offline && attempt < Tries)
            {
                // The delay's continuation runs off the main thread, so the retry is scheduled
                // back onto it. With three tries, a run that gets no answer is sent at most three
                // times, each retry a second after the answer before it.
                _ = Task.Delay(RetryDelayMs).ContinueWith(_ => MainThreadHelper.Schedule(() =>
                    TryToPublish(trialId, replayBytes, timeSubmission, attempt + 1, version, report)));
                return;
            }

            // Only a later accepted upload clears this flag.
            if (result.Error == ServerError.SubmissionsPaused)
            {
                // The server says that submissions are paused.
                Standings.SubmissionsPaused = true;
            }

            // A refusal because the event is closed, the player is not invited,
            // or the event has gone is about the hub rather than the run: this
            // player's copy of the hub is out of date, so it is marked stale.
            var refusal = RefusalOf(result.Error, trialId);
            if (refusal != SubmitRefusal.None)
                Standings.MarkHubStale();

            // The message is the refusal's notice when there is a refusal, and
            // the server's answer otherwise.
            var message = refusal != SubmitRefusal.None
                ? RefusalNotice(refusal)
                : MessageFor(result);
            // The refusal is stored with the upload so that ForgetRefusals can find it.
            StoreAndReport(trialId, new Upload(UploadState.Failed, null, message, refusal), report);
        };

        // A time is sent only when there is no replay, so replayBytes is set on the other branch.
        if (timeSubmission is not null)
            ServerClient.SubmitTime(trialId, timeSubmission, handle);
        else
            ServerClient.Submit(trialId, replayBytes!, handle);
    }

    /// <summary>
    /// The refusal an error stands for when the error is about the hub rather
    /// than the run. This tells the kinds of refusal apart without looking at
    /// their wording.
    /// </summary>
    private static SubmitRefusal RefusalOf(ServerError error, string trialId) => error switch
    {
        ServerError.EventClosed => SubmitRefusal.EventClosed,
        ServerError.NotInvited => SubmitRefusal.NotInvited,

        // The server does not know the trial, but this copy of the hub still
        // has it in an event, so that event has gone.
        ServerError.NotFound when Events.Of(Campaigns.FindTrial(trialId)) is not null
            => SubmitRefusal.EventGone,

        _ => SubmitRefusal.None,
    };

    /// <summary>
    /// A rejection with no message from the server falls through to the general failure text.
    /// </summary>
    private static string MessageFor(ServerResult<SubmissionAnswer> result) => result.Error switch
    {
        // The server's own words are the best there are for a refusal: it is
        // about this run, and this run alone.
        ServerError.Rejected when result.Message is not null => result.Message,
        ServerError.UpdateRequired => Dialog.Clean("climbtrials_update_required"),
        ServerError.Banned or ServerError.Refused => Dialog.Clean("climbtrials_submit_banned"),
        ServerError.SubmissionsPaused => NotSubmitted(Dialog.Clean("climbtrials_submit_paused")),
        _ => Dialog.Clean("climbtrials_submit_failed"),
    };

    /// <summary>
    /// The reason for a refusal that came from this player's copy of the hub
    /// being out of date.
    ///
    /// Null for any other refusal, because the text the server sent is the
    /// right one for those.
    /// </summary>
    public static string? RefusalReason(SubmitRefusal refusal) => refusal switch
    {
        SubmitRefusal.EventClosed => Dialog.Clean("climbtrials_submit_event_closed"),
        SubmitRefusal.NotInvited => Dialog.Clean("climbtrials_submit_not_invited"),
        SubmitRefusal.EventGone => Dialog.Clean("climbtrials_event_gone"),
        SubmitRefusal.EventNotOpen => Dialog.Clean("climbtrials_submit_event_not_open"),
        _ => null,
    };

    /// <summary>The full notice line for such a refusal.</summary>
    public static string RefusalNotice(SubmitRefusal refusal) =>
        NotSubmitted(RefusalReason(refusal)!);

    /// <summary>
    /// This is a plain replacement rather than string.Format, so any braces in the reason stay as
    /// they are.
    /// </summary>
    private static string NotSubmitted(string reason) =>
        Dialog.Get("climbtrials_notice_not_submitted").Replace("{0}", reason);

    // The last upload made for each trial, kept for the length of the session.
    private static readonly Dictionary<string, Upload> uploads = new();

    // A counter per trial, to tell the last upload apart from earlier ones,
    // whatever order they finish in.
    private static readonly Dictionary<string, int> versions = new();
}
