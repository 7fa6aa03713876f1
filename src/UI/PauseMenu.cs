/*
 * Rewrites the pause menu while a climb trial run is active. The vanilla restart and return rows
 * are swapped for trial versions, and a race row and a leaderboard row are inserted above the
 * return row. Rows are then locked depending on whether inputs are replaying, a run is replaying
 * or the attempt is finished. Each inserted row is stored with its kind in a shared dictionary,
 * which FindOwnRowKind reads back. Load subscribes both handlers and Unload removes them. For a
 * quick-reset pause, the work is deferred to end of frame, and that menu's continue row is swapped
 * for a trial restart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Replays;
using Celeste.Mod.ClimbTrials.Runs;
using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

//  replace pause menu options with custom ones like resetting inside climb trials verses doing it normally
public static class PauseMenu
{
    public static void Load()
    {
        Everest.Events.Level.OnCreatePauseMenuButtons += OnCreatePauseMenuButtons;
        Everest.Events.Level.OnPause += OnPause;
    }

    public static void Unload()
    {
        Everest.Events.Level.OnCreatePauseMenuButtons -= OnCreatePauseMenuButtons;
        Everest.Events.Level.OnPause -= OnPause;
    }

    /// <summary>
    /// Maps rows built by the latest run-time menu to their kind; quick-reset rows are never added.
    /// </summary>
    private static readonly Dictionary<TextMenu.Item, PauseRowKind> ownRows = new();

    private static void OnCreatePauseMenuButtons(Level level, TextMenu menu, bool minimal)
    {
        if (RunManager.Run == null)
        {
            return; // not playing trials
        }

        // Clearing drops rows from an earlier menu, so items from a closed menu no longer map to a
        // kind.
        ownRows.Clear();

        TextMenu.Item restart = new TextMenu.Button(Dialog.Clean("climbtrials_pause_restart"))
            .Pressed(RestartTrial);
        TextMenu.Item returnToTrials = new TextMenu.Button(Dialog.Clean("climbtrials_return_to_trials"))
            .Pressed(RunManager.LeaveToTrials);

        int restartIndex = Replace(menu, "menu_pause_restartarea", restart);
        // When no vanilla return row exists, the trial return row goes right after restart; if
        // restart was also missing, restartIndex is -1 and the row lands at index 0.
        if (Replace(menu, "menu_pause_return", returnToTrials) < 0)
        {
            menu.Insert(restartIndex + 1, returnToTrials);
        }

        ownRows[restart] = PauseRowKind.RestartTrial;
        ownRows[returnToTrials] = PauseRowKind.ReturnToTrials;

        TextMenu.Item race = BuildRaceRow();
        // Inserting at the return row's index pushes it down, so race sits directly above it.
        menu.Insert(menu.Items.IndexOf(returnToTrials), race);
        ownRows[race] = PauseRowKind.Race;

        // The index is read after race was inserted, so the bottom reads race, leaderboard, return
        // to trials.
        DimButton leaderboard = AddLeaderboardRow(level, menu, menu.Items.IndexOf(returnToTrials));
        ownRows[leaderboard] = PauseRowKind.Leaderboard;
        // locks when certain situations apply
        if (Replayer.IsReplayingInputs)
        {
            // During input replay, every button except resume, retry and skip cutscene is locked,
            // the trial's own rows included, since matching is by label.
            LockRowsExcept(menu,
                Dialog.Clean("menu_pause_resume"),
                Dialog.Clean("menu_pause_retry"),
                Dialog.Clean("menu_pause_skip_cutscene"));
        }
        else if (RunManager.Replaying)
        {
            // While a run replays, only resume and return to trials stay usable.
            LockRowsExcept(menu,
                Dialog.Clean("menu_pause_resume"),
                Dialog.Clean("climbtrials_return_to_trials")
            );
        }
        else if (RunManager.Attempt.State == AttemptState.Finished)
        {
            // A finished attempt only loses retry, and only if that row exists.
            TextMenu.Button retryButton = Find(menu, "menu_pause_retry");
            if (retryButton != null) LockRow(retryButton);
        }
    }

    /// <summary>
    /// Null for any row not built by the latest run-time menu.
    /// </summary>
    public static PauseRowKind? FindOwnRowKind(TextMenu.Item item) =>
        ownRows.TryGetValue(item, out PauseRowKind kind) ? kind : null;
    
    /// <summary>
    /// The race label is chosen from RunManager.Racing at call time, matching the row BuildRaceRow
    /// picks; unknown kinds give an empty string.
    /// </summary>
    public static string LabelOf(PauseRowKind kind) => kind switch
    {
        PauseRowKind.RestartTrial => Dialog.Clean("climbtrials_pause_restart"),
        PauseRowKind.ReturnToTrials => Dialog.Clean("climbtrials_return_to_trials"),
        PauseRowKind.Race => Dialog.Clean(RunManager.Racing ? "climbtrials_pause_race_off" : "climbtrials_race_pb_ghost"),
        PauseRowKind.Leaderboard => Dialog.Clean("climbtrials_trials_leaderboard"),
        _ => "",
    };

    /// <summary>
    /// Labels are compared as displayed text, so exempt entries must already be passed through
    /// Dialog.Clean.
    /// </summary>
    private static void LockRowsExcept(TextMenu menu, params string[] exemptLabels)
    {
        // disables options that are not applicable in the specific situation
        foreach (TextMenu.Button button in menu.Items.OfType<TextMenu.Button>().Where(r => !exemptLabels.Contains(r.Label)))
        {
            LockRow(button);
        }
    }

    /// <summary>
    /// Clearing OnPressed makes the row do nothing; during input replay the row is not disabled, so
    /// it looks normal but stays inert.
    /// </summary>
    private static void LockRow(TextMenu.Button button)
    {
        button.OnPressed = null;
        // while inputs are replaying, the row is not dimmed
        if (!Replayer.IsReplayingInputs)
        {
            button.Disabled = true;
        }
    }

    /// <summary>
    /// Matches on the localized label, returning the first such button or null.
    /// </summary>
    private static TextMenu.Button Find(TextMenu menu, string vanillaKey)
    {
        string label = Dialog.Clean(vanillaKey);
        return menu.Items.OfType<TextMenu.Button>().FirstOrDefault(button => button.Label == label);
    }

    /// <summary>
    /// Puts the replacement at the vanilla row's position and returns that index, or returns -1 and
    /// changes nothing when the vanilla row is absent.
    /// </summary>
    private static int Replace(TextMenu menu, string vanillaKey, TextMenu.Item replacement)
    {
        TextMenu.Button vanilla = Find(menu, vanillaKey);
        if (vanilla == null) return -1;

        int index = menu.Items.IndexOf(vanilla);
        menu.Remove(vanilla);
        menu.Insert(index, replacement);
        return index;
    }

    /// <summary>
    /// Restarts the current run; the quick-reset continue row also calls this.
    /// </summary>
    public static void RestartTrial()
    {
        RunManager.StartRun(RunManager.Run, true);
    }

    /// <summary>
    /// When offline mode is on, the row is built with online false and gets the offline-mode
    /// description.
    /// </summary>
    private static DimButton AddLeaderboardRow(Level level, TextMenu menu, int index)
    {
        bool online = !ClimbTrialsModule.Settings.OfflineMode;
        var row = new DimButton(Dialog.Clean("climbtrials_trials_leaderboard"), online,
            () => LevelBoard.OpenFromPause(level, menu));
        menu.Insert(index, row);

        if (!online)
        {
            row.AddDescription(menu, Dialog.Clean("climbtrials_offline_mode"));
        }

        return row;
    }

    /// <summary>
    /// While racing, the row starts the trial without a ghost; otherwise it races the stored
    /// personal best.
    /// </summary>
    private static TextMenu.Button BuildRaceRow()
    {
        if (RunManager.Racing)
        {
            var off = new TextMenu.Button(Dialog.Clean("climbtrials_pause_race_off"));
            off.Pressed(RaceWithoutGhost);
            return off;
        }

        var on = new TextMenu.Button(Dialog.Clean("climbtrials_race_pb_ghost"));
        on.Pressed(RaceAgainstPb);
        // With no stored replay for this trial, the confirm sound is removed, but a press still
        // runs RaceAgainstPb.
        if (!ReplayStore.Exists(RunManager.Trial.Id))
        {
            on.ConfirmSfx = null;
        }

        return on;
    }

    private static void RaceAgainstPb()
    {
        Trial trial = RunManager.Trial;
        // If loading fails, the note is shown when there is one; a null note means nothing
        // happens.
        if (ReplayStore.TryLoadPb(trial, out Replay pb, out string note))
        {
            RunManager.StartRace(trial, pb);
        }
        else if (note != null)
        {
            RunManager.ShowText(note, true);
        }
    }

    private static void RaceWithoutGhost() => RunManager.StartTrial(RunManager.Trial);

    // quick reset menu: its continue row restarts the trial
    private static void OnPause(Level level, int startIndex, bool minimal, bool quickReset)
    {
        // Only quick-reset pauses during a run are changed.
        if (!quickReset || RunManager.Run == null) return;

        // The menu is looked up at end of frame; if no TextMenu or continue row is found then, the
        // menu is left as is.
        level.OnEndOfFrame += () =>
        {
            var menu = level.Entities.FindFirst<TextMenu>();
            if (menu == null) return;

            var header = menu.Items.OfType<TextMenu.Header>().FirstOrDefault();
            if (header != null) header.Title = Dialog.Clean("climbtrials_restart_title");

            var continueButton = menu.Items.OfType<TextMenu.Button>().FirstOrDefault(b =>
                b.Label == Dialog.Clean("menu_restart_continue"));
            if (continueButton == null) return;

            int index = menu.Items.IndexOf(continueButton);
            menu.Remove(continueButton);

            // The new row keeps the continue label, but pressing it restarts the trial.
            var restart = new TextMenu.Button(continueButton.Label);
            restart.Pressed(RestartTrial);
            if (Replayer.IsReplayingInputs) LockRow(restart); // no Continue during a ghost
            menu.Insert(index, restart);
        };
    }
}
