using Celeste.Mod.UI;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections;
using static Celeste.Mod.ClimbTrials.ClimbTrialsModule;

namespace Celeste.Mod.ClimbTrials.UI;

/// <summary>
/// Text entry opened from the hub: draws a headline and, when given, a letter icon that glides in
/// from the left beside the headline, wobbles whenever the typed value changes and lifts away on leave.
/// </summary>
public class OuiHubTextEntry : OuiModOptionString
{
	private const float LetterGap = 66f;

	private const float LetterYOffset = 4f;

	private const float LetterTilt = 7f;

	private const float LetterDelay = 0.35f;

	private const float GlideDuration = 1.35f;

	private const float LeanDuration = 1.3f;

	private const float GlideStartSideways = 670f;

	private const float GlideStartY = -90f;

	private const float GlideStartLean = 75f;

	private const float WobbleAngle = 1.5f;

	private const float WobbleDuration = 0.3f;

	private const float WobbleFrequency = 5f;

	private const float ExitDuration = 0.4f;

	private const float ExitLift = 340f;

	private const float ExitTurn = 60f;

	private Vector2 letterRestPosition;

	private float letterStartTime;

	private float? leaveStartTime;

	private readonly Wiggler wobble = Wiggler.Create(WobbleDuration, WobbleFrequency);

	/// <summary>Null when the entry was not opened by the hub.</summary>
	public string Headline { get; set; }

	public MTexture Letter { get; set; }

	private bool OpenedByHub => Headline != null;

	public OuiHubTextEntry()
	{
		wobble.StartZero = true;
		Add(wobble);
	}

	public override IEnumerator Enter(Oui from)
	{
		// The letter appears 0.35 seconds after entering.
		letterStartTime = base.Scene.TimeActive + LetterDelay;
		leaveStartTime = null;
		OnValueChange += delegate
		{
			wobble.Start();
		};
		if (Letter != null)
		{
			// The rest x is the headline's left edge, with the headline at scale 1.6 centred on
			// 960, minus the 66 gap and half the letter width. For example, a 500-wide headline
			// and a 100-wide letter give 960 - 400 - 66 - 50 = 444. The y of 124 sits 4 below the
			// headline's 120.
			letterRestPosition = new Vector2(960f - ActiveFont.Measure(Headline).X * 1.6f / 2f - LetterGap - Letter.Width / 2f, 124f);
		}
		return base.Enter(from);
	}

	public override IEnumerator Leave(Oui next)
	{
		leaveStartTime = base.Scene.TimeActive;
		yield return new SwapImmediately(base.Leave(next));
		// Clearing the headline after the base leave makes later openings from elsewhere render
		// like the plain entry.
		Headline = null;
		Letter = null;
	}

	public override void Update()
	{
		RunForDeviceInHand(base.Update);
	}

	public override void Render()
	{
		RunForDeviceInHand(base.Render);
		if (OpenedByHub)
		{
			TextOutline.Draw(Headline, Position + new Vector2(960f, 120f), new Vector2(0.5f, 0.5f), 1.6f, Color.White);
			if (Letter != null && base.Scene.TimeActive >= letterStartTime)
			{
				DrawLetter();
			}
		}
	}

	private void DrawLetter()
	{
		// Once leaving starts, elapsed time is frozen, so the glide and lean stop where they were.
		float elapsed = (leaveStartTime ?? base.Scene.TimeActive) - letterStartTime;
		float glide = Math.Min(elapsed / GlideDuration, 1f);
		float lean = Math.Min(elapsed / LeanDuration, 1f);
		// The angle starts at 75 - 7 = 68 degrees and settles at -7. BackOut overshoots, so the
		// letter swings past its rest tilt. The wobble adds about ±1.5 degrees.
		float angle = GlideStartLean * (1f - Ease.BackOut(lean)) - LetterTilt + WobbleAngle * wobble.Value;
		// The letter starts 670 left of its rest x and at y -90, above the screen. x eases
		// cubically and y sinusoidally over 1.35 seconds.
		Vector2 at = new Vector2(MathHelper.Lerp(letterRestPosition.X - GlideStartSideways, letterRestPosition.X, Ease.CubeOut(glide)), MathHelper.Lerp(GlideStartY, letterRestPosition.Y, Ease.SineOut(glide)));
		if (leaveStartTime.HasValue)
		{
			// Over 0.4 seconds, BackIn dips slightly before the letter rises 340 and turns 60
			// degrees.
			float exit = Ease.BackIn(Math.Min((base.Scene.TimeActive - leaveStartTime.Value) / ExitDuration, 1f));
			at.Y -= ExitLift * exit;
			angle += ExitTurn * exit;
		}
		Letter.DrawCentered(at, Color.White, 1f, MathHelper.ToRadians(angle));
	}

	/// <summary>
	/// While the hub opened this entry and a controller has focus, keyboard text input is switched off
	/// for the duration of the step and restored afterwards.
	/// </summary>
	private void RunForDeviceInHand(Action step)
	{
		// The setting is saved first and restored in finally, so an exception in the step cannot
		// leave keyboard input switched off.
		bool useKeyboardForTextInput = Core.CoreModule.Settings.UseKeyboardForTextInput;
		if (OpenedByHub && MInput.ControllerHasFocus)
		{
			Core.CoreModule.Settings.UseKeyboardForTextInput = false;
		}
		try
		{
			step();
		}
		finally
		{
			Core.CoreModule.Settings.UseKeyboardForTextInput = useKeyboardForTextInput;
		}
	}
}
