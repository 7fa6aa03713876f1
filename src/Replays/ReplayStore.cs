using System;
using System.Collections.Generic;
using System.IO;
using Celeste.Mod.ClimbTrials.Content;

namespace Celeste.Mod.ClimbTrials.Replays;

/// <summary>
/// The replays saved for your personal bests in the ClimbTrials folder, one file per trial, named for the trial id.
/// </summary>
public static class ReplayStore
{
    /// <summary>
    /// Tag for every log line this store writes.
    /// </summary>
    private const string LogTag = "ClimbTrials/Replay";

    /// <summary>The folder the replay files are saved in, inside the Celeste save folder.</summary>
    public static string Folder => Path.Combine(UserIO.GetSaveFilePath(), "ClimbTrials");

    /// <summary>The ids of the trials that have a replay file, read from the folder the first time and kept.</summary>
    private static HashSet<string> trialsWithReplayFile;

    /// <summary>
    /// The trial id is used as the file name as it stands, and Refresh reads ids back from file
    /// names, so an id must be usable as a file name.
    /// </summary>
    private static string PathFor(string trialId) => Path.Combine(Folder, trialId + ".ctreplay");

    /// <summary>Reads the replay files in the folder again.</summary>
    public static void Refresh()
    {
        // Ids that differ only in case count as one trial here. The set is built anew, so entries
        // for files removed outside the game are dropped.
        trialsWithReplayFile = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(Folder))
            return;

        foreach (var file in Directory.GetFiles(Folder, "*.ctreplay"))
            trialsWithReplayFile.Add(Path.GetFileNameWithoutExtension(file));
    }

    private static HashSet<string> TrialsWithReplayFile
    {
        get
        {
            // Read from the folder on first use only. After that only Save, Delete and
            // DeleteOutdatedReplays change it, so files added from outside appear only after a
            // Refresh.
            if (trialsWithReplayFile == null)
                Refresh();
            return trialsWithReplayFile;
        }
    }

    /// <summary>Whether the player has a personal-best replay of a trial that could be opened, without opening it.</summary>
    public static bool Exists(string trialId) => TrialsWithReplayFile.Contains(trialId);

    /// <summary>Saves a personal-best replay for its trial, keeping the old file when it cannot be encoded.</summary>
    public static void Save(Replay replay)
    {
        byte[] bytes;
        try
        {
            // Encoded before anything is written, so a replay that cannot be encoded leaves the
            // old file whole. Only StartingValuesException is caught here; other errors reach the
            // caller.
            bytes = replay.ToBytes();
        }
        catch (Codec.StartingValuesException ex)
        {
            Logger.Error(LogTag, "did not save the replay for '" + replay.TrialId + "', the old file stays: " + ex.Message);
            return;
        }

        Directory.CreateDirectory(Folder);
        File.WriteAllBytes(PathFor(replay.TrialId), bytes);
        // Listed only after the write returns, so a write that throws leaves the set as it was.
        TrialsWithReplayFile.Add(replay.TrialId);
    }

    /// <summary>
    /// Opens the saved personal best of a trial that the player holds, or makes the menu noise of a button that does
    /// nothing when there is no replay of the trial. The failure notice is the one the load reports.
    /// </summary>
    public static bool TryLoadPb(Trial trial, out Replay replay, out string failureNotice)
    {
        replay = null;
        failureNotice = null;
        if (!Exists(trial.Id))
        {
            // No file is listed: failureNotice stays null and nothing is deleted.
            global::Celeste.Audio.Play(SFX.ui_main_button_invalid);
            return false;
        }

        return TryLoad(trial, out replay, out failureNotice);
    }

    /// <summary>
    /// Opens a replay for a menu to play and reports why it could not: a file that is missing, does not decode or no
    /// longer fits the trial is deleted, a file that could not be read is kept.
    /// </summary>
    public static bool TryLoad(Trial trial, out Replay replay, out string failureNotice)
    {
        replay = null;
        var trialId = trial.Id;

        var path = PathFor(trialId);
        if (!File.Exists(path))
        {
            failureNotice = Dialog.Clean("climbtrials_replay_deleted");
            // The set listed a file that is gone; Delete drops the stale entry.
            Delete(trialId);

            return false;
        }

        try
        {
            var bytes = File.ReadAllBytes(path);
            replay = Replay.FromBytes(bytes);

            // A replay of a trial whose definition has changed can no longer be followed.
            if (!replay.MatchesTrialHash(trial.AcceptedTrialHashes))
            {
                replay = null;
                failureNotice = Dialog.Clean("climbtrials_replay_deleted_trial_changed");
                Logger.Info(LogTag, $"deleting replay for '{trialId}', the trial has changed");
                Delete(trialId);

                return false;
            }

            replay.IsOwn = true;
            replay.IsPersonalBest = true;
            failureNotice = null;
            return true;
        }
        catch (InvalidDataException ex)
        {
            // A file that does not decode is deleted along with its entry.
            replay = null;
            failureNotice = Dialog.Clean("climbtrials_replay_deleted");
            Logger.Warn(LogTag, $"deleting unreadable replay for '{trialId}': {ex.Message}");
            Delete(trialId);

            return false;
        }
        catch (Exception ex)
        {
            // Any other failure, such as an I/O error, keeps the file and its entry. This catch
            // must come after the InvalidDataException one.
            replay = null;
            failureNotice = Dialog.Clean("climbtrials_replay_kept_unreadable");
            Logger.Error(LogTag, $"kept replay for '{trialId}' that could not be read: {ex.GetType().Name}: {ex.Message}");

            return false;
        }
    }

    /// <summary>Deletes the replay file of a trial and drops it from the list; false when there was neither.</summary>
    public static bool Delete(string trialId)
    {
        var found = false;
        if (File.Exists(PathFor(trialId)))
        {
            File.Delete(PathFor(trialId));
            found = true;
        }

        if (TrialsWithReplayFile.Remove(trialId))
            found = true;

        if (!found)
            return false;

        Logger.Info(LogTag, $"deleted replay for '{trialId}'");
        return true;
    }

    /// <summary>Deletes the replay files in the folder that were saved in an older format.</summary>
    public static void DeleteOutdatedReplays()
    {
        if (!Directory.Exists(Folder))
            return;

        var deleted = 0;
        try
        {
            // One failing file ends the loop. Files deleted before it stay counted, and the set is
            // still refreshed below.
            foreach (var file in Directory.GetFiles(Folder, "*.ctreplay"))
            {
                if (IsOlderFormat(file))
                {
                    File.Delete(file);
                    deleted++;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.Warn(LogTag, "older replay files left for the next start: " + ex.Message);
        }

        // When files were deleted, the cached list is read again from the folder.
        if (deleted == 0)
            return;

        Refresh();
        Logger.Info(LogTag, $"deleted {deleted} replay files of an older format");
    }

    /// <summary>Whether a replay file was saved in a format older than the one this code reads.</summary>
    private static bool IsOlderFormat(string path)
    {
        using var stream = File.OpenRead(path);
        // The first byte is compared as the format. An empty file reads -1, so it counts as older
        // and is deleted.
        return stream.ReadByte() < Replay.FormatVersion;
    }
}
