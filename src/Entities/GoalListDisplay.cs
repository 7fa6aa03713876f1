using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Runs;
using Celeste.Mod.ClimbTrials.UI;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ClimbTrials.Entities;

/// Every goal time on screen at once - medal icons beside the times, each
/// goal dimmed once the best time has reached it.
[Tracked]
public class GoalListDisplay : Entity
{
	private const float ReachedAlpha = 0.2f;

	// The rows only change with the trial, the best time, the mode or the shift.
	private Trial cachedTrial;
	private long cachedBest;
	private GoalTimesDisplayMode cachedMode;
	private float cachedShift;
	private List<Row> rows = [];
	private readonly Color boxColor = Colors.ForChapter(RunManager.Run.Area).Dark;

	// Every row is drawn into its own cached FadeBuffer.
	private readonly List<FadeBuffer> layers = [];

	// One fade shared by the backdrop and every row layer.
	private float duck = 1;

	public GoalListDisplay()
	{
		Tag = Tags.HUD | Tags.Persistent | Tags.TransitionUpdate | Tags.PauseUpdate;
		// Before the layers' own captures, so the rows follow the list's current position.
		Add(new BeforeRenderHook(PlaceLayers));
	}

	private static GoalTimesDisplayMode Mode => ClimbTrialsModule.Settings.HudSettings.GoalTimes;

	private static List<Row> Rows(Trial trial, long best, GoalTimesDisplayMode mode)
	{
		GoalTimes goals = trial.Goals;
		// long.MaxValue means no record exists for this trial, matching the fallback in Update.
		bool hasPb = best != long.MaxValue;
		if (mode == GoalTimesDisplayMode.Off) return [];
		if (mode == GoalTimesDisplayMode.PbOnly) return hasPb ? [Pb(best, Medal.None)] : [];
		List<Row> rows = [
			Goal(Medal.Bronze, goals.BronzeTicks, best),
			Goal(Medal.Silver, goals.SilverTicks, best),
			Goal(Medal.Gold, goals.GoldTicks, best),
		];
		if (hasPb)
		{
			// Diamond appears only once the best reaches gold, and grandmaster only once it is
			// already reached.
			if (best <= goals.GoldTicks) rows.Add(Goal(Medal.Diamond, goals.DiamondTicks, best));
			if (best <= goals.GrandmasterTicks) rows.Add(Goal(Medal.Grandmaster, goals.GrandmasterTicks, best));
			rows.Add(Pb(best, goals.MedalReached(best)));
		}
		// Fastest time ends up last. On equal ticks the PB row comes before the goal it ties with.
		return rows.OrderByDescending(row => row.Ticks).ThenByDescending(row => row.IsPb).ToList();
	}

	private static Row Goal(Medal medal, long ticks, long best)
		=> new(medal, ticks, TimeText.Format(ticks), false, medal, best <= ticks);

	// The PB row draws its label instead of an icon, coloured by the medal the
	// PB has earned.
	private static Row Pb(long best, Medal textMedal) => new(Medal.None, best, TimeText.Format(best), true, textMedal, false);

	public override void Update()
	{
		base.Update();
		float boxRight = widest + RunHudLayout.BoxPaddingRight;
		float listBottom = RunHudLayout.GoalListBottom(rows.Count);
		duck = RunHudLayout.ApproachDuck(duck, SceneAs<Level>(), boxRight, listBottom);
		foreach (FadeBuffer layer in layers) layer.Visible = Shown;
		if (RunManager.Trial is not { } trial) return;
		long best = TrialRecords.Get(trial.Id)?.BestTicks ?? long.MaxValue;
		GoalTimesDisplayMode mode = Mode;
		float shift = RunHudLayout.GhostBlockShift;
		// Rows and layers are rebuilt only when one of these inputs changes; visibility and fade
		// above still run every frame.
		if (trial == cachedTrial && best == cachedBest && mode == cachedMode && shift == cachedShift) return;
		cachedTrial = trial;
		cachedBest = best;
		cachedMode = mode;
		cachedShift = shift;
		rows = Rows(trial, best, mode);
		widest = WidestRow(rows);
		RebuildLayers();
	}

