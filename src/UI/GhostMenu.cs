using System;
using System.Collections.Generic;
using Celeste.Mod.ClimbTrials.Content;
using Celeste.Mod.ClimbTrials.Online;
using Microsoft.Xna.Framework;
using Monocle;
using Level = Celeste.Level;
using TextMenu = Celeste.TextMenu;

namespace Celeste.Mod.ClimbTrials.UI;

// One rider on a board: their rank label, their time and watch status, then
// what may be done about them.
public class GhostMenu : MenuOnTop
{
    public GhostMenu(
        BoardRow row,
        BoardSubject subject,
        BoardMode mode,
        IEnumerable<GhostOption> options,
        MenuKeys keys,
        bool inLevel,
        Action closed)
        : base(inLevel)
    {
        this.keys = keys;
        this.closed = closed;

        // Raised by 80 from where the base placed it.
        Position.Y -= MenuLift;

        // With raw keys the menu reads its own input in Update: it stays
        // unfocused, but is drawn as if focused.
        if (keys.Raw)
        {
            Focused = false;
            RenderAsFocused = true;
        }

        Add(new HeaderItem(row, subject, mode));
        Add(new Gap(OptionsGap));

        foreach (GhostOption option in options)
            Add(new OptionButton(option));

        // Cancel, escape and pause all go back, with the back sound.
        OnCancel = OnESC = OnPause = Back;
    }

    private sealed class HeaderItem(BoardRow row, BoardSubject subject, BoardMode mode)
        : TextMenu.Item
    {
        private const float HeaderScale = 1f;
        private const float LabelGap = 24f;
        private const float HeaderHeight = 90f;

        private static TimeStyle Style => TimeText.Hud.At(HeaderScale);

        private readonly string label = Dialog.Clean("climbtrials_board_riders_rank").ToUpper();
        /// <summary>
        /// The time line is computed once here, so the header does not change while the menu is
        /// open.
        /// </summary>
        private readonly string time = subject.TimeLine(row, mode);

        private float LabelWidth => ActiveFont.Measure(label).X * HeaderScale;

        public override float Height() => HeaderHeight;

        public override float LeftWidth()
            => LabelWidth + LabelGap + TimeText.Width(time, Style);

        public override void Render(Vector2 position, bool highlighted)
        {
            float alpha = Container.Alpha;
            // Centres the label and the time together across the menu width.
            float left = position.X + (Container.Width - LeftWidth()) / 2f;

            Color ink = Color.White * alpha;
            TextOutline.Draw(label, new Vector2(left, position.Y), new Vector2(0f, 0.5f), HeaderScale, ink);

            Vector2 at = new(left + LabelWidth + LabelGap, position.Y + TimeText.Height(Style) / 2f);
            Color tone = MedalIcon.TextColor(subject.ShownMedal(row, mode)) * alpha;

            TimeText.Draw(at, time, Style, tone);

            var midRow = new Vector2(position.X + Container.Width / 2f, position.Y + HeaderHeight / 2f);
            BoardMenu.DrawWatchStatus(row, midRow, new Vector2(0.5f, 0.5f), alpha);
        }
    }

    // Its Reason is read every frame: the button is dimmed while it gives one.
    private sealed class OptionButton(GhostOption option)
        : DimButton(option.Label, () => option.Reason() == null, option.Chosen)
    {
        /// <summary>
        /// Exposed so Render can show the reason for the highlighted button.
        /// </summary>
        public Func<string> Reason => option.Reason;
    }

    private void Back()
    {
        Audio.Play("event:/ui/main/button_back");
        Dismiss();
    }

    public override void Update()
    {
        // Raw keys are read only while the menu is neither closing nor discarded, so a menu that
        // is shutting takes no input.
        if (keys.Raw && !Closing && !discarded)
            ReadKeys(keys, Back);

        base.Update();

        if (!Closed)
            return;

        // Once closed, the menu removes itself before running the callback.
        RemoveSelf();
        closed?.Invoke();
    }

    public override void Render()
    {
        base.Render();

        // The reason is drawn only for the selected option, and only while it gives one.
        if (Current is OptionButton button && button.Reason() is { } blocked)
            DrawReason(blocked);
    }

    // Shut from outside, without running the closing callback.
    public void Discard()
    {
        // The flag also stops raw key reading and makes Added remove a menu that has not yet
        // joined a scene.
        discarded = true;
        Focused = false;
        Visible = false;
        RemoveSelf();
    }

    // A menu discarded before it reached a scene leaves it again at once.
    public override void Added(Scene scene)
    {
        base.Added(scene);

        if (discarded)
            RemoveSelf();
    }

    private readonly MenuKeys keys;
    private readonly Action closed;
    private bool discarded;
}
