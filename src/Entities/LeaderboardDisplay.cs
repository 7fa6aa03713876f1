using System;
using System.Collections.Generic;
using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Online;
using Celeste.Mod.ClimbTrials.Runs;
using Celeste.Mod.ClimbTrials.UI;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.Entities;

/// <summary>
/// The run's leaderboard panel. It shows the trial's standings and starts at the top
/// of the run's list. When the goal times are shown, it starts below them instead.
///
/// Each row is drawn into its own buffer. All rows fade together with the box.
/// </summary>
[Tracked(false)]
public class LeaderboardDisplay : Entity
{
	private const float NormalTextScale = 0.4f;
	private const float SubtleTextScale = 0.36f;

	private const float NormalTextAlpha = 0.7f;
	private const float SubtleTextAlpha = 0.4f;

	// Scales the spacing with the text, so "subtle" (a smaller font) doesn't leave each
	// line floating in the same gap the bigger one needs.
	private const float RowHeightPerScale = 64f;

	// The goal-times column ends at GoalListBottom(<see cref="GoalListDisplay.RowCount"/>);
	// this pairs with its +14.
	private const float GapBelowGoals = 12f;

	private const float RankX = 16f;

	// Between the columns that go in a row, so neither hugs the other's ink.
	private const float ColumnGapPerScale = 36f;

	private const float NameMinFit = 0.6f;

	// A little more than a row, so the top three stand apart from the rows further down
	// the board.
	private const float RankGapRelativeHeight = 0.35f;

	// The player's own row.
	private static readonly Color myTimeColor = Calc.HexToColor("fad768");

	private RowSource? builtFrom;

	private float rowHeight;
	private float rankGap;
	private float textScale;
	private float textAlpha;
	private TimeStyle timeStyle;
	private float widest;
	private float nameX;

	// The chapter's dark colour, drawn at half alpha.
	private readonly Color boxColor = Colors.ForChapter(RunManager.Run!.Area).Dark;

	private readonly List<FadeBuffer> layers = new();
	private List<Row> rows = new();

	private float rowsTop = RunHudLayout.ListY;
	private float duck = 1f;

	public LeaderboardDisplay()
	{
		// PauseUpdate and TransitionUpdate keep Refresh and the fade running while paused and
		// between rooms.
		Tag = Tags.HUD | Tags.Persistent | Tags.TransitionUpdate | Tags.PauseUpdate;
	}

	private static LeaderboardMode Mode => ClimbTrialsModule.Settings.HudSettings.Leaderboard;

	private static bool Shown => Mode != LeaderboardMode.Off &&
		RunManager.Run != null && RunManager.Trial != null &&
		!RunManager.Replaying && !RunHudLayout.PauseScreenOpen;

	private float BoxBottom => rowsTop + rows.Count * rowHeight + rankGap + RunHudLayout.BoxPaddingBottom;

	public override void Added(Scene scene)
	{
		base.Added(scene);
		// Builds the rows before the first Render.
		Refresh();
	}

	public override void Update()
	{
		base.Update();

		float width = widest + RunHudLayout.BoxPaddingRight;
		duck = RunHudLayout.ApproachDuck(duck, SceneAs<Level>(), width, BoxBottom);

		// Buffers hide with the panel. Render also returns early, but the buffers would otherwise
		// draw on their own.
		foreach (FadeBuffer layer in layers) layer.Visible = Shown;

		Refresh();
	}

