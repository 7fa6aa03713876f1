// Stand-in for the engine's input (Monocle.MInput and virtual inputs). There is no device: the
// keyboard, mouse and pads read a plain "hardware" state that the stand-in's script actions set.
// Written from what the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Monocle
{
    // What the script holds down this frame.
    public static class Hardware
    {
        public static readonly HashSet<Keys> Keys = new HashSet<Keys>();
        public static Vector2 MousePosition;
        public static bool LeftButton;
        public static bool RightButton;
    }

    public static class MInput
    {
        public static bool Active = true;
        public static bool ControllerHasFocus;
        public static KeyboardData Keyboard { get; } = new KeyboardData();
        public static MouseData Mouse { get; } = new MouseData();
        public static GamePadData[] GamePads { get; } = Enumerable.Range(0, 4).Select(index => new GamePadData(index)).ToArray();
        internal static readonly List<VirtualInput> VirtualInputs = new List<VirtualInput>();

        public static void Update()
        {
            On.Monocle.MInput.UpdateHooks.Chain(orig_Update)();
        }

        private static void orig_Update()
        {
            if (Engine.Instance.IsActive && Active)
            {
                if (Engine.Commands.Open)
                {
                    Keyboard.UpdateNull();
                    Mouse.UpdateNull();
                }
                else
                {
                    Keyboard.Update();
                    Mouse.Update();
                }
                foreach (GamePadData pad in GamePads)
                    pad.Update();
            }
            else
            {
                Keyboard.UpdateNull();
                Mouse.UpdateNull();
            }

            foreach (VirtualInput input in VirtualInputs.ToList())
                input.Update();
        }
    }

    public class KeyboardData
    {
        public KeyboardState PreviousState;
        public KeyboardState CurrentState;

        public void Update()
        {
            PreviousState = CurrentState;
            CurrentState = new KeyboardState(Hardware.Keys.ToArray());
        }

        public void UpdateNull()
        {
            PreviousState = CurrentState;
            CurrentState = new KeyboardState();
        }

        public bool Check(Keys key) => CurrentState.IsKeyDown(key);

        public bool Check(Keys keyA, Keys keyB) => Check(keyA) || Check(keyB);

        public bool Pressed(Keys key) => CurrentState.IsKeyDown(key) && !PreviousState.IsKeyDown(key);

        public bool Pressed(Keys keyA, Keys keyB) => Pressed(keyA) || Pressed(keyB);

        public bool Released(Keys key) => !CurrentState.IsKeyDown(key) && PreviousState.IsKeyDown(key);
    }

    public class MouseData
    {
        private bool left, right, wasLeft, wasRight;
        public Vector2 Position { get; private set; }

        public void Update()
        {
            wasLeft = left;
            wasRight = right;
            left = Hardware.LeftButton;
            right = Hardware.RightButton;
            // The position is copied as set, while Monocle maps the window's mouse position into
            // game space through the inverted screen matrix.
            Position = Hardware.MousePosition;
        }

        public void UpdateNull()
        {
            wasLeft = left;
            wasRight = right;
            left = right = false;
        }

        public bool CheckLeftButton => left;
        public bool CheckRightButton => right;
        public bool PressedLeftButton => left && !wasLeft;
        public bool PressedRightButton => right && !wasRight;
        public bool ReleasedLeftButton => !left && wasLeft;
        public bool ReleasedRightButton => !right && wasRight;
        public float X => Position.X;
        public float Y => Position.Y;
    }

    // No pad is ever attached, so every pad reads as released.
    public class GamePadData
    {
        public int PlayerIndex { get; }
        public bool Attached => false;

        public GamePadData(int playerIndex)
        {
            PlayerIndex = playerIndex;
        }

        public void Update()
        {
        }

        public bool Check(Buttons button, float threshold) => false;

        public bool Pressed(Buttons button, float threshold) => false;

        public bool Released(Buttons button, float threshold) => false;
    }

    // The keys and pad buttons that make one input.
    public class Binding
    {
        public List<Keys> Keyboard = new List<Keys>();
        public List<Buttons> Controller = new List<Buttons>();
        public List<Buttons> ExclusiveFrom = new List<Buttons>();

        public bool HasInput => Keyboard.Count > 0 || Controller.Count > 0;

        public bool Add(params Keys[] keys)
        {
            bool added = false;
            foreach (Keys key in keys)
                if (!Keyboard.Contains(key))
                {
                    Keyboard.Add(key);
                    added = true;
                }
            return added;
        }

        public bool Add(params Buttons[] buttons)
        {
            bool added = false;
            foreach (Buttons button in buttons)
                if (!Controller.Contains(button))
                {
                    Controller.Add(button);
                    added = true;
                }
            return added;
        }

        public void Set(Binding other)
        {
            Keyboard = other.Keyboard.ToList();
            Controller = other.Controller.ToList();
        }

        public void Clear()
        {
            Keyboard.Clear();
            Controller.Clear();
        }

        public bool Check(int gamepadIndex, float threshold) =>
            Keyboard.Any(MInput.Keyboard.Check) || Controller.Any(button => MInput.GamePads[gamepadIndex].Check(button, threshold));

        public bool Pressed(int gamepadIndex, float threshold) =>
            Keyboard.Any(MInput.Keyboard.Pressed) || Controller.Any(button => MInput.GamePads[gamepadIndex].Pressed(button, threshold));

        public bool Released(int gamepadIndex, float threshold) =>
            Keyboard.Any(MInput.Keyboard.Released) || Controller.Any(button => MInput.GamePads[gamepadIndex].Released(button, threshold));
    }

    public abstract class VirtualInput
    {
        protected VirtualInput()
        {
            MInput.VirtualInputs.Add(this);
        }

        public void Deregister() => MInput.VirtualInputs.Remove(this);

        public abstract void Update();
    }

    public class VirtualButton : VirtualInput
    {
        public abstract class Node
        {
            public bool Bufferable;
            public virtual bool Check => false;
            public virtual bool Pressed => false;
            public virtual bool Released => false;

            public virtual void Update()
            {
            }
        }

        public Binding Binding;
        public List<Node> Nodes = new List<Node>();
        public int GamepadIndex;
        public float Threshold;
        public float BufferTime;
        public float bufferCounter;
        public float repeatCounter;
        public bool Repeating;
        private float firstRepeatTime;
        private float multiRepeatTime;
        private bool canRepeat;
        private bool consumed;

        public VirtualButton(Binding binding, int gamepadIndex, float bufferTime, float triggerThreshold)
        {
            Binding = binding;
            GamepadIndex = gamepadIndex;
            BufferTime = bufferTime;
            Threshold = triggerThreshold;
        }

        public VirtualButton() : this(new Binding(), 0, 0f, 0f)
        {
        }

        public void SetRepeat(float repeatTime) => SetRepeat(repeatTime, repeatTime);

        public void SetRepeat(float firstRepeatTime, float multiRepeatTime)
        {
            this.firstRepeatTime = firstRepeatTime;
            this.multiRepeatTime = multiRepeatTime;
            canRepeat = firstRepeatTime > 0f;
            if (!canRepeat)
                Repeating = false;
        }

        public override void Update()
        {
            consumed = false;
            bufferCounter -= Engine.DeltaTime;
            foreach (Node node in Nodes)
                node.Update();

            bool freshPress = Binding.Pressed(GamepadIndex, Threshold) || Nodes.Any(node => node.Bufferable && node.Pressed);
            if (freshPress)
                bufferCounter = BufferTime;

            // When the button is released, only the repeat timer is reset below. That means a
            // buffered press keeps reading as Pressed until BufferTime runs out, even after the
            // button is let go. Celeste's button also sets the buffer to zero on the first frame
            // the button is no longer held.
            bool check = Check;
            Repeating = false;
            if (canRepeat && check)
            {
                if (repeatCounter <= 0f && freshPress)
                    repeatCounter = firstRepeatTime;
                else
                {
                    repeatCounter -= Engine.DeltaTime;
                    if (repeatCounter <= 0f)
                    {
                        Repeating = true;
                        repeatCounter = multiRepeatTime;
                    }
                }
            }
            else if (!check)
                repeatCounter = 0f;
        }

        public bool Check => MInput.Active && (Binding.Check(GamepadIndex, Threshold) || Nodes.Any(node => node.Check));

        public bool Pressed
        {
            get
            {
                if (!MInput.Active || consumed)
                    return false;
                if (bufferCounter > 0f || Repeating)
                    return true;
                return Binding.Pressed(GamepadIndex, Threshold) || Nodes.Any(node => node.Pressed);
            }
        }

        public bool Released => MInput.Active && (Binding.Released(GamepadIndex, Threshold) || Nodes.Any(node => node.Released));

        public void ConsumeBuffer() => bufferCounter = 0f;

        public void ConsumePress()
        {
            bufferCounter = 0f;
            consumed = true;
        }

        public static implicit operator bool(VirtualButton button) => button.Check;
    }

    public class VirtualAxis : VirtualInput
    {
        public abstract class Node
        {
            public abstract float Value { get; }
        }

        public List<Node> Nodes = new List<Node>();
        public float Value { get; private set; }
        public float PreviousValue { get; private set; }

        public override void Update()
        {
            PreviousValue = Value;
            Value = Nodes.Select(node => node.Value).FirstOrDefault(value => value != 0f);
        }

        public static implicit operator float(VirtualAxis axis) => axis.Value;
    }

    // -1, 0 or 1 from the negative and positive bindings, or from a node that feeds it.
    public class VirtualIntegerAxis : VirtualInput
    {
        public Binding Negative;
        public Binding NegativeAlt;
        public Binding Positive;
        public Binding PositiveAlt;
        public List<VirtualAxis.Node> Nodes = new List<VirtualAxis.Node>();
        public int GamepadIndex;
        public float Threshold;
        public bool Inverted;
        public int Value;
        public int PreviousValue { get; private set; }

        public VirtualIntegerAxis()
        {
            Negative = new Binding();
            NegativeAlt = new Binding();
            Positive = new Binding();
            PositiveAlt = new Binding();
        }

        public VirtualIntegerAxis(Binding negative, Binding negativeAlt, Binding positive, Binding positiveAlt, int gamepadIndex, float threshold)
        {
            Negative = negative;
            NegativeAlt = negativeAlt;
            Positive = positive;
            PositiveAlt = positiveAlt;
            GamepadIndex = gamepadIndex;
            Threshold = threshold;
        }

        public override void Update()
        {
            PreviousValue = Value;
            if (!MInput.Active)
            {
                Value = 0;
                return;
            }

            bool positive = Positive.Check(GamepadIndex, Threshold) || PositiveAlt.Check(GamepadIndex, Threshold);
            bool negative = Negative.Check(GamepadIndex, Threshold) || NegativeAlt.Check(GamepadIndex, Threshold);
            Value = positive == negative ? 0 : positive ? 1 : -1;
            foreach (VirtualAxis.Node node in Nodes)
            {
                float value = node.Value;
                if (value != 0f)
                {
                    Value = Math.Sign(value);
                    break;
                }
            }
            if (Inverted)
                Value = -Value;
        }

        public static implicit operator int(VirtualIntegerAxis axis) => axis.Value;
    }

    public class VirtualJoystick : VirtualInput
    {
        public abstract class Node
        {
            public abstract Vector2 Value { get; }
        }

        public Binding Up, UpAlt, Down, DownAlt, Left, LeftAlt, Right, RightAlt;
        public List<Node> Nodes = new List<Node>();
        public int GamepadIndex;
        public float Threshold;
        public bool Normalized;
        public Vector2 Value { get; private set; }
        public Vector2 PreviousValue { get; private set; }

        public VirtualJoystick(Binding up, Binding upAlt, Binding down, Binding downAlt, Binding left, Binding leftAlt,
            Binding right, Binding rightAlt, int gamepadIndex, float threshold)
        {
            (Up, UpAlt, Down, DownAlt, Left, LeftAlt, Right, RightAlt) = (up, upAlt, down, downAlt, left, leftAlt, right, rightAlt);
            GamepadIndex = gamepadIndex;
            Threshold = threshold;
        }

        public override void Update()
        {
            PreviousValue = Value;
            if (!MInput.Active)
            {
                Value = Vector2.Zero;
                return;
            }

            bool Held(Binding a, Binding b) => a.Check(GamepadIndex, Threshold) || b.Check(GamepadIndex, Threshold);
            float x = (Held(Right, RightAlt) ? 1f : 0f) - (Held(Left, LeftAlt) ? 1f : 0f);
            float y = (Held(Down, DownAlt) ? 1f : 0f) - (Held(Up, UpAlt) ? 1f : 0f);
            Vector2 value = new Vector2(x, y);
            foreach (Node node in Nodes)
                if (node.Value != Vector2.Zero)
                {
                    value = node.Value;
                    break;
                }
            Value = Normalized && value != Vector2.Zero ? Vector2.Normalize(value) : value;
        }

        public static implicit operator Vector2(VirtualJoystick joystick) => joystick.Value;
    }
}
