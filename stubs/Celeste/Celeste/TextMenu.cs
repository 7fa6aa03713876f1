// Stand-in for the game's menus (TextMenu, its items, and the loader's extra items in TextMenuExt):
// selection, scrolling and the menu inputs (up, down, left, right, confirm, cancel, escape, pause),
// drawn as recorded text. Written from what the mod calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste
{
    [Tracked]
    public class TextMenu : Entity
    {
        public enum InnerContentMode
        {
            OneColumn,
            TwoColumn,
        }

        public static readonly Color HighlightColorA = Calc.HexToColor("84FF54");
        public static readonly Color HighlightColorB = Calc.HexToColor("FCFF59");

        public List<Item> Items = new List<Item>();
        public int Selection = -1;
        public bool Focused = true;
        public bool RenderAsFocused;
        public bool AutoScroll = true;
        public bool CompactWidthMode;
        public bool BatchMode;
        public float Alpha = 1f;
        public float ItemSpacing = 4f;
        public float MinWidth;
        public Vector2 Justify = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// This stub leaves it at HighlightColorA, and HighlightColorB is read nowhere; the game's
        /// menu switches it between the two while it updates, unless flashes are turned off.
        /// </summary>
        public Color HighlightColor = HighlightColorA;
        public InnerContentMode InnerContent;
        public Action OnESC;
        public Action OnCancel;
        public Action OnPause;
        public Action OnClose;
        public Action OnUpdate;
        public bool Closing { get; private set; }

        public TextMenu()
        {
            Tag = Tags.PauseUpdate | Tags.HUD;
            Position = new Vector2(960f, 540f);
        }

        public float Width { get; private set; }
        public float Height { get; private set; }
        public float ScrollableMinSize => 1080f - 300f;
        public float ScrollTargetY => 540f;

        public Item Current
        {
            get => Selection >= 0 && Selection < Items.Count ? Items[Selection] : null;
            set => Selection = Items.IndexOf(value);
        }

        public int FirstPossibleSelection
        {
            get
            {
                for (int i = 0; i < Items.Count; i++)
                    if (Items[i].Hoverable)
                        return i;
                return 0;
            }
        }

        public int LastPossibleSelection
        {
            get
            {
                for (int i = Items.Count - 1; i >= 0; i--)
                    if (Items[i].Hoverable)
                        return i;
                return 0;
            }
        }

        public TextMenu Add(Item item)
        {
            Items.Add(item);
            item.Container = this;
            item.Added();
            if (Selection == -1 && item.Hoverable)
                Selection = Items.Count - 1;
            if (!BatchMode)
                RecalculateSize();
            return this;
        }

        public TextMenu Insert(int index, Item item)
        {
            // The selection keeps its index, so a row put in place of another is selected as it was.
            Items.Insert(index, item);
            item.Container = this;
            item.Added();
            if (Selection == -1 && item.Hoverable)
                Selection = index;
            RecalculateSize();
            return this;
        }

        public TextMenu Remove(Item item)
        {
            int index = Items.IndexOf(item);
            if (index < 0)
                return this;
            Items.RemoveAt(index);
            item.Container = null;
            if (Selection >= Items.Count)
                Selection = Items.Count - 1;
            if (Current is { Hoverable: false })
                Selection = FirstPossibleSelection;
            RecalculateSize();
            return this;
        }

        public void Clear()
        {
            Items.Clear();
            Selection = -1;
        }

        public int IndexOf(Item item) => Items.IndexOf(item);

        public void RecalculateSize()
        {
            float left = 0f, right = 0f, height = 0f;
            foreach (Item item in Items)
            {
                if (!item.Visible)
                    continue;
                if (item.IncludeWidthInMeasurement)
                {
                    left = Math.Max(left, item.LeftWidth());
                    right = Math.Max(right, item.RightWidth());
                }
                height += item.Height() + ItemSpacing;
            }
            Width = Math.Max(MinWidth, left + right + (InnerContent == InnerContentMode.TwoColumn ? 100f : 0f));
            Height = Math.Max(0f, height - ItemSpacing);
        }

        public void MoveSelection(int direction, bool wiggle = false) =>
            On.Celeste.TextMenu.MoveSelectionHooks.Chain((self, step, shake) => self.orig_MoveSelection(step, shake))(this, direction, wiggle);

        private void orig_MoveSelection(int direction, bool wiggle)
        {
            int previous = Selection;
            direction = Math.Sign(direction);
            // A menu of more than two rows wraps around at its ends; one of two stops there.
            bool wraps = Items.Count(item => item.Hoverable) > 2;
            for (int step = 1; step < Items.Count; step++)
            {
                int next = Selection + direction * step;
                if (wraps)
                    next = (next % Items.Count + Items.Count) % Items.Count;
                else if (next < 0 || next >= Items.Count)
                    break;
                if (!Items[next].Hoverable)
                    continue;
                Selection = next;
                break;
            }
            if (Selection == previous)
                return;
            Items[previous >= 0 && previous < Items.Count ? previous : Selection].OnLeave?.Invoke();
            Current?.OnEnter?.Invoke();
            if (wiggle)
            {
                Audio.Play(direction > 0 ? SFX.ui_main_rollover_down : SFX.ui_main_rollover_up);
                Current?.SelectWiggler.Start();
            }
        }

        public override void Update()
        {
            base.Update();
            OnUpdate?.Invoke();
            if (Focused && !Closing)
            {
                if (Input.MenuDown.Pressed)
                    MoveSelection(1, true);
                else if (Input.MenuUp.Pressed)
                    MoveSelection(-1, true);

                Item current = Current;
                if (current != null)
                {
                    if (Input.MenuLeft.Pressed)
                        current.LeftPressed();
                    if (Input.MenuRight.Pressed)
                        current.RightPressed();
                    if (Input.MenuConfirm.Pressed)
                    {
                        current.ConfirmPressed();
                        current.OnPressed?.Invoke();
                    }
                    else if (Input.MenuJournal.Pressed)
                        current.OnAltPressed?.Invoke();
                }

                if (Focused && Input.MenuCancel.Pressed && OnCancel != null)
                {
                    Input.MenuCancel.ConsumePress();
                    OnCancel();
                }
                else if (Focused && Input.ESC.Pressed && OnESC != null)
                {
                    Input.ESC.ConsumePress();
                    OnESC();
                }
                else if (Focused && Input.Pause.Pressed && OnPause != null)
                {
                    Input.Pause.ConsumePress();
                    OnPause();
                }
            }

            foreach (Item item in Items.ToList())
                item.Update();

            // A menu taller than the screen scrolls so the selected row sits at ScrollTargetY, its
            // ends kept on screen.
            if (AutoScroll && Current != null && Height > ScrollableMinSize)
            {
                float top = Math.Clamp(ScrollTargetY - OffsetOf(Current), 1080f - 150f - Height, 150f);
                Position.Y = top + Justify.Y * Height;
            }
        }

        // From the menu's top to the middle of an item.
        private float OffsetOf(Item target)
        {
            float offset = 0f;
            foreach (Item item in Items.Where(item => item.Visible))
            {
                if (item == target)
                    return offset + item.Height() * 0.5f;
                offset += item.Height() + ItemSpacing;
            }
            return offset;
        }

        public override void Render()
        {
            RecalculateSize();
            Vector2 at = Position - Justify * new Vector2(Width, Height);
            foreach (Item item in Items)
            {
                if (!item.Visible)
                    continue;
                float height = item.Height();
                // Rows scrolled off the screen are not drawn.
                if (at.Y + height > 0f && at.Y < 1080f)
                    item.Render(at + new Vector2(0f, height * 0.5f + item.SelectWiggler.Value * 8f), (Focused || RenderAsFocused) && Current == item);
                at.Y += height + ItemSpacing;
            }
        }

        public void Close()
        {
            OnClose?.Invoke();
            RemoveSelf();
        }

        public void CloseAndRun(IEnumerator routine, Action then)
        {
            Focused = false;
            Closing = true;
            Add(new Coroutine(CloseRoutine(routine, then)));
        }

        private IEnumerator CloseRoutine(IEnumerator routine, Action then)
        {
            if (routine != null)
                yield return routine;
            then?.Invoke();
            RemoveSelf();
        }

        public abstract class Item
        {
            public TextMenu Container;
            public bool Selectable;
            public bool Visible = true;
            public bool Disabled;
            public bool IncludeWidthInMeasurement = true;
            public bool AboveAll;
            public Action OnEnter;
            public Action OnLeave;
            public Action OnPressed;
            public Action OnAltPressed;
            public Action OnUpdate;
            public Wiggler SelectWiggler = Wiggler.Create(0.25f, 3f);
            public Wiggler ValueWiggler = Wiggler.Create(0.25f, 3f);

            public bool Hoverable => Selectable && Visible && !Disabled;

            public Item Enter(Action onEnter)
            {
                OnEnter = onEnter;
                return this;
            }

            public Item Leave(Action onLeave)
            {
                OnLeave = onLeave;
                return this;
            }

            public Item Pressed(Action onPressed)
            {
                OnPressed = onPressed;
                return this;
            }

            public Item AltPressed(Action onPressed)
            {
                OnAltPressed = onPressed;
                return this;
            }

            public virtual void Added()
            {
            }

            public virtual void ConfirmPressed()
            {
            }

            public virtual void LeftPressed()
            {
            }

            public virtual void RightPressed()
            {
            }

            public virtual float LeftWidth() => 0f;

            public virtual float RightWidth() => 0f;

            public virtual float Height() => 0f;

            public virtual void Update()
            {
                OnUpdate?.Invoke();
                if (SelectWiggler.Active)
                    SelectWiggler.Update();
                if (ValueWiggler.Active)
                    ValueWiggler.Update();
            }

            public virtual void Render(Vector2 position, bool highlighted)
            {
            }

            // A description line under this item, shown while it is selected.
            public void AddDescription(TextMenu menu, string description)
            {
                TextMenuExt.EaseInSubHeaderExt header = new TextMenuExt.EaseInSubHeaderExt(description, false, menu)
                {
                    TextColor = Color.Gray,
                    HeightExtra = 0f,
                };
                menu.Insert(menu.Items.IndexOf(this) + 1, header);
                Action enter = OnEnter, leave = OnLeave;
                OnEnter = () =>
                {
                    enter?.Invoke();
                    header.FadeVisible = true;
                };
                OnLeave = () =>
                {
                    leave?.Invoke();
                    header.FadeVisible = false;
                };
            }
        }

        public class Header : Item
        {
            public string Title;

            public Header(string title)
            {
                Title = title;
            }

            public override float LeftWidth() => ActiveFont.Measure(Title).X * 2f;

            public override float Height() => ActiveFont.LineHeight * 2f;

            public override void Render(Vector2 position, bool highlighted) =>
                ActiveFont.DrawOutline(Title, position + new Vector2(Container.Width * 0.5f, 0f), new Vector2(0.5f, 0.5f), Vector2.One * 2f,
                    Color.Gray * Container.Alpha, 2f, Color.Black);
        }

        public class SubHeader : Item
        {
            public string Title;

            public SubHeader(string title)
            {
                Title = title;
            }

            public override float LeftWidth() => ActiveFont.Measure(Title).X * 0.6f;

            public override float Height() => ActiveFont.LineHeight * 0.6f;

            public override void Render(Vector2 position, bool highlighted) =>
                ActiveFont.Draw(Title, position, new Vector2(0f, 0.5f), Vector2.One * 0.6f, Color.Gray * Container.Alpha);
        }

        public class Button : Item
        {
            public string Label;
            public string ConfirmSfx = SFX.ui_main_button_select;
            public bool AlwaysCenter;

            public Button(string label)
            {
                Label = label;
                Selectable = true;
            }

            public override void ConfirmPressed()
            {
                if (!string.IsNullOrEmpty(ConfirmSfx))
                    Audio.Play(ConfirmSfx);
            }

            public override float LeftWidth() => ActiveFont.Measure(Label).X;

            public override float Height() => ActiveFont.LineHeight;

            public override void Render(Vector2 position, bool highlighted)
            {
                Color color = Disabled ? Color.DarkSlateGray : highlighted ? Container.HighlightColor : Color.White;
                bool center = Container.InnerContent != InnerContentMode.TwoColumn || AlwaysCenter;
                Vector2 at = position + (center ? new Vector2(Container.Width * 0.5f, 0f) : Vector2.Zero);
                ActiveFont.DrawOutline((highlighted ? "> " : "") + Label, at, new Vector2(center ? 0.5f : 0f, 0.5f), Vector2.One,
                    color * Container.Alpha, 2f, Color.Black);
            }
        }

        // A row with a list of values, moved through with left and right.
        public class Option<T> : Item
        {
            public string Label;
            public int Index;
            public List<Tuple<string, T>> Values = new List<Tuple<string, T>>();
            public Action<T> OnValueChange;

            public Option(string label)
            {
                Label = label;
                Selectable = true;
            }

            public Option<T> Add(string label, T value, bool selected = false)
            {
                Values.Add(Tuple.Create(label, value));
                if (selected)
                    Index = Values.Count - 1;
                return this;
            }

            public Option<T> Change(Action<T> action)
            {
                OnValueChange = action;
                return this;
            }

            /// <summary>
            /// Unlike the game, left, right and confirm on an option never start ValueWiggler in
            /// this stub.
            /// </summary>
            public override void LeftPressed()
            {
                if (Index <= 0)
                    return;
                Index--;
                Audio.Play(SFX.ui_main_button_toggle_off);
                OnValueChange?.Invoke(Values[Index].Item2);
            }

            public override void RightPressed()
            {
                if (Index >= Values.Count - 1)
                    return;
                Index++;
                Audio.Play(SFX.ui_main_button_toggle_on);
                OnValueChange?.Invoke(Values[Index].Item2);
            }

            /// <summary>
            /// This stub flips a two-value option with no sound; the game also plays the toggle
            /// sound when confirm flips it.
            /// </summary>
            public override void ConfirmPressed()
            {
                if (Values.Count == 2)
                {
                    Index = 1 - Index;
                    OnValueChange?.Invoke(Values[Index].Item2);
                }
            }

            public override float LeftWidth() => ActiveFont.Measure(Label).X + 32f;

            public override float RightWidth() => Values.Count == 0 ? 0f : Values.Max(value => ActiveFont.Measure(value.Item1).X) + 120f;

            public override float Height() => ActiveFont.LineHeight;

            public override void Render(Vector2 position, bool highlighted)
            {
                Color color = highlighted ? Container.HighlightColor : Color.White;
                ActiveFont.DrawOutline((highlighted ? "> " : "") + Label, position, new Vector2(0f, 0.5f), Vector2.One, color * Container.Alpha, 2f, Color.Black);
                if (Values.Count > 0)
                    ActiveFont.DrawOutline("< " + Values[Index].Item1 + " >", position + new Vector2(Container.Width, 0f), new Vector2(1f, 0.5f),
                        Vector2.One * 0.8f, color * Container.Alpha, 2f, Color.Black);
            }
        }

        public class OnOff : Option<bool>
        {
            public OnOff(string label, bool on) : base(label)
            {
                Add(Dialog.Clean("options_off"), false, !on);
                Add(Dialog.Clean("options_on"), true, on);
            }
        }

        public class Slider : Option<int>
        {
            public Slider(string label, Func<int, string> values, int min, int max, int value = -1) : base(label)
            {
                for (int i = min; i <= max; i++)
                    Add(values(i), i, value == i);
            }
        }
    }

    public static class TextMenuExt
    {
        // A description line that eases in and out as FadeVisible changes.
        public class EaseInSubHeaderExt : TextMenu.SubHeader
        {
            public bool FadeVisible;
            public float HeightExtra;
            public float Alpha;
            public Vector2 Offset;
            public Color TextColor = Color.Gray;
            private float uneasedAlpha;

            public EaseInSubHeaderExt(string title, bool initiallyVisible, TextMenu containingMenu) : base(title)
            {
                FadeVisible = initiallyVisible;
                uneasedAlpha = Alpha = initiallyVisible ? 1f : 0f;
            }

            public override float Height() => (Title.Length > 0 ? ActiveFont.HeightOf(Title) * 0.6f : 0f) * Ease.SineInOut(Alpha) + HeightExtra;

            public override void Update()
            {
                base.Update();
                uneasedAlpha = Calc.Approach(uneasedAlpha, FadeVisible ? 1f : 0f, Engine.RawDeltaTime * 4f);
                Alpha = FadeVisible ? Ease.SineOut(uneasedAlpha) : Ease.SineIn(uneasedAlpha);
            }

            public override void Render(Vector2 position, bool highlighted)
            {
                if (Alpha > 0f)
                    ActiveFont.Draw(Title, position + Offset, new Vector2(0f, 0.5f), Vector2.One * 0.6f, TextColor * Alpha * Container.Alpha);
            }
        }
    }
}
