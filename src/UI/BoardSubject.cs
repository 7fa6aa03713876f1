using System;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Online;
using Celeste.Mod.ClimbTrials.Runs;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.UI;

/// <summary>The leaderboard body a surface can show: a trial's own standings, or the campaign-wide totals (<see cref="ForCampaign"/>).
/// Every caller of <see cref="LeaderboardView"/> passes one, so adding a surface that shows boards is exactly one of these.</summary>
public abstract class BoardSubject
{
    public abstract string Id { get; }
    public abstract string Name { get; }
    public abstract MTexture Skull { get; }
    /// <summary>The other boards in this subject's set, itself included, in display order.</summary>
    public abstract IReadOnlyList<BoardSubject> Siblings { get; }

    public abstract void Fetch(int chunk, Action<ServerResult<Board>> onDone);
    public abstract bool IsChunkCached(int chunk);

    /// <summary>The campaign this board belongs to, or <c>null</c> when there is none.</summary>
    public abstract Campaign Campaign { get; }

    /// <summary>The medal a board entry reached, by the same rule the trial's and the campaign's own records apply: a prize is only taken by playing well,
    /// and on the campaign's boards each sibling is judged by its own bar — a total's for the totals, a standalone trial's on its own.</summary>
    protected abstract Medal MedalOf(BoardRow row);

    /// <summary>The trial this board is of, or <c>null</c> when it isn't one.</summary>
    public virtual Trial Trial => null;

    public EventCampaign Event => Events.Of(Campaign);

    /// <summary>The medal to show on <paramref name="row"/>'s entry, under <paramref name="mode"/>. Most sorts omit medals outright; sorting by time is the one
    /// sort that shows them, and only that one.</summary>
    public Medal ShownMedal(BoardRow row, BoardMode mode) => mode is BoardMode.FullTimes ? MedalOf(row) : Medal.None;

    /// <summary>The time <paramref name="row"/>'s entry shows: its time, or a blank one where the board holds it back.</summary>
    public string TimeLine(BoardRow row, BoardMode mode) => row.Ticks is { } ticks ? TimeText.Format(ticks) : "0:00.000";

    public static BoardSubject ForTrial(Trial trial) => new TrialSubject(trial);
    /// <summary>Like <see cref="ForTrial"/>, but only that trial's own results: no campaign around it, so the tab row goes.</summary>
    public static BoardSubject ForTrialAlone(Trial trial) => new TrialSubject(trial, alone: true);
    public static BoardSubject ForCampaign(Campaign campaign) => new CampaignSubject(campaign);

    private sealed class TrialSubject(Trial trial, bool alone = false) : BoardSubject
    {
        public override string Id => trial.Id;
        public override string Name => trial.Name;
        public override MTexture Skull => GFX.Gui[trial.SkullTexture];
        public override Trial Trial => trial;
        public override Campaign Campaign => Campaigns.CampaignOf(trial);
        public override IReadOnlyList<BoardSubject> Siblings =>
            alone || Campaign is not { } campaign ? [this] : [.. campaign.Trials.Select(ForTrial)];
        public override void Fetch(int chunk, Action<ServerResult<Board>> onDone) => Standings.FetchTrialBoard(trial, chunk, onDone);
        public override bool IsChunkCached(int chunk) => Standings.IsTrialChunkCached(trial, chunk);

        /// <summary>
        /// A row with no time gets no medal. The player's own best goes in as the second argument;
        /// with no local record, long.MaxValue takes its place, the slowest possible time.
        /// </summary>
        protected override Medal MedalOf(BoardRow row) =>
            row.Ticks is { } ticks ? GoalTimes.HideUnreachedGrandmaster(trial.Goals.MedalReached(ticks),
                trial.Goals.MedalReached(TrialRecords.Get(trial.Id)?.BestTicks ?? long.MaxValue)) : Medal.None;
    }

    private sealed class CampaignSubject(Campaign campaign) : BoardSubject
    {
        public override string Id => campaign.Id;
        public override string Name => campaign.Name;
        /// <summary>
        /// Campaign boards have no skull, so callers must handle a null texture.
        /// </summary>
        public override MTexture Skull => null;
        public override Campaign Campaign => campaign;
        public override IReadOnlyList<BoardSubject> Siblings =>
            [.. (Campaigns.IsEvent(campaign) ? Events.Ordered() : Campaigns.All).Select(ForCampaign)];
        public override void Fetch(int chunk, Action<ServerResult<Board>> onDone) => Standings.FetchCampaignBoard(campaign, chunk, onDone);
        public override bool IsChunkCached(int chunk) => Standings.IsCampaignChunkCached(campaign, chunk);
        /// <summary>
        /// A row without a medal counts as Medal.None; the player's own campaign total medal goes
        /// in as the second argument.
        /// </summary>
        protected override Medal MedalOf(BoardRow row) => GoalTimes.HideUnreachedGrandmaster(row.Medal ?? Medal.None, TrialRecords.Totals(campaign).Medal);
    }
}