	private void Refresh()
	{
		Trial? trial = RunManager.Trial;
		if (trial == null) return;

		TrialStanding? standing = Standings.StandingFor(trial);
		StandingsState state = Standings.MiniBoardState(trial);
		LeaderboardMode mode = Mode;
		// With no record, MaxValue stands for "no best time".
		long best = TrialRecords.Get(trial.Id)?.BestTicks ?? long.MaxValue;

		bool goalsShown = GoalListDisplay.Shown;
		var source = new RowSource(standing, state, mode, best, goalsShown, RunHudLayout.ColumnShift,
			ClimbTrialsModule.Settings.HudSettings.GoalTimes, ClimbTrialsModule.Settings.OfflineMode);
		// Record struct equality compares every field, so rows and buffers are rebuilt only when
		// some input differs. Otherwise Refresh returns here every frame.
		if (builtFrom == source) return;
		builtFrom = source;

		textScale = mode == LeaderboardMode.Subtle ? SubtleTextScale : NormalTextScale;
		textAlpha = mode == LeaderboardMode.Subtle ? SubtleTextAlpha : NormalTextAlpha;
		// Normal gives 0.4 * 64 = 25.6px per row, Subtle 0.36 * 64 = 23.04px. With Normal the rank
		// gap is 25.6 * 0.35 = 8.96px.
		rowHeight = textScale * RowHeightPerScale;
		timeStyle = TimeText.SmallHud.At(textScale);
		rowsTop = RowsTop(trial, best, goalsShown);

		rows = RowsOf(standing, state);
		// rows.Count > 3 only happens when rows came from standing.Window, since message paths
		// return at most one row, so standing is non-null and Window[3] exists here. The gap
		// appears only when the fourth rank skips ahead, e.g. ranks 1, 2, 3, 57. A null rank
		// compares false, so it gives no gap.
		rankGap = rows.Count > 3 && standing!.Window[3].Rank > 4
			? rowHeight * RankGapRelativeHeight : 0f;

		MeasureColumns();
		RebuildLayers();
	}

	// Below the goal-time column while it's drawn, so the two never overlap; the top of
	// the run's own list otherwise.
	private static float RowsTop(Trial trial, long best, bool goalsShown)
	{
		int goals = goalsShown ? GoalListDisplay.RowCount(trial, best) : 0;
		return goals == 0
			? RunHudLayout.ListY
			: RunHudLayout.GoalListBottom(goals) + GapBelowGoals + RunHudLayout.BoxPaddingTop;
	}

	// Offline or with the board unavailable, a single message row. With no standing
	// yet, nothing at all is drawn.
	private static List<Row> RowsOf(TrialStanding? standing, StandingsState state)
	{
		if (ClimbTrialsModule.Settings.OfflineMode)
			return new() { Message("climbtrials_offline_mode") };

		if (state == StandingsState.Offline)
			return new() { Message("climbtrials_board_unavailable") };

		if (standing == null) return new();

		// TrueForAll is true on an empty Window, so an OwnTimeOnly board with no rows also draws
		// nothing.
		bool own = standing.Window.TrueForAll(row => row.Me);
		if (standing.BoardMode == BoardMode.OwnTimeOnly && own) return new();

		// Nobody has a time on this trial yet.
		if (standing.Total == 0) return new() { Message("climbtrials_board_no_times") };

		var rows = new List<Row>();

		foreach (BoardRow row in standing.Window)
		{
			// A row without a rank draws an empty rank cell.
			string rank = row.Rank == null
				? ""
				: RankText.Format(row.Rank.Value);

			Color color = row.Me ? myTimeColor : Color.White;

			rows.Add(new Row(
				rank,
				row.Name,
				row.Ticks == null ? "0:00.000" : TimeText.Format(row.Ticks.Value),
				color,
				NameFit: NameFitFor(row.Name),
				HiddenTime: row.Ticks == null));
		}

		return rows;
	}

	// The scale a name is drawn at so that it fits, down to NameMinFit.
	private static float NameFitFor(string name) => TextFit.FitName("{0}", name, NameMinFit);

	private static Row Message(string key) => new("", "", "",
		Colors.DimText, Message: Dialog.Clean(key));

	// Both columns, so the name never starts where the longest rank ends and every time
	// lands at the same x. A message is measured in place of a rank. It can widen the
	// box but not the rank column.
	private void MeasureColumns()
	{
		float rankWidth = 0;
		float nameWidth = 0;
		float timeWidth = 0;
		widest = 0;
		float gap = textScale * ColumnGapPerScale;

		foreach (Row row in rows)
		{
			float rank = ActiveFont.Measure(row.Message ?? row.Rank).X * textScale;
			widest = Math.Max(widest, RankX + rank);

			if (row.Message == null)
				rankWidth = Math.Max(rankWidth, rank);

			nameWidth = Math.Max(nameWidth, ActiveFont.Measure(row.Name).X * textScale * row.NameFit);
			timeWidth = Math.Max(timeWidth, TimeText.Width(row.Time, timeStyle));
		}

		// With no rank text at all, names start at RankX instead of after an empty column.
		nameX = rankWidth > 0 ? RankX + rankWidth + gap : RankX;
		float timeX = nameX + nameWidth + gap;
		if (timeWidth > 0) widest = Math.Max(widest, timeX + timeWidth);
	}

