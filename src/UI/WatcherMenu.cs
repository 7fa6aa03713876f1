using System;
using Microsoft.Xna.Framework;
using Celeste.Mod.Core;
using Celeste.Mod.ClimbTrials.Online;
using Celeste.Mod.ClimbTrials.Runs;
using Celeste.Mod.ClimbTrials.UI;
using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

// Shown while a replay plays, in place of the pause menu.
public class WatcherMenu : MenuOnTop
{
    private const float HighlightInterval = .1f;

    private readonly DimButton leaderboard;
    private readonly Action resume;
    private float highlightTime;
    private bool updatedOnce;

    public WatcherMenu(Action resume, Action modOptions, Action play, Action race,
        Action board, Action leave) : base(true)
    {
        this.resume = resume;

        // Drawn as focused without taking focus itself.
        Focused = false;
        RenderAsFocused = true;

        Add(new Button(Dialog.Clean("climbtrials_watcher_resume")).Pressed(resume));
        Add(new Button(Dialog.Clean("menu_pause_modoptions")).Pressed(modOptions));
        Add(new Button(Dialog.Clean("climbtrials_play_trial")).Pressed(play));
        Add(new Button(Dialog.Clean("climbtrials_race_this_ghost")).Pressed(race));
        // Disabled in offline mode; Render shows the reason while it is selected.
        Add(leaderboard = new DimButton(Dialog.Clean("climbtrials_trials_leaderboard"),
            () => !ClimbTrialsModule.Settings.OfflineMode, board));
        Add(new Button(Dialog.Clean("climbtrials_return_to_trials")).Pressed(leave));
    }

    public float RowsAlpha = 1f;

    // Set while another menu covers this one, so only that one reads the keys.
    public bool Covered;

    public override void Update()
    {
        // Keys are read from the second update on, so the press that opened the
        // watcher doesn't resume at once.
        if (updatedOnce && !Closing && !Covered)
            ReadKeys(MenuKeys.Watcher, resume);
        updatedOnce = true;

        base.Update();

        highlightTime += Engine.RawDeltaTime;
        // Switches colour every 0.1 s, so the highlight flashes five times a second. With text
        // highlight off it holds the first colour.
        bool lit = (int) (highlightTime / HighlightInterval) % 2 == 1;
        HighlightColor = lit && CoreModule.Settings.AllowTextHighlight
            ? HighlightColorB : HighlightColorA;

        if (Closed)
            RemoveSelf();
    }

    public override void Render()
    {
        float alpha = Alpha;
        // RowsAlpha scales the whole menu for this draw only. Alpha is put back afterwards so the
        // next frame doesn't compound it.
        Alpha = alpha * RowsAlpha;
        base.Render();
        // A disabled leaderboard row says why while it is selected.
        if (Current == leaderboard && ClimbTrialsModule.Settings.OfflineMode)
            DrawReason(Dialog.Clean("climbtrials_offline_mode"));
        Alpha = alpha;
    }
}
