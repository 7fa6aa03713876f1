using System;
using System.Numerics;

namespace Celeste.Mod.ClimbTrials.Replays.Codec;

// State that is stepped the same way from the frame table on both sides, so the encoder and the
// decoder agree on what each frame is expected to hold.
internal sealed class Trackers
{
	/// <summary>
	/// Units the sprite timer gains on each player update; a clock's DelayUnits is counted in the
	/// same units.
	/// </summary>
	private const int AnimationUnitsPerUpdate = 10;

	/// <summary>
	/// MissAgeAfter returns 0 to 4: 0 frames since the miss gives 0, 1 gives 1, 2 to 3 give 2, 4 to
	/// 7 give 3, and 8 or more give 4.
	/// </summary>
	public const int MissAgeCap = 4;

	/// <summary>
	/// One sixteenth of ScaleOne is ScaleSixteenth: 960 / 16 = 60.
	/// </summary>
	private const int ScaleOne = 960;
	private const int ScaleSixteenth = 60;

	// What the scale recovers per update towards one.
	private const int ScaleRecoveryPerUpdate = 28;

	public Animation ExpectedAnimation;

	public int ExpectedScale = ScaleOne;

	// The frame of the last miss, one per field.
	private readonly int[] lastMiss;

	public Trackers(int fieldCount)
	{
		// Starting at -1 makes frame 0 count as one frame since a miss, so a field that never
		// missed has age 1 at frame 0.
		lastMiss = new int[fieldCount];
		Array.Fill(lastMiss, -1);
	}

	// The bit length of the frames since the field's last miss, capped at MissAgeCap.
	public int MissAge(int field, int frame) => MissAgeAfter(frame - lastMiss[field]);

	/// <summary>
	/// A negative count becomes a large uint with bit length 32 and is capped to MissAgeCap.
	/// </summary>
	public static int MissAgeAfter(int framesSinceMiss) =>
		Math.Min(32 - BitOperations.LeadingZeroCount((uint)framesSinceMiss), MissAgeCap);

	/// <summary>
	/// Both sides must call this once per frame, in frame order, with the same flags. missed may
	/// not be longer than the field count.
	/// </summary>
	public void Advance(FrameTable table, int frame, bool[] missed)
	{
		for (int i = 0; i < missed.Length; i++)
		{
			if (missed[i])
			{
				lastMiss[i] = frame;
			}
		}

		// These are worked out from this frame's recorded values and are what the next frame is
		// expected to hold.
		ExpectedAnimation = NextAnimation(table, frame, ExpectedAnimation);
		ExpectedScale = NextScale(table, frame, ExpectedScale);
	}

	// The timer carries over only while the recorded animation and frame stay the same; on a frame
	// where the player updated, the sprite clock is stepped.
	private static Animation NextAnimation(FrameTable table, int frame, Animation expected)
	{
		uint id = table.Get(Column.AnimId, frame);
		uint animationFrame = table.Get(Column.AnimFrame, frame);
		bool same = id == expected.Id && animationFrame == expected.AnimationFrame;

		// A changed animation or frame leaves no timer to carry, so the prediction starts it from
		// zero.
		Animation predicted = new(id, animationFrame, same ? expected.Timer : 0);
		return table.PlayerUpdated(frame) ? StepSpriteClock(predicted) : predicted;
	}

	// What an update does to the sprite clock: the timer advances by a fixed amount, a finished frame
	// hands on what is left over, and the end of the animation decides what follows.
	private static Animation StepSpriteClock(Animation animation)
	{
		// An unknown id gives no clock and is left as recorded.
		PlayerAnimation clock = PlayerAnimations.Find((int)animation.Id);
		if (clock is null || !clock.StepsOnItsOwn)
		{
			// A clock that does not step on its own is left as recorded.
			return animation;
		}

		// Example: timer 95 with a delay of 100 becomes 105, so the next frame starts with 5. Only
		// one frame is stepped per update, whatever is left over.
		int timer = animation.Timer + AnimationUnitsPerUpdate;
		if (timer < clock.DelayUnits)
		{
			return animation with { Timer = timer };
		}

		timer -= clock.DelayUnits;
		uint frame = animation.AnimationFrame + 1;
		if (frame < clock.FrameCount)
		{
			return new Animation(animation.Id, frame, timer);
		}

		return clock.End switch
		{
			AnimationEnd.Loop => new Animation(animation.Id, 0, timer),
			AnimationEnd.Stop => new Animation(animation.Id, (uint)(clock.FrameCount - 1), 0),
			_ => new Animation((uint)PlayerAnimations.IdOf(clock.NextName), 0, 0),
		};
	}

	// The recorded scale is kept when it matches the expected one in sixteenths and is otherwise taken
	// for a restart; an update then recovers towards one, or snaps to the jump scale on a jump.
	private static int NextScale(FrameTable table, int frame, int expected)
	{
		// The recorded scale holds only sixteenths. When it matches the expected one, the exact
		// expected value is kept.
		int recorded = table.GetSigned(Column.ScaleX, frame);
		int restarted = table.Get(Column.HasPlayer, frame) == 0
			? ScaleOne
			: recorded == ToSixteenths(expected) ? expected : RestartedScale(recorded);
		if (!table.PlayerUpdated(frame))
		{
			return restarted;
		}

		// Bit 0 of Pressed counts as a jump on this update.
		return (table.Get(Column.Pressed, frame) & (uint)Actions.Jump) == 0 ? ApproachOne(restarted) : RecordedJumpScale;
	}

	/// <summary>
	/// Moves one step and never passes one. For example, 576 becomes 604 and 1344 becomes 1316.
	/// </summary>
	private static int ApproachOne(int scale) =>
		scale <= ScaleOne
			? Math.Min(scale + ScaleRecoveryPerUpdate, ScaleOne)
			: Math.Max(scale - ScaleRecoveryPerUpdate, ScaleOne);

	/// <summary>
	/// Rounds to the nearest sixteenth, halves up: 989 gives 16 and 990 gives 17.
	/// </summary>
	public static int ToSixteenths(int scale) => (int)Math.Floor((scale + 30) / (double)ScaleSixteenth);

	// The scales a restart is known to land on, each one update after it was set.
	private static readonly int[] RecordedResetScales =
		Array.ConvertAll([576, 1344, 480, 1440, 768, 1152, 1200, 672], ApproachOne);

	/// <summary>
	/// This must stay below RecordedResetScales, since static initializers run in order. Its value
	/// is 576 after one update, which is 604.
	/// </summary>
	private static readonly int RecordedJumpScale = RecordedResetScales[0];

	/// <summary>
	/// The first match wins. Otherwise the result is an exact multiple of sixteenths.
	/// </summary>
	private static int RestartedScale(int recorded)
	{
		foreach (int scale in RecordedResetScales)
		{
			if (ToSixteenths(scale) == recorded)
			{
				return scale;
			}
		}

		// Otherwise the recorded sixteenths are taken as they are.
		return recorded * ScaleSixteenth;
	}
}