	// One buffer per row. Each is as wide as the box and a row plus 8px tall, placed
	// 4px above the row's top.
	private void RebuildLayers()
	{
		// The old buffers must leave the entity first, or stale rows keep drawing under the new
		// ones.
		foreach (FadeBuffer layer in layers) Remove(layer);
		layers.Clear();

		// Matches the width of the box drawn in Render.
		int width = (int)Math.Ceiling(widest + RunHudLayout.BoxPaddingRight);

		for (int i = 0; i < rows.Count; i++)
		{
			// The for variable is shared across iterations. Without this copy every lambda would
			// read the final i and index past the last row.
			int index = i;

			// Four pixels above and below the row leave room for the text outline.
			var layer = new FadeBuffer("climbtrials-board-row", width, (int)Math.Ceiling(rowHeight) + 8,
				() => DrawRow(index))
			{
				Origin = new(0f, RowTop(index) - 4f)
			};

			Add(layer);
			layers.Add(layer);
		}
	}

	// Rows from the fourth one on sit below the rank gap.
	private float RowTop(int index) =>
		rowsTop + index * rowHeight + (index >= 3 ? rankGap : 0f);

	private void DrawRow(int index)
	{
		Row row = rows[index];
		float centerY = RowTop(index) + rowHeight / 2f;

		var middleLeft = new Vector2(0f, 0.5f);
		var scale = Vector2.One * textScale;

		ActiveFont.DrawOutline(row.Message ?? row.Rank, new Vector2(RankX, centerY), middleLeft, scale,
			row.Color, 1.35f, Color.Black);

		if (row.Name.Length > 0)
		{
			ActiveFont.DrawOutline(row.Name, new Vector2(nameX, centerY), middleLeft, scale * row.NameFit,
				row.Color, 1.35f, Color.Black);
		}

		if (row.Time.Length > 0)
		{
			float timeWidth = TimeText.Width(row.Time, timeStyle);
			// Times are right-aligned so their right edges meet at widest.
			float left = widest - timeWidth;
			var at = new Vector2(left, centerY + TimeText.Height(timeStyle) / 2f);

			// The stand-in for a row that has no time.
			Color timeColor = row.HiddenTime ? Color.White * 0.5f : row.Color;
			TimeText.Draw(at, row.Time, timeStyle, timeColor, row.HiddenTime);
		}
	}

	public override void Render()
	{
		// Covers the empty-standing and own-time-only cases, which produce no rows.
		if (!Shown || rows.Count == 0) return;

		// The box reaches 14px above the first row and 14px below the last. Its bottom edge equals
		// BoxBottom, the value the duck check uses.
		Draw.Rect(0f, rowsTop - RunHudLayout.BoxPaddingTop, widest + RunHudLayout.BoxPaddingRight,
			rows.Count * rowHeight + rankGap + RunHudLayout.BoxPaddingTop + RunHudLayout.BoxPaddingBottom,
			boxColor * (RunHudLayout.BoxAlpha * duck));

		// Set on every render so the rows fade with the box as duck changes.
		foreach (FadeBuffer layer in layers) layer.Alpha = textAlpha * duck;

		base.Render();
	}

	private readonly record struct Row(string Rank, string Name, string Time, Color Color,
		string? Message = null, float NameFit = 1f, bool HiddenTime = false);

	// Everything the rows depend on; Refresh rebuilds them only when this changes.
	private readonly record struct RowSource(TrialStanding? Standing, StandingsState State,
		LeaderboardMode Mode, long Best, bool GoalsShown, float Shift,
		GoalTimesDisplayMode GoalMode, bool OfflineMode);
}
