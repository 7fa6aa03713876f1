// Stand-in for the game's overworld (Overworld, its screens "Oui", the main menu and its buttons, the
// loader scene): one instance of every Oui type of the loaded assemblies; the start screen is the one
// whose IsStart accepts the start mode; Goto runs Leave then Enter. No mountain is drawn. Written from
// what the mod calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste
{
    public class HiresSnow : Entity
    {
    }

    public struct MountainCamera
    {
        public Vector3 Position;
        public Vector3 Target;

        public MountainCamera(Vector3 position, Vector3 target)
        {
            Position = position;
            Target = target;
        }
    }

    public class MountainRenderer
    {
        public static readonly Vector3 RotateLookAt = new Vector3(0f, 7f, 0f);
        public bool Rotating { get; private set; }
        public MountainCamera Camera;

        /// <summary>
        /// area and targetRotate are ignored in this stub, which only stores the camera; the game's
        /// renderer also records the area and uses targetRotate when it sets up the view.
        /// </summary>
        public void SnapCamera(int area, MountainCamera transform, bool targetRotate = false) => Camera = transform;

        public void GotoRotationMode() => Rotating = true;
    }

    public class Maddy3D
    {
        public bool Hidden { get; private set; }

        /// <summary>
        /// down is ignored in this stub, which only sets Hidden; in the game, Hide(true) also moves
        /// the 3D model down out of view.
        /// </summary>
        public void Hide(bool down = true) => Hidden = true;
    }

    public abstract class Oui : Entity
    {
        public bool Focused;

        protected Oui()
        {
            Visible = false;
            Tag = Tags.HUD;
        }

        public Overworld Overworld => SceneAs<Overworld>();

        public virtual bool IsStart(Overworld overworld, Overworld.StartMode start) => false;

        public abstract IEnumerator Enter(Oui from);

        public abstract IEnumerator Leave(Oui next);
    }

    public class Overworld : Scene
    {
        public enum StartMode
        {
            Titlescreen,
            ReturnFromOptions,
            AreaComplete,
            AreaQuit,
            ReturnFromPico8,
            MainMenu,
        }

        // The Oui types of the game and of every loaded mod.
        internal static readonly List<Type> Screens = new List<Type> { typeof(OuiMainMenu), typeof(Mod.UI.OuiModOptions), typeof(Mod.UI.OuiModOptionString) };

        public List<Oui> UIs = new List<Oui>();
        public Oui Current;
        public Oui Last;
        public Oui Next;
        public MountainRenderer Mountain = new MountainRenderer();
        public Maddy3D Maddy = new Maddy3D();
        private bool transitioning;

        public Overworld(OverworldLoader loader)
        {
            // Only the types listed in Screens get a screen here, and one without a parameterless
            // constructor is skipped; the game builds a screen for every Oui subclass it finds by
            // reflection.
            foreach (Type type in Screens.Distinct())
            {
                if (type.GetConstructor(Type.EmptyTypes) == null)
                    continue;
                Oui ui = (Oui)Activator.CreateInstance(type);
                UIs.Add(ui);
                Add(ui);
            }
            Entities.UpdateLists();

            foreach (Oui ui in UIs)
                if (ui.IsStart(this, loader.StartMode))
                {
                    Current = ui;
                    ui.Visible = true;
                    break;
                }

            if (Current == null)
            {
                Current = GetUI<OuiMainMenu>();
                Current.Visible = true;
                Current.Add(new Coroutine(Current.Enter(null)));
            }
        }

        public T GetUI<T>() where T : Oui => UIs.OfType<T>().FirstOrDefault();

        public T Goto<T>() where T : Oui
        {
            T next = GetUI<T>();
            if (next != null)
            {
                // The screen gone to is the next one from now, before its transition starts.
                Next = next;
                Add(new OuiTransition(this, next));
            }
            return next;
        }

        internal IEnumerator Transition(Oui next)
        {
            while (transitioning)
                yield return null;
            transitioning = true;
            Last = Current;
            Next = next;
            if (Last != null)
                yield return Last.Leave(next);
            Current = next;
            Next = null;
            next.Visible = true;
            yield return next.Enter(Last);
            transitioning = false;
        }

        // Runs one Goto: the leave of the screen shown, then the enter of the next.
        private class OuiTransition : Entity
        {
            public OuiTransition(Overworld overworld, Oui next)
            {
                Tag = Tags.HUD;
                Add(new Coroutine(Run(overworld, next)));
            }

            private IEnumerator Run(Overworld overworld, Oui next)
            {
                yield return overworld.Transition(next);
                RemoveSelf();
            }
        }
    }

    // Builds the overworld on its first update.
    public class OverworldLoader : Scene
    {
        public Overworld.StartMode StartMode;
        public HiresSnow Snow;

        public OverworldLoader(Overworld.StartMode startMode, HiresSnow snow = null)
        {
            On.Celeste.OverworldLoader.ctorHooks.Chain((self, mode, hiresSnow) => self.orig_ctor(mode, hiresSnow))(this, startMode, snow);
        }

        private void orig_ctor(Overworld.StartMode startMode, HiresSnow snow)
        {
            StartMode = startMode;
            Snow = snow;
        }

        public override void Update()
        {
            base.Update();
            if (Engine.NextScene == this)
            {
                SaveData.Instance = null;
                Engine.Scene = new Overworld(this);
            }
        }
    }

    public abstract class MenuButton : Entity
    {
        public OuiMainMenu Menu;
        public bool Selected;

        protected MenuButton(OuiMainMenu menu)
        {
            Menu = menu;
        }

        public abstract string Label { get; }

        public abstract void Confirm();

        public void Render(Vector2 at, bool selected) =>
            ActiveFont.DrawOutline((selected ? "> " : "") + Label, at, new Vector2(0f, 0.5f), Vector2.One, selected ? TextMenu.HighlightColorA : Color.White, 2f, Color.Black);
    }

    public class MainMenuSmallButton : MenuButton
    {
        private readonly string labelName;
        private readonly MTexture icon;
        private readonly Action onConfirm;

        /// <summary>
        /// targetPosition and tweenFrom are ignored in this stub; the game's button eases from
        /// tweenFrom to targetPosition. The icon is looked up but drawn nowhere here.
        /// </summary>
        public MainMenuSmallButton(string labelName, string iconName, OuiMainMenu menu, Vector2 targetPosition, Vector2 tweenFrom, Action onConfirm)
            : base(menu)
        {
            this.labelName = labelName;
            icon = GFX.Gui[iconName];
            this.onConfirm = onConfirm;
        }

        public override string Label => Dialog.Clean(labelName);

        public override void Confirm() => onConfirm?.Invoke();
    }

    // The main menu: Climb, Mod Options and Exit, and the buttons mods add.
    public class OuiMainMenu : Oui
    {
        public List<MenuButton> Buttons = new List<MenuButton>();
        private int selection;

        /// <summary>
        /// This stub never claims a start mode, so the overworld always falls back to this screen
        /// and runs Enter(null) itself; the game's main menu claims some start modes, such as
        /// MainMenu.
        /// </summary>
        public override bool IsStart(Overworld overworld, Overworld.StartMode start) => false;

        public override IEnumerator Enter(Oui from)
        {
            // Climb only plays the invalid-button sound in this stub, where the game's button
            // opens file select.
            Buttons = new List<MenuButton>
            {
                new MainMenuSmallButton("menu_begin", "menu/start", this, Vector2.Zero, Vector2.Zero, () => Audio.Play(SFX.ui_main_button_invalid)),
                new MainMenuSmallButton("menu_modoptions", "menu/modoptions", this, Vector2.Zero, Vector2.Zero, () =>
                {
                    Focused = false;
                    Overworld.Goto<Mod.UI.OuiModOptions>();
                }),
                new MainMenuSmallButton("menu_exit", "menu/exit", this, Vector2.Zero, Vector2.Zero, () => Engine.Instance.Exit()),
            };
            Everest.Events.MainMenu.CreateButtons(this, Buttons);
            selection = Math.Clamp(selection, 0, Buttons.Count - 1);
            Visible = true;
            yield return null;
            Focused = true;
        }

        public override IEnumerator Leave(Oui next)
        {
            Focused = false;
            Visible = false;
            yield break;
        }

        public override void Update()
        {
            base.Update();
            if (!Focused || Buttons.Count == 0)
                return;
            if (Input.MenuDown.Pressed && selection < Buttons.Count - 1)
            {
                selection++;
                Audio.Play(SFX.ui_main_rollover_down);
            }
            else if (Input.MenuUp.Pressed && selection > 0)
            {
                selection--;
                Audio.Play(SFX.ui_main_rollover_up);
            }
            else if (Input.MenuConfirm.Pressed)
            {
                Input.MenuConfirm.ConsumePress();
                Buttons[selection].Confirm();
            }
        }

        public override void Render()
        {
            for (int i = 0; i < Buttons.Count; i++)
                Buttons[i].Render(new Vector2(120f, 400f + i * 80f), Focused && i == selection);
        }
    }
}
