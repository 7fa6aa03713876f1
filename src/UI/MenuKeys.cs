/*
 * Menu directions, confirm and back come from two shared instances. Live reads the game's menu
 * binds and virtual buttons. Watcher reads raw bindings through Replayer and keeps its own repeat
 * state per direction. That state only advances when Tick runs, so Tick must be called each frame
 * before the Watcher's direction properties are read.
 */
using Celeste.Mod.ClimbTrials.Replays;

namespace Celeste.Mod.ClimbTrials.UI;

// Menu input, read through the game's menu binds or raw with its own key repeat for a watcher
public sealed class MenuKeys
{
    /// <summary>
    /// A held raw key first repeats after 0.4 s, then every 0.1 s.
    /// </summary>
    private const float RepeatDelay = 0.4f;
    private const float RepeatInterval = 0.1f;

    public static readonly MenuKeys Live = new(raw: false);
    public static readonly MenuKeys Watcher = new(raw: true);

    public bool Raw { get; }

    private readonly KeyRepeat up = new();
    private readonly KeyRepeat down = new();
    private readonly KeyRepeat left = new();
    private readonly KeyRepeat right = new();

    private MenuKeys(bool raw) => Raw = raw;

    private static Settings Binds => Settings.Instance;

    public bool Up => Raw ? up.Fired : Replayer.MenuPressed(Binds.MenuUp);

    public bool Down => Raw ? down.Fired : Replayer.MenuPressed(Binds.MenuDown);

    public bool Left => Raw ? left.Fired : Replayer.MenuPressed(Binds.MenuLeft);

    public bool Right => Raw ? right.Fired : Replayer.MenuPressed(Binds.MenuRight);

    // A raw repeat stops at the menu's ends rather than wrapping
    public bool StepUp(TextMenu menu) => Up && (!Raw || !up.Repeating || menu.Selection != menu.FirstPossibleSelection);
    /// <summary>
    /// A repeated Down on the last selectable row is refused, while a fresh press there still
    /// passes and may wrap.
    /// </summary>
    public bool StepDown(TextMenu menu) => Down && (!Raw || !down.Repeating || menu.Selection != menu.LastPossibleSelection);
    /// <summary>
    /// Live mode asks the game's own virtual buttons whether they are repeating.
    /// </summary>
    public bool SideRepeating => Raw ? left.Repeating || right.Repeating : Input.MenuLeft.Repeating || Input.MenuRight.Repeating;

    /// <summary>
    /// Live never reads these repeaters, but they still update here.
    /// </summary>
    public void Tick(float deltaSeconds)
    {
        up.Tick(Binds.MenuUp, deltaSeconds);
        down.Tick(Binds.MenuDown, deltaSeconds);
        left.Tick(Binds.MenuLeft, deltaSeconds);
        right.Tick(Binds.MenuRight, deltaSeconds);
    }

    public bool Confirm => Raw ? Pressed(Binds.Confirm) : Input.MenuConfirm.Pressed;

    /// <summary>
    /// Journal closes as well, alongside cancel and escape.
    /// </summary>
    public bool Close => Raw
        ? Pressed(Binds.Cancel) || Pressed(Binds.Journal) || Pressed(Replayer.EscapeBinding())
        : Input.MenuCancel.Pressed || Input.ESC.Pressed || Input.MenuJournal.Pressed;

    // Cancel, Pause or the escape key back out
    public bool Back => Pressed(Binds.Cancel) || Pressed(Binds.Pause) || Pressed(Replayer.EscapeBinding());

    public bool PageDown => Pressed(Core.CoreModule.Settings.MenuPageDown);
    public bool PageUp => Pressed(Core.CoreModule.Settings.MenuPageUp);
    public bool ToggleComparison => Pressed(ClimbTrialsModule.Settings.ToggleComparison);
    public bool ClearComparisons => Pressed(ClimbTrialsModule.Settings.ClearComparisons);

    /// <summary>
    /// A null bind counts as not pressed. Raw mode checks the Unblanked form of the bind through
    /// the watcher path.
    /// </summary>
    private bool Pressed(ButtonBinding bind)
        => bind is not null && (Raw ? Pressed(RunBinds.Unblanked(bind)) : RunBinds.Pressed(bind));

    private static bool Pressed(Binding binding) => binding is not null && Replayer.WatcherPressed(binding);

    // Fires on the press, then repeats once the delay has run out
    private sealed class KeyRepeat
    {
        private float wait;

        public bool Fired { get; private set; }
        public bool Repeating { get; private set; }

        /// <summary>
        /// With 0.2 s frames, a press fires and sets wait to 0.4. The next held frame leaves 0.2,
        /// and the one after reaches 0, so it fires as a repeat and wait becomes 0.1.
        /// </summary>
        public void Tick(Binding binding, float deltaSeconds)
        {
            // Cleared every tick, so Repeating is true only on repeat frames and never on the
            // first press.
            Repeating = false;
            if (Replayer.MenuPressed(binding))
            {
                Fired = true;
                wait = RepeatDelay;
            }
            else if (!Replayer.MenuHeld(binding))
                Fired = false;
            else
            {
                wait -= deltaSeconds;
                Fired = wait <= 0f;
                Repeating = Fired;
                // Adding instead of resetting keeps leftover time, so a long frame doesn't stretch
                // the repeat cadence.
                if (Fired) wait += RepeatInterval;
            }
        }
    }
}
