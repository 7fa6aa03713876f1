// Stand-in for the loader's menus (Everest's core settings, mod options, text entry and bind screens):
// the options rows are built from a settings class by reflection, typed text arrives through
// TextInput, and the bind screens list each ButtonBinding with its keys. Written from what the mod calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste.Mod
{
    // Text typed on the keyboard, one character at a time.
    public static class TextInput
    {
        public static event Action<char> OnInput;

        /// <summary>
        /// Feeds the text to OnInput one character at a time, as if it had been typed; in Everest
        /// these characters come from the game window's text input.
        /// </summary>
        public static void Type(string text)
        {
            foreach (char character in text)
                OnInput?.Invoke(character);
        }
    }

    // Builds the options rows of a module's settings: on/off for bool, a value list for an enum, a
    // slider for an int with a range, a text entry for a string, a header with its rows for a nested
    // settings class, and the keyboard and controller screens for the ButtonBinding settings.
    public static class ModMenu
    {
        public static void Build(EverestModule module, TextMenu menu, bool inGame)
        {
            if (module._Settings == null)
                return;
            bool hasBindings = AddRows(module, module._Settings, menu, inGame);
            if (!hasBindings)
                return;
            menu.Add(new TextMenu.Button(Dialog.Clean("options_keyconfig")).Pressed(() => OpenBinds(menu, module.CreateKeyboardConfigUI(menu))));
            menu.Add(new TextMenu.Button(Dialog.Clean("options_btnconfig")).Pressed(() => OpenBinds(menu, module.CreateButtonConfigUI(menu))));
        }

        private static void OpenBinds(TextMenu menu, TextMenu binds)
        {
            menu.Focused = menu.Visible = false;
            binds.OnClose = () => menu.Focused = menu.Visible = true;
            menu.Scene.Add(binds);
        }

        private static string Label(EverestModule module, PropertyInfo property)
        {
            string key = $"modoptions_{module.Metadata.Name}_{property.Name}".ToLowerInvariant();
            return Dialog.Has(key) ? Dialog.Clean(key) : property.Name;
        }

        private static bool AddRows(EverestModule module, object settings, TextMenu menu, bool inGame)
        {
            bool hasBindings = false;
            foreach (PropertyInfo property in settings.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!property.CanRead || property.GetCustomAttribute<SettingIgnoreAttribute>() != null || property.GetIndexParameters().Length > 0)
                    continue;
                Type type = property.PropertyType;
                object value = property.GetValue(settings);
                string label = Label(module, property);
                if (type == typeof(ButtonBinding))
                    hasBindings = true;
                else if (!property.CanWrite)
                    continue;
                else if (type == typeof(bool))
                    menu.Add(new TextMenu.OnOff(label, (bool)value).Change(on => property.SetValue(settings, on)));
                else if (type.IsEnum)
                {
                    TextMenu.Option<object> option = new TextMenu.Option<object>(label);
                    foreach (object each in Enum.GetValues(type))
                        option.Add(EnumLabel(module, type, each), each, each.Equals(value));
                    menu.Add(option.Change(chosen => property.SetValue(settings, chosen)));
                }
                else if (type == typeof(int) && property.GetCustomAttribute<SettingRangeAttribute>() is SettingRangeAttribute range)
                    menu.Add(new TextMenu.Slider(label, number => number.ToString(), range.Min, range.Max, (int)value)
                        .Change(number => property.SetValue(settings, number)));
                else if (type == typeof(string) && !inGame)
                {
                    TextMenu.Button entry = new TextMenu.Button($"{label}: {value}");
                    entry.Pressed(() =>
                    {
                        menu.Focused = false;
                        Overworld overworld = menu.SceneAs<Overworld>();
                        Oui back = overworld.Current;
                        UI.OuiModOptionString text = overworld.Goto<UI.OuiModOptionString>();
                        text.Init(back, (string)property.GetValue(settings) ?? "", changed =>
                        {
                            property.SetValue(settings, changed);
                            entry.Label = $"{label}: {changed}";
                        }, null, 64, 0);
                    });
                    menu.Add(entry);
                }
                else if (EverestModule.IsNestedSettings(type) && value != null)
                {
                    menu.Add(new TextMenu.SubHeader(label));
                    hasBindings |= AddRows(module, value, menu, inGame);
                }
            }
            return hasBindings;
        }

        private static string EnumLabel(EverestModule module, Type type, object value)
        {
            string key = $"modoptions_{module.Metadata.Name}_{type.Name}_{value}".ToLowerInvariant();
            return Dialog.Has(key) ? Dialog.Clean(key) : value.ToString();
        }

        // Every ButtonBinding of a settings object, nested settings included, with its property.
        internal static IEnumerable<(PropertyInfo Property, ButtonBinding Binding)> Bindings(object settings)
        {
            foreach (PropertyInfo property in settings.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetIndexParameters().Length > 0)
                    continue;
                if (property.PropertyType == typeof(ButtonBinding) && property.GetValue(settings) is ButtonBinding binding)
                    yield return (property, binding);
                else if (EverestModule.IsNestedSettings(property.PropertyType) && property.GetValue(settings) is object nested)
                    foreach (var inner in Bindings(nested))
                        yield return inner;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class SettingIgnoreAttribute : Attribute
    {
    }

    public class ModuleSettingsKeyboardConfigUI : TextMenu
    {
        protected readonly EverestModule Module;
        private (PropertyInfo Property, ButtonBinding Binding)? remapping;

        public ModuleSettingsKeyboardConfigUI(EverestModule module)
        {
            Module = module;
            Reload();
            OnESC = OnCancel = () =>
            {
                Focused = false;
                Module.SaveSettings();
                Close();
            };
        }

        protected virtual string Title => Dialog.Clean("key_config_title");

        protected virtual IList<string> Names(ButtonBinding binding) => binding.Keys.Select(key => key.ToString()).ToList();

        protected virtual void Remap(ButtonBinding binding, Keys key)
        {
            binding.Keys.Clear();
            binding.Keys.Add(key);
            binding.Apply();
        }

        public void Reload(int index = -1)
        {
            Clear();
            Add(new Header(Title));
            foreach (var (property, binding) in ModMenu.Bindings(Module._Settings))
            {
                string key = $"modoptions_{Module.Metadata.Name}_{property.Name}".ToLowerInvariant();
                string label = (Dialog.Has(key) ? Dialog.Clean(key) : property.Name) + ": " + string.Join(", ", Names(binding));
                var row = (property, binding);
                Add(new Button(label).Pressed(() => remapping = row));
            }
            Add(new Button(Dialog.Clean("key_config_reset")).Pressed(Reset));
            if (index >= 0)
                Selection = Math.Clamp(index, FirstPossibleSelection, LastPossibleSelection);
        }

        // Puts every binding's keys back to its default; its pad buttons stay.
        public virtual void Reset()
        {
            foreach (var (property, binding) in ModMenu.Bindings(Module._Settings))
            {
                DefaultButtonBindingAttribute defaults = property.GetCustomAttribute<DefaultButtonBindingAttribute>();
                binding.Keys.Clear();
                if (defaults != null && defaults.Key != Keys.None)
                    binding.Keys.Add(defaults.Key);
                binding.Apply();
            }
        }

        public override void Update()
        {
            if (remapping is var (property, binding))
            {
                Keys[] pressed = MInput.Keyboard.CurrentState.GetPressedKeys()
                    .Where(key => !MInput.Keyboard.PreviousState.IsKeyDown(key)).ToArray();
                if (pressed.Length > 0)
                {
                    remapping = null;
                    Remap(binding, pressed[0]);
                    Reload(Selection);
                }
                return;
            }
            base.Update();
        }
    }

    public class ModuleSettingsButtonConfigUI : ModuleSettingsKeyboardConfigUI
    {
        public ModuleSettingsButtonConfigUI(EverestModule module) : base(module)
        {
        }

        protected override string Title => Dialog.Clean("btn_config_title");

        protected override IList<string> Names(ButtonBinding binding) => binding.Buttons.Select(button => button.ToString()).ToList();

        // No pad is attached here, so a button is not remapped from the keyboard.
        protected override void Remap(ButtonBinding binding, Keys key)
        {
        }

        public override void Reset()
        {
            foreach (var (property, binding) in ModMenu.Bindings(Module._Settings))
            {
                DefaultButtonBindingAttribute defaults = property.GetCustomAttribute<DefaultButtonBindingAttribute>();
                binding.Buttons.Clear();
                if (defaults != null && defaults.Button != 0)
                    binding.Buttons.Add(defaults.Button);
                binding.Apply();
            }
        }
    }
}

namespace Celeste.Mod.Core
{
    public class CoreModuleSettings : EverestModuleSettings
    {
        public ButtonBinding DebugMap { get; set; } = new ButtonBinding(0, Keys.F6);
        public ButtonBinding MenuPageUp { get; set; } = new ButtonBinding(0, Keys.PageUp);
        public ButtonBinding MenuPageDown { get; set; } = new ButtonBinding(0, Keys.PageDown);
        public bool AllowTextHighlight { get; set; } = true;
        public bool UseKeyboardForTextInput { get; set; } = true;
    }

    // The loader's own module: its settings hold the loader's binds and text-entry choice.
    public class CoreModule : EverestModule
    {
        public static CoreModule Instance { get; private set; }
        public static CoreModuleSettings Settings => (CoreModuleSettings)Instance._Settings;
        public override Type SettingsType => typeof(CoreModuleSettings);

        public CoreModule()
        {
            Instance = this;
            Metadata = new EverestModuleMetadata { Name = "Everest", Version = new Version(1, 5000, 0) };
        }

        public override void Load()
        {
        }

        public override void Unload()
        {
        }
    }

    // The game itself, listed among the modules as the loader lists it.
    public class GameModule : EverestModule
    {
        public GameModule()
        {
            Metadata = new EverestModuleMetadata { Name = "Celeste", Version = new Version(1, 4, 0, 0) };
        }

        public override void Load()
        {
        }

        public override void Unload()
        {
        }
    }
}

namespace Celeste.Mod.UI
{
    // Text entry: typed characters fill Value; Enter confirms, Escape cancels, Backspace deletes.
    public class OuiModOptionString : Oui
    {
        public string Value = "";
        public event Action<string> OnValueChange;
        private Action<bool> exit;
        private Type back;
        private Oui backTo;
        private int maxLength;
        private int minLength;
        private bool leaving;

        public OuiModOptionString Init<T>(string value, Action<string> onValueChange, Action<bool> exit, int maxValueLength = 12, int minValueLength = 1)
            where T : Oui
        {
            back = typeof(T);
            return Setup(value, onValueChange, exit, maxValueLength, minValueLength);
        }

        internal OuiModOptionString Init(Oui backTo, string value, Action<string> onValueChange, Action<bool> exit, int maxValueLength, int minValueLength)
        {
            this.backTo = backTo;
            back = null;
            return Setup(value, onValueChange, exit, maxValueLength, minValueLength);
        }

        private OuiModOptionString Setup(string value, Action<string> onValueChange, Action<bool> exit, int maxValueLength, int minValueLength)
        {
            Value = value ?? "";
            OnValueChange = onValueChange;
            this.exit = exit;
            maxLength = maxValueLength;
            minLength = minValueLength;
            return this;
        }

        public override IEnumerator Enter(Oui from)
        {
            leaving = false;
            TextInput.OnInput += OnTextInput;
            Visible = true;
            yield return null;
            Focused = true;
        }

        public override IEnumerator Leave(Oui next)
        {
            Focused = false;
            TextInput.OnInput -= OnTextInput;
            Visible = false;
            OnValueChange = null;
            yield break;
        }

        private void OnTextInput(char character)
        {
            if (!Focused || leaving || character < ' ' || Value.Length >= maxLength)
                return;
            Value += character;
            OnValueChange?.Invoke(Value);
        }

        public override void Update()
        {
            base.Update();
            if (!Focused || leaving)
                return;
            bool keyboard = Core.CoreModule.Settings.UseKeyboardForTextInput;
            if (MInput.Keyboard.Pressed(Keys.Back) && Value.Length > 0)
            {
                Value = Value.Substring(0, Value.Length - 1);
                OnValueChange?.Invoke(Value);
            }
            else if (keyboard ? MInput.Keyboard.Pressed(Keys.Enter) : Input.MenuConfirm.Pressed)
            {
                if (Value.Length >= minLength)
                    Exit(true);
                else
                    Audio.Play(SFX.ui_main_button_invalid);
            }
            else if (keyboard ? MInput.Keyboard.Pressed(Keys.Escape) : Input.MenuCancel.Pressed)
                Exit(false);
        }

        private void Exit(bool confirmed)
        {
            leaving = true;
            Focused = false;
            Audio.Play(confirmed ? SFX.ui_main_button_select : SFX.ui_main_button_back);
            Action<bool> done = exit;
            if (back != null)
                typeof(Overworld).GetMethod(nameof(Overworld.Goto))!.MakeGenericMethod(back).Invoke(Overworld, null);
            else if (backTo != null)
                Overworld.Add(new Entity { new Coroutine(Overworld.Transition(backTo)) });
            done?.Invoke(confirmed);
        }

        public override void Render()
        {
            // Only the typed text with a trailing underscore is drawn here; Everest's screen also
            // draws a grid of letters that can be picked with a pad. In this stub, text only ever
            // arrives through TextInput, even when UseKeyboardForTextInput is off.
            ActiveFont.DrawOutline(Value + "_", new Vector2(960f, 540f), new Vector2(0.5f, 0.5f), Vector2.One * 1.5f, Color.White, 2f, Color.Black);
        }
    }

    // The mod options: every module's options rows under one header.
    public class OuiModOptions : Oui
    {
        private TextMenu menu;

        public static TextMenu CreateMenu(bool minimal, EventInstance snapshot)
        {
            TextMenu menu = new TextMenu();
            menu.Add(new TextMenu.Header(Dialog.Clean("modoptions_title")));
            foreach (EverestModule module in Everest.Modules.ToList())
                module.CreateModMenuSection(menu, minimal, snapshot);
            return menu;
        }

        // The search box of the options: the returned action starts a search; here it only selects
        // the first row.
        public static Action AddSearchBox(TextMenu menu) => () => menu.Selection = menu.FirstPossibleSelection;

        public override IEnumerator Enter(Oui from)
        {
            menu = CreateMenu(false, null);
            menu.OnESC = menu.OnCancel = () =>
            {
                menu.Focused = false;
                Audio.Play(SFX.ui_main_button_back);
                Overworld.Goto<OuiMainMenu>();
            };
            Scene.Add(menu);
            Visible = true;
            yield break;
        }

        public override IEnumerator Leave(Oui next)
        {
            yield return Everest.SaveSettings();
            menu?.RemoveSelf();
            menu = null;
            Visible = false;
        }
    }
}