	private void RebuildLayers()
	{
		foreach (FadeBuffer layer in layers) Remove(layer);
		layers.Clear();
		// Each layer is 54 tall, 4 above and 4 below the 46 pitch, so row 1 spans ListY+42 to
		// ListY+96.
		int size = (int) float.Ceiling(widest + RunHudLayout.BoxPaddingRight);
		for (int i = 0; i < rows.Count; i++)
		{
			// Copy the index so each draw callback keeps its own row; capturing i would leave
			// every callback reading rows.Count once the loop ends.
			int index = i;
			FadeBuffer layer = new("climbtrials-goal-row", size, 54, () => DrawRow(index))
			{ Origin = new Vector2(0, RowTop(index)), };
			Add(layer);
			layers.Add(layer);
		}
	}

	private void PlaceLayers()
	{
		for (int i = 0; i < layers.Count; i++)
			layers[i].Origin = new Vector2(0, RowTop(i));
	}

	private static float RowTop(int index) => RunHudLayout.ListY + index * RunHudLayout.RowHeight - RunHudLayout.RowPad;

	private static readonly TimeStyle TimeStyle = TimeText.Hud.At(RunHudLayout.TimeScale);

	private void DrawRow(int index)
	{
		Row row = rows[index];
		float iconY = RunHudLayout.ListY + index * RunHudLayout.RowHeight;
		Vector2 iconCenter = new Vector2(RunHudLayout.IconX, iconY + 23);
		Color colour = MedalIcon.TextColor(row.TextMedal);
		if (row.IsPb) TextOutline.Draw(Dialog.Clean("climbtrials_pb"), iconCenter, new Vector2(0.5f, 0.5f), 0.5f, colour);
		else MedalIcon.Draw(iconCenter, row.Medal, RunHudLayout.IconHeight);
		TimeText.Draw(new Vector2(RunHudLayout.TimeX, iconY + RunHudLayout.RowHeight), row.Text, TimeStyle, colour);
	}

	private readonly record struct Row(Medal Medal, long Ticks, string Text, bool IsPb, Medal TextMedal, bool Reached);

	private float widest;

	/// <summary>
	/// Uses the same rules as the drawn list, so the count matches what is shown.
	/// </summary>
	public static int RowCount(Trial trial, long best) => Rows(trial, best, Mode).Count;

	public static bool Shown => Mode != GoalTimesDisplayMode.Off && RunManager.Trial != null && RunManager.Run != null
		&& !RunManager.Replaying && !RunHudLayout.PauseScreenOpen;

	public override void Render()
	{
		if (!Shown || rows.Count == 0) return;
		// A backdrop wide enough for the longest time.
		Draw.Rect(0, RunHudLayout.ListY - RunHudLayout.BoxPaddingTop, widest + RunHudLayout.BoxPaddingRight,
			rows.Count * RunHudLayout.RowHeight + RunHudLayout.BoxPaddingTop + RunHudLayout.BoxPaddingBottom, boxColor * (RunHudLayout.BoxAlpha * duck));
		// Reached goals fade back; every layer follows the shared fade.
		for (int i = 0; i < layers.Count; i++) layers[i].Alpha = (rows[i].Reached ? ReachedAlpha : 1) * duck;
		base.Render();
	}

	private static float WidestRow(List<Row> rows)
	{
		// At least 60, widened to fit the longest time.
		float width = 60;
		// Times are drawn from x = 64, so the row needs that offset plus the text width.
		foreach (Row row in rows) width = float.Max(width, RunHudLayout.TimeX + TimeText.Width(row.Text, TimeStyle));
		return width;
	}
}
